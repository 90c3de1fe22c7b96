/*
 * Builds the text of a legacy CSV export with synthetic curves and writes it into the fixture's
 * temp folder. Each test then runs FileUpgrader.Upgrade on an UpgradingFile and reloads the .fqd
 * it wrote, checking stages, experiment type, task types, raw data and analysis results. Every
 * test calls ServicesFixture.EnsureStarted first. The outcome is read from UpgradingFile.State,
 * which is "successed" or "failed" here; no exception is expected. Test classes in the
 * "CalculateConfig" collection run one after another under xUnit, so they can share the temp
 * folder.
 */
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
        /// The CSV export of a legacy file: one FAM target, by default a standard in A1 and an
        /// unknown in A2, a hold and 40 scanned cycles of amplification data; with
        /// <paramref name="melt"/> a melt stage from 60 to 95 °C in 0.5 °C steps where A1 melts at
        /// 80 °C and A2 at 86 °C; with <paramref name="calibrationStage"/> a fluorescence-calibration
        /// stage (type 2) first, which the conversion skips.
        /// </summary>
        internal static string CreateLegacyCsv(string[] plateRows = null, bool melt = false, bool calibrationStage = false)
        {
            var csv = new StringBuilder();
            // The programs count is the two fixed stages plus one for each optional stage, so melt
            // with calibrationStage gives 4, which matches the AppendStage calls below.
            csv.AppendLine("#id=reaction_info#").AppendLine("programs," + (2 + (melt ? 1 : 0) + (calibrationStage ? 1 : 0))).AppendLine("current,0").AppendLine("#id=reaction_data#");
            csv.AppendLine("cover,105").AppendLine("volume,25").AppendLine("coveron,1").AppendLine("user,lab").AppendLine("name,Legacy run");
            csv.AppendLine("#id=par_set#").AppendLine("gains,4,4,4,4,4,4,4,4");
            csv.AppendLine("#id=plate_start#").AppendLine("well,detector,dye,dyename,task,value");
            // Rows follow the header well,detector,dye,dyename,task,value; a non-null plateRows
            // replaces both default rows rather than adding to them.
            foreach (string row in plateRows ?? new[] { "1,1,1,FAM,S,10000", "2,1,1,FAM,U,0" })
                csv.AppendLine(row);
            csv.AppendLine("#id=plate_end#");
            csv.AppendLine("#id=sample#").AppendLine("well,a,b,c");
            // One sample row per well, numbered 1 to 96, with empty fields.
            for (int w = 0; w < 96; w++)
                csv.AppendLine((w + 1) + ",,,");
            csv.AppendLine("#id=program#");
            if (calibrationStage)
                AppendStage(csv, "2", 1, new[] { 600 }, new[] { 30 }, new[] { "1" });
            // A one-step hold with no scan, then 40 cycles of two steps where only the second step
            // scans, so the cycling stage yields one fluorescence reading per cycle.
            AppendStage(csv, "0", 1, new[] { 950 }, new[] { 120 }, new[] { "0" });
            AppendStage(csv, "0", 40, new[] { 950, 600 }, new[] { 10, 30 }, new[] { "0", "1" });
            if (melt)
                AppendStage(csv, "1", 1, new[] { 950 }, new[] { 0 }, new[] { "1" }, 600, 5);
            // Fluorescence follows as one flr row of 40 values per channel, with 8 channels for
            // each of the 96 wells.
            csv.AppendLine("#id=flr_data#").AppendLine("hasdata,1").AppendLine("cycles,40");
            for (int w = 0; w < 96; w++)
            {
                for (int ch = 0; ch < 8; ch++)
                {
                    // A mid of 1000 keeps the curve on its baseline through all 40 cycles, so only
                    // A1 (centre 18) and A2 (centre 25) amplify.
                    double mid = w == 0 ? 18 : w == 1 ? 25 : 1000;
                    csv.Append("flr");
                    for (int c = 1; c <= 40; c++)
                        csv.Append(",").Append(ch == 0 ? Math.Round(800 + 5000 / (1 + Math.Exp(-(c - mid) / 1.6)), 1) : 500);
                    csv.AppendLine();
                }
            }
            // hasdata is 2 when melt data follows and 0 when the section ends here.
            csv.AppendLine("#id=melt_data#").AppendLine(melt ? "hasdata,2" : "hasdata,0");
            if (melt)
            {
                csv.AppendLine("cycles,71");
                for (int w = 0; w < 96; w++)
                {
                    for (int ch = 0; ch < 8; ch++)
                    {
                        // A tm of 1000 puts the drop far above the 60–95 °C range, so those curves
                        // have no peak; only channel 0 of A1 and A2 melts.
                        double tm = ch == 0 && w == 0 ? 80 : ch == 0 && w == 1 ? 86 : 1000;
                        csv.Append("melt");
                        for (int i = 0; i <= 70; i++)
                            csv.Append(",").Append(Math.Round(500 + 8000 / (1 + Math.Exp((60 + i * 0.5 - tm) / 0.8)) - 5 * i * 0.5, 1));
                        csv.AppendLine();
                    }
                }
                // One temp row per melt point, from 600 at i = 0 to 950 at i = 70.
                for (int i = 0; i <= 70; i++)
                    csv.AppendLine("temp," + (600 + i * 5));
            }
            return csv.ToString();
        }

        /// <summary>
        /// Writes one stage block whose per-step rows all hold temps.Length values. seconds and
        /// scans need at least that many entries or the lambdas throw. extion and stepTemp repeat
        /// for every step, while grad, rate and extbegin are fixed.
        /// </summary>
        private static void AppendStage(StringBuilder csv, string type, int cycles, int[] temps, int[] seconds, string[] scans, int extion = 0, int stepTemp = 0)
        {
            // row joins one value per step index, so temps {950, 600} with i => temps[i] gives
            // "950,600".
            Func<Func<int, string>, string> row = value => string.Join(",", Enumerable.Range(0, temps.Length).Select(value));
            csv.AppendLine("type," + type).AppendLine("steps," + temps.Length).AppendLine("cycles," + cycles);
            csv.AppendLine("temp," + row(i => temps[i].ToString()));
            csv.AppendLine("extion," + row(i => extion.ToString())).AppendLine("grad," + row(i => "0")).AppendLine("rate," + row(i => "25"));
            csv.AppendLine("hold," + row(i => seconds[i].ToString())).AppendLine("steptemp," + row(i => stepTemp.ToString()));
            csv.AppendLine("extbegin," + row(i => "0")).AppendLine("scan," + row(i => scans[i]));
        }

        /// <summary>
        /// With calibrationStage true the file has three stages, yet the stage check below still
        /// expects only {1, 40}, which shows the type 2 stage was skipped.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Upgrade_ConvertsALegacyStandardCurveFileIntoAnAnalysedExperiment(bool calibrationStage)
        {
            ServicesFixture.EnsureStarted();
            string dir = Path.Combine(ServicesFixture.WorkRoot, "temp");
            Directory.CreateDirectory(dir);
            string oldFile = Path.Combine(dir, "legacy.fqj");
            string newFile = Path.Combine(dir, "legacy.fqd");
            File.WriteAllText(oldFile, CreateLegacyCsv(calibrationStage: calibrationStage), Encoding.ASCII);
            var file = new UpgradingFile { OldFileName = oldFile, NewFileName = newFile };

            FileUpgrader.Upgrade(file);

            Assert.Equal("successed", file.State);
            // The checks go through the saved .fqd, so they cover what FileUpgrader wrote to disk.
            Experiment exper = ExperimentFileHelper.Load(newFile);
            Assert.Equal("Legacy run", exper.Properties.Name);
            Assert.Equal(new[] { 1, 40 }, exper.Program.Stages.Select(x => x.CycleCount).ToArray());
            Assert.Equal(ExperimentType.Absolute, exper.Properties.ExperimentType);
            // Well 1's task S must come through as a Standard task.
            Assert.Equal(AssayTaskType.Standard, exper.Plate.Wells[0].FindAssayTasks(x => true).Single().TaskType);
            // One raw-data entry per scanned cycle: 40, with the hold stage adding none.
            Assert.Equal(40, exper.RawData.Count);
            // A2's curve is centred at cycle 25 and A1's at 18, so A2 must cross later and get the
            // larger Ct.
            Assert.True(exper.Analysis.Result.GetWcResult(1, 0).Ct > exper.Analysis.Result.GetWcResult(0, 0).Ct);
        }

        [Fact]
        public void Upgrade_ConvertsALegacyGenotypeFileWithMeltData()
        {
            ServicesFixture.EnsureStarted();
            string dir = Path.Combine(ServicesFixture.WorkRoot, "temp");
            Directory.CreateDirectory(dir);
            string oldFile = Path.Combine(dir, "legacy.fqs");
            string newFile = Path.Combine(dir, "legacy-snp.fqd");
            // Genotype task texts replace the default plate, wells 1 to 3 each get one allele
            // standard, and melt data is turned on.
            string[] plate = { "1,1,1,FAM,Std. Allele1,0", "2,1,1,FAM,Std. Allele1&2,0", "3,1,1,FAM,Std. Allele2,0" };
            File.WriteAllText(oldFile, CreateLegacyCsv(plate, true), Encoding.ASCII);
            var file = new UpgradingFile { OldFileName = oldFile, NewFileName = newFile };

            FileUpgrader.Upgrade(file);

            Assert.Equal("successed", file.State);
            Experiment exper = ExperimentFileHelper.Load(newFile);
            // Each task type is turned back into its display text, which must equal the text given
            // in the plate row.
            Assert.Equal(new[] { "Std. Allele1", "Std. Allele1&2", "Std. Allele2" },
                exper.Plate.Wells.Take(3).Select(w => I18nHelper.GetEnumText(w.FindAssayTasks(x => true).Single().TaskType)).ToArray());
            // One FAM target gives a single melt assay result.
            MeltAssayResult melt = exper.Analysis.Result.MeltResult.AssayResults.Single();
            // The generator's melt temperatures are 80 and 86 °C; a tolerance of ±0.5 is one
            // temperature step.
            Assert.InRange(melt.WcResults.Single(x => x.WellIndex == 0).Peaks[0].Temp, 79.5, 80.5);
            Assert.InRange(melt.WcResults.Single(x => x.WellIndex == 1).Peaks[0].Temp, 85.5, 86.5);
        }

        [Fact]
        public void Upgrade_OfAMissingFileFails()
        {
            ServicesFixture.EnsureStarted();
            // Upgrade is not wrapped in a try: a missing input must end with State "failed", not
            // an exception.
            var file = new UpgradingFile { OldFileName = "/nonexistent/x.fqj", NewFileName = Path.Combine(ServicesFixture.WorkRoot, "temp", "x.fqd") };
            FileUpgrader.Upgrade(file);
            Assert.Equal("failed", file.State);
        }
    }
}
