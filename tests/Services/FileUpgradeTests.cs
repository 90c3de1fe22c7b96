namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.FileUpgrade;
    using Xunit;

    /// <summary>
    /// Legacy files through FileUpgrader: the native converter (a stand-in that takes the CSV
    /// export as is) and CsvToFqd building, analysing and saving the experiment.
    /// </summary>
    [Collection("CalculateConfig")]
    public class FileUpgradeTests
    {
        /// <summary>
        /// The CSV export of a standard-curve file: one FAM target, a standard in A1 and an unknown
        /// in B1, a hold and 40 scanned cycles of amplification data.
        /// </summary>
        private static string CreateLegacyCsv()
        {
            var csv = new StringBuilder();
            csv.AppendLine("#id=reaction_info#").AppendLine("programs,2").AppendLine("current,0").AppendLine("#id=reaction_data#");
            csv.AppendLine("cover,105").AppendLine("volume,25").AppendLine("coveron,1").AppendLine("user,lab").AppendLine("name,Legacy run");
            csv.AppendLine("#id=par_set#").AppendLine("gains,4,4,4,4,4,4,4,4");
            csv.AppendLine("#id=plate_start#").AppendLine("well,detector,dye,dyename,task,value");
            csv.AppendLine("1,1,1,FAM,S,10000").AppendLine("2,1,1,FAM,U,0").AppendLine("#id=plate_end#");
            csv.AppendLine("#id=sample#").AppendLine("well,a,b,c");
            for (int w = 0; w < 96; w++)
                csv.AppendLine((w + 1) + ",,,");
            csv.AppendLine("#id=program#");
            AppendStage(csv, "0", 1, new[] { 950 }, new[] { 120 }, new[] { "0" });
            AppendStage(csv, "0", 40, new[] { 950, 600 }, new[] { 10, 30 }, new[] { "0", "1" });
            csv.AppendLine("#id=flr_data#").AppendLine("hasdata,1").AppendLine("cycles,40");
            for (int w = 0; w < 96; w++)
            {
                for (int ch = 0; ch < 8; ch++)
                {
                    double mid = w == 0 ? 18 : w == 1 ? 25 : 1000;
                    csv.Append("flr");
                    for (int c = 1; c <= 40; c++)
                        csv.Append(",").Append(ch == 0 ? Math.Round(800 + 5000 / (1 + Math.Exp(-(c - mid) / 1.6)), 1) : 500);
                    csv.AppendLine();
                }
            }
            csv.AppendLine("#id=melt_data#").AppendLine("hasdata,0");
            return csv.ToString();
        }

        private static void AppendStage(StringBuilder csv, string type, int cycles, int[] temps, int[] seconds, string[] scans)
        {
            Func<Func<int, string>, string> row = value => string.Join(",", Enumerable.Range(0, temps.Length).Select(value));
            csv.AppendLine("type," + type).AppendLine("steps," + temps.Length).AppendLine("cycles," + cycles);
            csv.AppendLine("temp," + row(i => temps[i].ToString()));
            csv.AppendLine("extion," + row(i => "0")).AppendLine("grad," + row(i => "0")).AppendLine("rate," + row(i => "25"));
            csv.AppendLine("hold," + row(i => seconds[i].ToString())).AppendLine("steptemp," + row(i => "0"));
            csv.AppendLine("extbegin," + row(i => "0")).AppendLine("scan," + row(i => scans[i]));
        }

        [Fact]
        public void Upgrade_ConvertsALegacyStandardCurveFileIntoAnAnalysedExperiment()
        {
            ServicesFixture.EnsureStarted();
            string dir = Path.Combine(ServicesFixture.WorkRoot, "temp");
            Directory.CreateDirectory(dir);
            string oldFile = Path.Combine(dir, "legacy.fqj");
            string newFile = Path.Combine(dir, "legacy.fqd");
            File.WriteAllText(oldFile, CreateLegacyCsv(), Encoding.ASCII);
            var file = new UpgradingFile { OldFileName = oldFile, NewFileName = newFile };

            FileUpgrader.Upgrade(file);

            Assert.Equal("successed", file.State);
            Experiment exper = ExperimentFileHelper.Load(newFile);
            Assert.Equal("Legacy run", exper.Properties.Name);
            Assert.Equal(ExperimentType.Absolute, exper.Properties.ExperimentType);
            Assert.Equal(AssayTaskType.Standard, exper.Plate.Wells[0].FindAssayTasks(x => true).Single().TaskType);
            Assert.Equal(40, exper.RawData.Count);
            Assert.True(exper.Analysis.Result.GetWcResult(1, 0).Ct > exper.Analysis.Result.GetWcResult(0, 0).Ct);
        }

        [Fact]
        public void Upgrade_OfAMissingFileFails()
        {
            ServicesFixture.EnsureStarted();
            var file = new UpgradingFile { OldFileName = "/nonexistent/x.fqj", NewFileName = Path.Combine(ServicesFixture.WorkRoot, "temp", "x.fqd") };
            FileUpgrader.Upgrade(file);
            Assert.Equal("failed", file.State);
        }
    }
}
