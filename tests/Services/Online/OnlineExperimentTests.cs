/*
 * Drives the server's experiment store through ExperServiceProvider after logging in as admin. The
 * tests upload, query by conditions, download into an .fqd file and load it, update by
 * re-uploading, soft delete into the recycle bin, recover, clear, and delete for real. Each test
 * names its experiment with UpperServerFixture.UniqueName and filters every query by that name, so
 * records left by other tests do not change the counts. Sharing the online collection keeps these
 * tests from running in parallel with the other server tests.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Xunit;

    /// <summary>
    /// Job 4: experiments on the server — query, upload, download, delete, recover, clear — as the
    /// experiment-management window calls them.
    /// </summary>
    [Collection(OnlineCollection.Name)]
    public class OnlineExperimentTests
    {
        private readonly UpperServerFixture _fixture;

        /// <summary>
        /// xUnit passes the online collection's shared UpperServerFixture to each test instance.
        /// </summary>
        public OnlineExperimentTests(UpperServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// isDeleted selects the live list (false) or the recycle bin (true), and the conditions
        /// are sent to the server as a list.
        /// </summary>
        private static List<ExperFileInfo> Query(bool isDeleted, params QueryCond[] conds)
        {
            var cond = new UpperExperQueryCond { isDeleted = isDeleted, queryConds = conds.ToList() };
            return UpperService.Current.ExperServProvider.ExperQuery(cond);
        }

        /// <summary>
        /// A like condition on the ExperName column with the bare name, with no wildcard added.
        /// </summary>
        private static QueryCond NameLike(string name)
        {
            return new QueryCond { Name = "ExperName", Operator = "like", Value = name };
        }

        [Fact]
        public void ExperimentsAreUploadedQueriedDownloadedDeletedRecoveredAndCleared()
        {
            UpperServerFixture.LoginAsAdmin();
            ExperServiceProvider experiments = UpperService.Current.ExperServProvider;
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            string name = UpperServerFixture.UniqueName("upload");
            exper.Properties.Name = name;
            exper.Properties.Comment = "first version";

            // UploadExper reports 1 when the upload succeeds.
            Assert.Equal(1, experiments.UploadExper(exper));

            // Single() fails if the name matched no record or more than one, so a duplicate upload
            // would show up here.
            ExperFileInfo info = Query(false, NameLike(name)).Single();
            Assert.Equal(name, info.ExperName);
            Assert.Equal("first version", info.Notes);
            Assert.Equal(ExperimentPurpose.Normal, info.Purpose);
            Assert.Equal("admin", info.CreateUserName);
            Assert.False(info.Deleted);
            // Adding a condition the record fails must empty the result, while EndTime before
            // today must still match the record just uploaded.
            Assert.Empty(Query(false, NameLike(name), new QueryCond { Name = "Executor", Operator = "=", Value = "somebody else" }));
            Assert.Single(Query(false, NameLike(name), new QueryCond { Name = "EndTime", Operator = "<", Value = (DateTime?)DateTime.Today }));

            // downloaded as the window does: written to an .fqd file and opened
            byte[] bytes = experiments.DownloadExper(info.ExperID);
            string path = Path.Combine(AppHelper.Config.GetTempDir(), name + ".fqd");
            File.WriteAllBytes(path, bytes);
            Experiment loaded = ExperimentFileHelper.Load(path);
            Assert.Equal(name, loaded.Properties.Name);
            // The server's numeric ExperID comes back as a string in the loaded experiment's
            // properties.
            Assert.Equal(info.ExperID.ToString(), loaded.Properties.ExperID);

            // uploading it again with its server ID updates the same record
            loaded.Properties.Comment = "second version";
            Assert.Equal(1, experiments.UploadExper(loaded));
            // Single() again proves the re-upload replaced the record's notes without adding a
            // second record.
            info = Query(false, NameLike(name)).Single();
            Assert.Equal("second version", info.Notes);

            // delete into the recycle bin, recover, delete again and clear
            Assert.Equal(1, experiments.DelExper(info.ExperID, false));
            // After a soft delete the record is gone from the live query and is found in the
            // recycle bin with Deleted set.
            Assert.Empty(Query(false, NameLike(name)));
            Assert.True(Query(true, NameLike(name)).Single().Deleted);
            Assert.Equal(1, experiments.RecoverExper(info.ExperID));
            Assert.Single(Query(false, NameLike(name)));
            // Recovering a record that is no longer deleted returns 0.
            Assert.Equal(0, experiments.RecoverExper(info.ExperID));

            Assert.Equal(1, experiments.DelExper(info.ExperID, false));
            // ClearExper removes recycle-bin records for good; afterwards a download returns null
            // and a real delete finds nothing and returns 0.
            Assert.Equal(1, experiments.ClearExper(new List<int> { info.ExperID }));
            Assert.Empty(Query(true, NameLike(name)));
            Assert.Null(experiments.DownloadExper(info.ExperID));
            Assert.Equal(0, experiments.DelExper(info.ExperID, true));
        }

        [Fact]
        public void RealDeleteRemovesAtOnceAndClearLeavesExperimentsNotDeleted()
        {
            UpperServerFixture.LoginAsAdmin();
            ExperServiceProvider experiments = UpperService.Current.ExperServProvider;
            string name = UpperServerFixture.UniqueName("keep");
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            exper.Properties.Name = name;
            Assert.Equal(1, experiments.UploadExper(exper));
            int id = Query(false, NameLike(name)).Single().ExperID;

            // ClearExper on a record that is not deleted returns 0 and leaves the record in the
            // live list.
            Assert.Equal(0, experiments.ClearExper(new List<int> { id }));
            Assert.Single(Query(false, NameLike(name)));

            // A real delete (true) skips the recycle bin: the record is found in neither list.
            Assert.Equal(1, experiments.DelExper(id, true));
            Assert.Empty(Query(false, NameLike(name)));
            Assert.Empty(Query(true, NameLike(name)));
        }

        [Fact]
        public void AQueryOnAnUnknownColumnIsRefused()
        {
            UpperServerFixture.LoginAsAdmin();
            // The server refuses a condition on an unknown column, and the refusal reaches the
            // caller as a CommunicationException.
            Assert.Throws<CommunicationException>(() => Query(false, new QueryCond { Name = "NoSuchColumn", Operator = "=", Value = "x" }));
        }
    }
}
