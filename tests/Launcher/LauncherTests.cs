namespace Qualero.LineGene.Tests.Launcher
{
    using System.IO;
    using System.Reflection;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Tests.Services;
    using Xunit;

    /// <summary>
    /// The launcher (PcrStartup) picks the installed program by the plate type that it reads from the file.
    /// Its Program is found by name: the launcher's App is a WPF type, which does not load here.
    /// </summary>
    [Collection("CalculateConfig")]
    public class LauncherTests
    {
        private static string GetExperFilePlateType(string path)
        {
            MethodInfo method = System.Type.GetType("PcrStartup.Program, PcrStartup")
                .GetMethod("GetExperFilePlateType", BindingFlags.Static | BindingFlags.NonPublic);
            return (string)method.Invoke(null, new object[] { path });
        }

        [Fact]
        public void PlateType_IsReadFromTheExperimentFileAndEmptyForAnUnreadableOne()
        {
            string path = Path.Combine(ServicesFixture.WorkRoot, "temp", "launcher48.fqd");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ExperimentFileHelper.Save(path, ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt48));
            Assert.Equal("4800", GetExperFilePlateType(path));

            File.WriteAllText(path, "not an experiment");
            Assert.Equal(string.Empty, GetExperFilePlateType(path));
        }
    }
}
