/*
 * Runs a template through the server and back. The test saves a template locally with the
 * experiment template service, reads its bytes, and uploads them with a TemplateInfo record. It
 * then saves and updates that record, finds it by query and in the home-page listing, downloads
 * it, writes it back and opens it, and finally deletes it. A second test checks that with no user
 * logged in the online listing is empty. Login state is process-wide, so each test logs in as
 * admin first, and the logout test logs in again before it ends.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Services.Impl;
    using Xunit;

    /// <summary>
    /// Job 5: templates on the server — upload and save as the save-template window does, query,
    /// list as the home page does (GetAllTemplatesOnline), download, delete.
    /// </summary>
    [Collection(OnlineCollection.Name)]
    public class OnlineTemplateTests
    {
        private readonly UpperServerFixture _fixture;

        public OnlineTemplateTests(UpperServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void TemplatesAreUploadedSavedListedDownloadedAndDeleted()
        {
            // Template calls need a logged-in session, and LoginAsAdmin connects first if an
            // earlier test closed the connection.
            UpperServerFixture.LoginAsAdmin();
            TemplateServiceProvider templates = UpperService.Current.TemplateServProvider;
            string category = "Online";
            // The random suffix keeps this name apart from records left by other runs, so each
            // Single lookup below finds one record.
            string name = UpperServerFixture.UniqueName("tpl");
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            var service = (ExperimentTemplateService)ServiceHelper.GetExperimentTemplateService();
            // Save writes the template file to the local template folder, and the bytes uploaded
            // next are read from there.
            service.Save(category, name, exper, ExperTemplateContents.Target | ExperTemplateContents.Plate | ExperTemplateContents.Program | ExperTemplateContents.Gain);
            string path = ExperimentTemplateService.GetTemplateFullPath(category, name);
            byte[] file = File.ReadAllBytes(path);

            // The PlateType field takes the well count, so the query below expects 96.
            var info = new TemplateInfo { TemplateCategory = category, TemplateName = name, PlateType = PlateType.Pt96.WellCount, TemplateFullPath = path };
            // Uploading stores only the file, and SaveTemplate stores the record, so both calls
            // are needed.
            Assert.Equal(1, templates.UploadTemplate(file, info));
            Assert.Equal(OperationResult.Success, templates.SaveTemplate(info));

            // The stored record is expected to carry a server-given ID and the logged-in user as
            // its creator.
            TemplateInfo stored = templates.TemplateQuery().Single(x => x.TemplateName == name);
            Assert.Equal(category, stored.TemplateCategory);
            Assert.Equal(96, stored.PlateType);
            Assert.Equal("admin", stored.CreateUserName);
            Assert.True(stored.TemplateID > 0);

            // saving the record again (renamed) keeps one record and its file
            stored.TemplateFullPath = path + ".moved";
            // The record keeps its TemplateID, so this save is expected to update it in place and
            // not add a second record.
            Assert.Equal(1, templates.SaveTemplate(stored));
            Assert.Equal(path + ".moved", templates.TemplateQuery().Single(x => x.TemplateName == name).TemplateFullPath);

            // The listing is expected to point at the local path from GetTemplateFullPath, not at
            // the ".moved" path now stored on the server.
            RecentOpenExperItem item = service.GetAllTemplatesOnline().Single(x => x.TemplateName == name);
            Assert.Equal(stored.TemplateID, item.TemplateID);
            Assert.True(item.IsOnlineList);
            Assert.Equal(path, item.FilePath);

            // downloaded as the home page does, written where the template belongs and opened
            byte[] downloaded = templates.DownloadTemplate(item.TemplateID);
            // The download must match the uploaded bytes byte for byte.
            Assert.Equal(file, downloaded);
            // Deleting the local file first means Open can only succeed on the downloaded copy.
            File.Delete(path);
            File.WriteAllBytes(item.FilePath, downloaded);
            Experiment opened = service.Open(category, name);
            Assert.Equal(name, opened.TemplateSetting.TemplateName);

            // After deletion, download is expected to give null, a second delete 0, and both
            // listings to drop the name.
            Assert.Equal(OperationResult.Success, templates.DelTemplate(stored.TemplateID));
            Assert.DoesNotContain(templates.TemplateQuery(), x => x.TemplateName == name);
            Assert.Null(templates.DownloadTemplate(stored.TemplateID));
            Assert.Equal(0, templates.DelTemplate(stored.TemplateID));
            Assert.DoesNotContain(service.GetAllTemplatesOnline(), x => x.TemplateName == name);
        }

        [Fact]
        public void WithoutALoginNoTemplateIsListedOnline()
        {
            UpperServerFixture.LoginAsAdmin();
            // Logging out and clearing CurrentUserSet leaves no user, and the listing is then
            // expected to be empty, not to throw.
            UpperService.Current.UserServProvider.DoUserLogout();
            UpperService.CurrentUserSet = null;
            var service = (ExperimentTemplateService)ServiceHelper.GetExperimentTemplateService();
            Assert.Empty(service.GetAllTemplatesOnline());
            // Other tests in the collection share this login state, so admin is logged in again.
            UpperServerFixture.LoginAsAdmin();
        }
    }
}
