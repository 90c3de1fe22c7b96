/*
 * Each test builds an experiment with ExcelExperiments, exports it, reads the workbook back and
 * compares cells with the experiment's own data and results, formatted the way the export writes
 * them: "f2" for most numbers, and plain ToString in the per-stage workbooks. The tests share the
 * static calculate config, so they run in one xUnit collection. The one-workbook tests cover each
 * experiment type, the per-stage tests check the folder and file layout, and the rule tests cover
 * well order, omitted wells and empty wells.
 */
namespace Qualero.LineGene.Tests.Excel
{
    using System;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.FileUpgrade;
    using Qualero.LineGene.Tests.Services;
    using Qualero.LineGene.View.Controllers.DataProvider;
    using Xunit;
    using static ExcelExperiments;

    /// <summary>
    /// The Excel export (009) as the main window's export command runs it: a new DefaultExcelServiceImpl with the
    /// user's "export no smooth data" flag, the items the export dialog offers, then one of the two exports.
    /// Each test opens the written .xls with NPOI and reads sheets and cells back.
    /// </summary>
    [Collection("CalculateConfig")]
    public class ExcelExportTests
    {
        /// <summary>
        /// Exports into a fresh folder and returns the path of the workbook, named after the
        /// experiment. Items default to what the export dialog offers, and notEmpty defaults to
        /// leaving out empty wells.
        /// </summary>
        private static string ExportAll(Experiment exper, bool noSmooth = false,
            ExperExportWellArrangeMethod arrange = ExperExportWellArrangeMethod.Horizontal, bool notEmpty = true, ExperExportItems? items = null)
        {
            string dir = NewDir();
            IExcelService es = new DefaultExcelServiceImpl(noSmooth);
            es.ExportCommonExperimentData(exper, items ?? ExperExportHelper.GetAvailableExportExcelItems(exper), arrange, notEmpty, dir);
            return Path.Combine(dir, exper.Properties.Name + ".xls");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OneWorkbook_Absolute_AllSheetsWithRawOrSmoothedData(bool noSmooth)
        {
            Experiment exper = Absolute();
            Assay assay = exper.Detectors[0].Assays[0];
            RawFlrData first = exper.RawData[0];
            // Makes the raw reading at index 1 differ from the smoothed reading by 1000, so the A2
            // row checked below tells whether raw or smoothed data was written.
            first.RawIntensities[assay.ChannelIndex][1] = first.Intensities[assay.ChannelIndex][1] + 1000;
            // A property set on the assay should appear as a column named after it in the Detector
            // sheet.
            assay.Properties.Set("Primer", "GeneA-F/R");

            var wb = Open(ExportAll(exper, noSmooth));

            // The first six sheet names are localized item texts; the amplification and
            // sample-result sheet names are fixed text.
            Assert.Equal(new[] { Text(ExperExportItems.Detector), Text(ExperExportItems.Sample), Text(ExperExportItems.Plate), Text(ExperExportItems.RunProgram),
                    Text(ExperExportItems.QuanRawData), Text(ExperExportItems.QuanResult), "Amplification-" + assay.DyeName, "SampleResult" },
                SheetNames(wb));

            var targets = Rows(wb, Text(ExperExportItems.Detector));
            // The first rows hold experiment information; the target table's header is at row 4
            // and the first target at row 5.
            Assert.Equal(new[] { "Experiment name", "Abs run" }, targets[0]);
            Assert.Equal(new[] { "Experiment type", "Absolute quantification" }, targets[1]);
            Assert.Equal(new[] { "Target", "Dye", "Channel" }, targets[4].Take(3));
            Assert.Equal(new[] { exper.Detectors[0].Name, assay.DyeName, assay.Dye.Channel.ToString() }, targets[5].Take(3));
            // The Primer column is found by its header, so the test does not depend on where that
            // column is placed.
            Assert.Equal("GeneA-F/R", targets[5][Array.IndexOf(targets[4], "Primer")]);

            var samples = Rows(wb, Text(ExperExportItems.Sample));
            Assert.Contains(KnownColumns.SampleId, samples[0]);
            // Sample rows start at row 2, below the header row at index 0.
            Assert.Equal(new[] { "S1", "U1" }, samples.Skip(2).Select(r => r[Array.IndexOf(samples[0], KnownColumns.SampleId)]));

            var plate = Table(Rows(wb, Text(ExperExportItems.Plate)));
            Assert.Equal(new[] { "A1", "A2" }, plate.Select(r => r["Well"]));
            Assert.Equal(new[] { "Standard", "Unknown" }, plate.Select(r => r["Task"]));
            // The standard concentration 1e5 is written as "100000".
            Assert.Equal("100000", plate[0]["Standard concentration"]);

            var program = Rows(wb, Text(ExperExportItems.RunProgram));
            Assert.Equal(new[] { "Stage type", "Hold" }, program[0]);
            // The cycling stage's row has four cells: the stage type, its value, the "Cycles"
            // label and the cycle count.
            Assert.Contains(program, r => r.Length == 4 && r[0] == "Stage type" && r[1] == "Cycling" && r[2] == "Cycles");

            var raw = Table(Rows(wb, Text(ExperExportItems.QuanRawData)));
            // Channel columns are named F1, F2, … from the zero-based channel index plus 1, and
            // the stage number is likewise one-based.
            string channel = "F" + (assay.ChannelIndex + 1);
            var a2 = raw.First(r => r["Well"] == "A2");
            Assert.Equal((first.StageIndex + 1).ToString(), a2["Stage"]);
            Assert.Equal("1", a2["Cycle"]);
            // noSmooth chooses between the raw value and the smoothed value, which now differ by
            // 1000.
            double expected = noSmooth ? first.RawIntensities[assay.ChannelIndex][1] : first.Intensities[assay.ChannelIndex][1];
            Assert.Equal(expected.ToString("f2"), a2[channel]);

            var ct = Table(Rows(wb, Text(ExperExportItems.QuanResult)));
            CtWcResult wc = exper.Analysis.Result.GetWcResult(1, assay.ChannelIndex);
            // The Ct is rounded to two places and then formatted with "f2", as the export writes
            // it.
            Assert.Equal(Math.Round(wc.Ct, 2).ToString("f2"), ct.Single(r => r["Well"] == "A2")["Ct"]);
            Assert.Equal("U1", ct.Single(r => r["Well"] == "A2")["Sample ID"]);

            var amp = Table(Rows(wb, "Amplification-" + assay.DyeName));
            // One row per amplification point; the tenth point of A2 is compared to six decimal
            // places after parsing with the invariant culture.
            Assert.Equal(exper.Analysis.CtData.GetIntensities(assay.ChannelIndex, 1).Length, amp.Count);
            Assert.Equal(exper.Analysis.CtData.GetIntensities(assay.ChannelIndex, 1)[9], double.Parse(amp[9]["A2"], System.Globalization.CultureInfo.InvariantCulture), 6);

            var result = Table(Rows(wb, "SampleResult"));
            Assert.Equal(exper.Detectors[0].Name, result.Single(r => r["Sample ID"] == "U1")["Result"]);
            // The unknown U1 reports the target's name, and the standard S1 reports "Error".
            Assert.Equal("Error", result.Single(r => r["Sample ID"] == "S1")["Result"]);
        }

        [Fact]
        public void OneWorkbook_Relative_WritesTheRqTableAndReferenceSample()
        {
            Experiment exper = Relative();
            // The reference sample is set before the export, so the Detector sheet shows it at row
            // 3.
            exper.SetReferenceSampleId("Ref");
            var wb = Open(ExportAll(exper));

            Assert.Contains(Text(ExperExportItems.RelativeResult), SheetNames(wb));
            var targets = Rows(wb, Text(ExperExportItems.Detector));
            Assert.Equal(new[] { "Reference sample", "Ref" }, targets[3]);
            Assert.Contains("Endogenous control", targets[5]);

            var rq = Table(Rows(wb, Text(ExperExportItems.RelativeResult)));
            RqSdResult up = exper.Analysis.Result.RqResult.SdResults.First(x => x.SampleId == "Up");
            var row = rq.First(r => r["Sample ID"] == "Up" && r["Target"] == up.DetectorName);
            Assert.Equal(up.Avg.ToString("f2"), row["RQ"]);
            Assert.Equal(up.DeltaDeltaCt.ToString("f2"), row["Delta delta Ct"]);
            // One RQ row per SdResult.
            Assert.Equal(exper.Analysis.Result.RqResult.SdResults.Count, rq.Count);
        }

        [Fact]
        public void OneWorkbook_Snp_WritesGenotypesFromTheAlleleNames()
        {
            Experiment exper = Snp();
            var wb = Open(ExportAll(exper));

            var snp = Table(Rows(wb, Text(ExperExportItems.SnpResult)));
            Assert.Equal(new[] { "A1", "A2", "A3", "A4", "A5", "A6" }, snp.Select(r => r["Well"]));
            // Genotypes are built from the allele names C and T given in Snp, following the well
            // layout set up there.
            Assert.Equal(new[] { "C/C", "C/C", "T/T", "T/T", "C/T", "C/T" }, snp.Select(r => r["Genotype"]));
            Assert.Equal(new[] { "FAM", "VIC" }, new[] { snp[0]["Allele 1 dye"], snp[0]["Allele 2 dye"] });
            SnpWdResult a1 = exper.Analysis.Result.SnpResult.WdResults.Single(x => x.WellIndex == 0);
            // Data[0] of a well's SNP result is written as the allele 1 Ct.
            Assert.Equal(a1.Data[0].ToString("f2"), snp[0]["Allele 1 Ct"]);
        }

        [Fact]
        public void OneWorkbook_Melt_WritesPeaksRawDataAndDerivatives()
        {
            Experiment exper = Melt();
            var wb = Open(ExportAll(exper));

            // The melt sheets follow the first four common sheets, in this order.
            Assert.Equal(new[] { Text(ExperExportItems.MeltRawData), Text(ExperExportItems.MeltResult), Text(ExperExportItems.MeltDetailResult) },
                SheetNames(wb).Skip(4).ToArray());

            var peaks = Table(Rows(wb, Text(ExperExportItems.MeltResult)));
            MeltWcResult a3 = exper.Analysis.Result.MeltResult.AssayResults.Single().WcResults.Single(x => x.WellIndex == 2);
            // Peak counts for wells A1-A4 in order; A3, with two peaks, also has a "Temperature 2"
            // column filled.
            Assert.Equal(new[] { "1", "1", "2", "0" }, peaks.Select(r => r["Peaks"]));
            Assert.Equal(a3.Peaks[1].Temp.ToString("f2"), peaks[2]["Temperature 2"]);

            var raw = Table(Rows(wb, Text(ExperExportItems.MeltRawData)));
            // Four wells with 71 melt points each, one row per point.
            Assert.Equal(4 * 71, raw.Count);
            Assert.Equal(new[] { "A1", "1", "60", exper.RawData[0].Intensities[0][0].ToString("f2") },
                new[] { raw[0]["Well"], raw[0]["Point"], raw[0]["Temperature"], raw[0]["F1"] });

            var details = Table(Rows(wb, Text(ExperExportItems.MeltDetailResult)));
            Assert.Equal(4 * 71, details.Count);
            Assert.Equal(Enumerable.Range(1, 71).Select(i => i.ToString()), details.Where(r => r["Well"] == "A2").Select(r => r["Point"]));
        }

        [Fact]
        public void OneWorkbook_ConvertedLegacyMelt_DerivativesAtTheBlockTemperatures()
        {
            string dir = NewDir();
            var file = new UpgradingFile { OldFileName = Path.Combine(dir, "legacy.fqs"), NewFileName = Path.Combine(dir, "legacy.fqd") };
            // A legacy CSV with one FAM standard is upgraded to the current format and loaded, and
            // then only the melt detail item is exported.
            File.WriteAllText(file.OldFileName, FileUpgradeTests.CreateLegacyCsv(new[] { "1,1,1,FAM,Std. Allele1,0" }, true));
            FileUpgrader.Upgrade(file);
            Experiment exper = ExperimentFileHelper.Load(file.NewFileName);

            var details = Table(Rows(Open(ExportAll(exper, items: ExperExportItems.MeltDetailResult)), Text(ExperExportItems.MeltDetailResult)));

            var a1 = details.Where(r => r["Well"] == "A1").ToList();
            Assert.Equal(71, a1.Count);
            // The row with the highest derivative in F1 must be at 80.
            Assert.Equal("80", a1.OrderByDescending(r => double.Parse(r["F1"], System.Globalization.CultureInfo.InvariantCulture)).First()["Temperature"]);
        }

        [Fact]
        public void OneWorkbook_Hrm_WritesRawAlignedAndDifferenceData()
        {
            Experiment exper = Hrm();
            var wb = Open(ExportAll(exper));

            HRMWcResult a1 = exper.Analysis.Result.HRMResult.AssayResults.Find("HRM1", 0).HRMWcResults.Single(x => x.WellIndex == 0);
            var raw = Table(Rows(wb, Text(ExperExportItems.HRMRaw)));
            // One raw row per well and temperature point across the eight wells.
            Assert.Equal(8 * a1.TempData.Count(), raw.Count);
            Assert.Equal(a1.TempData.First().ToString("f2"), raw[0]["Temperature"]);
            var aligned = Table(Rows(wb, Text(ExperExportItems.HRMAligned)));
            Assert.Equal(a1.AlignedData.First().ToString("f2"), aligned[0]["Aligned fluorescence"]);
            var difference = Table(Rows(wb, Text(ExperExportItems.HRMDifference)));
            Assert.Equal(a1.DifferenceData.First().ToString("f2"), difference[0]["Difference"]);
            Assert.Equal(new[] { "A1", "A8" }, new[] { difference.First()["Well"], difference.Last()["Well"] });

            // A well with a task but no HRM result is left out of the aligned and difference data.
            exper.Analysis.Result.HRMResult.AssayResults.Find("HRM1", 0).HRMWcResults.RemoveAll(x => x.WellIndex == 7);
            // Exported again after the result of well A8 was removed.
            wb = Open(ExportAll(exper));
            Assert.Equal("A7", Table(Rows(wb, Text(ExperExportItems.HRMAligned))).Last()["Well"]);
            Assert.Equal("A7", Table(Rows(wb, Text(ExperExportItems.HRMDifference))).Last()["Well"]);
        }

        [Fact]
        public void PerStage_Quantification_WritesOneWorkbookPerItemInTheStageFolder()
        {
            Experiment exper = Absolute();
            // Index of the first quantification stage; the per-stage export writes into a folder
            // named with that index plus 1.
            int stage = exper.Program.Stages.IndexOf(exper.Program.Stages.First(x => x.StageType == RunStageType.Quantification));
            string dir = NewDir();
            new DefaultExcelServiceImpl(false).ExportCommonExperimentData(exper, ExperExportHelper.GetNPOIAvailableExportExcelItems(exper),
                ExperExportWellArrangeMethod.Horizontal, true, stage, dir);

            string stageDir = Path.Combine(dir, (stage + 1).ToString());
            // Ordinal sorting keeps the expected order independent of culture.
            Assert.Equal(new[] { "Abs run-Amplification data.xls", "Abs run-Ct results.xls", "Abs run-End point.xls",
                    "Abs run-Quantification plate.xls", "Abs run-Quantification summary.xls" },
                Directory.GetFiles(stageDir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray());
            // No folder other than the selected stage's is created.
            Assert.Empty(Directory.GetDirectories(dir).Where(d => Path.GetFileName(d) != (stage + 1).ToString()));

            CtWcResult wc = exper.Analysis.Result.GetWcResult(1, 0);
            var summary = Table(FirstSheet(Open(Path.Combine(stageDir, "Abs run-Quantification summary.xls"))));
            // The per-stage summary writes the rounded Ct with plain ToString rather than "f2".
            Assert.Equal(Math.Round(wc.Ct, 2).ToString(), summary.Single(r => r["Well"] == "A2")["Ct"]);

            string dye = exper.Detectors[0].Assays[0].DyeName;
            var plate = Rows(Open(Path.Combine(stageDir, "Abs run-Quantification plate.xls")), dye);
            // One header row, then three rows for each of the plate rows A-H: tasks, sample IDs
            // and Ct values.
            Assert.Equal(1 + 8 * 3, plate.Count);
            Assert.Equal(new[] { "A", "1", "Standard", "Unknown", "" }, plate[1].Take(5));
            Assert.Equal(new[] { "", "2", "S1", "U1" }, plate[2].Take(4));
            Assert.Equal(new[] { "B", "1", "" }, plate[4].Take(3));
            // Column 0 holds the row letter, column 1 the line number within the block, and column
            // 2 onward the wells, so column 3 is A2 and the third line holds its Ct.
            Assert.Equal(new[] { "", "3", Math.Round(wc.Ct, 2).ToString() }, new[] { plate[3][0], plate[3][1], plate[3][3] });

            var amp = Table(Rows(Open(Path.Combine(stageDir, "Abs run-Amplification data.xls")), dye));
            Assert.Equal(exper.Analysis.CtData.GetIntensities(0, 1)[0].ToString(), amp[0]["A2"]);
        }

        [Fact]
        public void PerStage_Melt_WritesTheMeltItems()
        {
            Experiment exper = Melt();
            string dir = NewDir();
            new DefaultExcelServiceImpl(false).ExportCommonExperimentData(exper, ExperExportHelper.GetNPOIAvailableExportExcelItems(exper),
                ExperExportWellArrangeMethod.Horizontal, true, 0, dir);

            // Stage index 0 gives the folder "1".
            string stageDir = Path.Combine(dir, "1");
            Assert.Equal(new[] { "Melt run-End point.xls", "Melt run-Melt curves.xls", "Melt run-Melt derivatives.xls", "Melt run-Melt peaks.xls",
                    "Melt run-Melt plate.xls", "Melt run-Melt summary.xls" },
                Directory.GetFiles(stageDir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray());

            MeltWcResult a1 = exper.Analysis.Result.MeltResult.AssayResults.Single().WcResults.Single(x => x.WellIndex == 0);
            var summary = Table(FirstSheet(Open(Path.Combine(stageDir, "Melt run-Melt summary.xls"))));
            Assert.Equal(a1.Peaks[0].Temp.ToString("f2"), summary[0]["Melt temperature"]);

            var curves = Table(Rows(Open(Path.Combine(stageDir, "Melt run-Melt curves.xls")), "FAM"));
            Assert.Equal(a1.Intensities.Length, curves.Count);
            Assert.Equal(a1.StartTemp.ToString("f2"), curves[0]["Temperature"]);
            // Curve rows advance in 0.5° steps from the start temperature.
            Assert.Equal((a1.StartTemp + 0.5).ToString("f2"), curves[1]["Temperature"]);
            Assert.Equal(a1.Intensities[1].ToString(), curves[1]["A1"]);

            var plate = Rows(Open(Path.Combine(stageDir, "Melt run-Melt plate.xls")), "FAM");
            // One header row, then four rows for each of the plate rows A-H.
            Assert.Equal(1 + 8 * 4, plate.Count);
            // Row 3 is the fourth line of block A and column 2 is A1, which holds the derivative
            // of its first peak; row 2, column 3 is A2's sample ID.
            Assert.Equal(a1.Peaks[0].Derivative.ToString(), plate[3][2]);
            Assert.Equal("M1", plate[2][3]);
        }

        [Fact]
        public void Rule_WellsGoRowByRowOrColumnByColumn()
        {
            Experiment exper = Absolute();
            // Well index 12 is B1 on a 12-column plate, so B1 comes after A2 in row order and
            // before A2 in column order; the analysis runs again after the task is added.
            exper.Plate.Wells[12].SampleId = "U1";
            exper.Plate.Wells[12].AddAssayTask(exper.Detectors[0].Assays[0], AssayTaskType.Unknown, 0);
            ServiceHelper.GetAnalysisService().AutoAnalyze(exper);

            var horizontal = Table(Rows(Open(ExportAll(exper, items: ExperExportItems.Plate)), Text(ExperExportItems.Plate)));
            var vertical = Table(Rows(Open(ExportAll(exper, arrange: ExperExportWellArrangeMethod.Vertical, items: ExperExportItems.Plate)), Text(ExperExportItems.Plate)));

            Assert.Equal(new[] { "A1", "A2", "B1" }, horizontal.Select(r => r["Well"]));
            Assert.Equal(new[] { "A1", "B1", "A2" }, vertical.Select(r => r["Well"]));
        }

        [Fact]
        public void Rule_AnOmittedWellIsWrittenWithoutItsCt()
        {
            Experiment exper = Absolute();
            // The omitted well keeps its row, but its Ct cell stays empty.
            exper.Plate.Wells[1].Omit = true;
            ServiceHelper.GetAnalysisService().Analyze(exper);

            var wb = Open(ExportAll(exper));

            var ct = Table(Rows(wb, Text(ExperExportItems.QuanResult)));
            Assert.Equal("", ct.Single(r => r["Well"] == "A2")["Ct"]);
            Assert.NotEqual("", ct.Single(r => r["Well"] == "A1")["Ct"]);
        }

        [Fact]
        public void Rule_EmptyWellsAreLeftOutOnlyWhenAsked()
        {
            Experiment exper = Absolute();

            var all = Table(Rows(Open(ExportAll(exper, notEmpty: false, items: ExperExportItems.QuanResult)), Text(ExperExportItems.QuanResult)));
            var used = Table(Rows(Open(ExportAll(exper, notEmpty: true, items: ExperExportItems.QuanResult)), Text(ExperExportItems.QuanResult)));

            // With notEmpty false all 96 wells are written; A3 has no task, so its Target cell is
            // empty.
            Assert.Equal(96, all.Count);
            Assert.Equal(new[] { "A1", "A2", "A3" }, all.Take(3).Select(r => r["Well"]));
            Assert.Equal("", all[2]["Target"]);
            Assert.Equal(new[] { "A1", "A2" }, used.Select(r => r["Well"]));
        }
    }
}
