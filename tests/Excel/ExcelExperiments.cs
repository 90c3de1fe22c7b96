/*
 * Builds analysed experiments of five kinds (absolute, relative, melt, SNP, HRM) from other test
 * classes' builders and completes them with Finish, so the export sees what a set-up, run and
 * analysed experiment carries. For melt, SNP and HRM, Finish runs before the normal analysis so
 * the analysis sees the added samples and detectors. The reader side opens a written .xls with
 * NPOI, Rows turns a sheet into a grid of strings, and Table turns that grid into one dictionary
 * per data row keyed by header text, which the tests index by column name.
 */
namespace Qualero.LineGene.Tests.Excel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Tests.Algorithms;
    using Qualero.LineGene.Tests.Services;
    using Xunit;

    /// <summary>
    /// Analysed experiments for the Excel export and a reader of the written workbooks.
    /// </summary>
    internal static class ExcelExperiments
    {
        public static string NewDir()
        {
            // Services are started before any export, and each call makes a new GUID-named folder
            // that is not deleted here.
            ServicesFixture.EnsureStarted();
            string dir = Path.Combine(Path.GetTempPath(), "linegene-xls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Gives the experiment a name, the sample sheet columns, a run program and one sample per sample ID of the
        /// plate, as an experiment that was set up, run and analysed in the program has them.
        /// </summary>
        public static Experiment Finish(Experiment exper, string name)
        {
            ServicesFixture.EnsureStarted();
            exper.Properties.Name = name;
            // A deep clone keeps later changes to the experiment's columns from reaching the
            // shared column setting.
            exper.ColumnSetting = ColumnHelper.ColumnSetting.DeepClone();
            // Adds each detector used by a well task once, in well order, and skips those already
            // present.
            foreach (var detector in exper.Plate.Wells.SelectMany(w => w.Tasks).Select(t => t.Detector).Distinct())
                if (!exper.Detectors.Contains(detector))
                    exper.Detectors.Add(detector);
            // Null or empty sample IDs are skipped, and an ID that already has a sample gets no
            // second one.
            foreach (string id in exper.Plate.Wells.Select(w => w.SampleId).Where(x => !string.IsNullOrEmpty(x)).Distinct())
                if (!exper.Samples.Any(s => s.SampleId == id))
                    exper.Samples.Add(exper.CreateSample(id));
            // The run program is copied from the program only when none is set, so an existing one
            // is kept.
            if (exper.RunInfo.Program == null)
                exper.RunInfo.Program = exper.Program.DeepClone();
            return exper;
        }

        public static Experiment Absolute()
        {
            return Finish(ExperimentFileTests.CreateAnalysedExperiment(), "Abs run");
        }

        public static Experiment Relative()
        {
            // ΔΔCt analysis with "Ref" as the reference sample ID.
            var exper = RelativeAnalysisTests.CreateAnalysedExperiment(new RqAnalysisSetting { Algorithm = RqAnalysisAlgorithm.DDCt, ReferenceSampleId = "Ref" });
            return Finish(exper, "Rq run");
        }

        public static Experiment Melt()
        {
            var exper = MeltAnalysisTests.CreateMeltExperiment();
            // Wells 0-3 get the sample IDs M0-M3 before Finish, so Finish creates a sample for
            // each of them.
            for (int w = 0; w < 4; w++)
                exper.Plate.Wells[w].SampleId = "M" + w;
            Finish(exper, "Melt run");
            // The analysis runs after Finish and on the finished experiment.
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            return exper;
        }

        /// <summary>
        /// SNP genotyping on FAM (allele C) and VIC (allele T), 40 cycles: C/C in A1-A2, T/T in A3-A4, C/T in A5-A6.
        /// </summary>
        public static Experiment Snp()
        {
            Assay unused;
            Experiment exper = AmplificationExperiment.Create(out unused);
            // Only the SNP detector built below is left.
            exper.Detectors.Clear();
            exper.Properties.ExperimentType = ExperimentType.Snp;
            exper.Properties.ValidChannelCount = 2;
            var vic = new Dye("VIC", 2, true);
            exper.Dyes.Add(vic);
            var detector = new Detector { Name = "rs1801133" };
            Assay c = detector.AddAssay("C", exper.Dyes.First(d => d.Name == "FAM"));
            Assay t = detector.AddAssay("T", vic);
            exper.Detectors.Add(detector);
            exper.Analysis.Setting.SnpSetting.DetectorSettings.Add(new SnpDetectorAnalysisSetting { DetectorName = detector.Name });
            var famQuantities = new Dictionary<int, double>();
            var vicQuantities = new Dictionary<int, double>();
            for (int w = 0; w < 6; w++)
            {
                exper.Plate.Wells[w].SampleId = "P" + w;
                exper.Plate.Wells[w].AddAssayTask(c, AssayTaskType.Unknown, 0);
                exper.Plate.Wells[w].AddAssayTask(t, AssayTaskType.Unknown, 0);
                // Wells 0-1 get a FAM quantity only, wells 2-3 a VIC quantity only, and wells 4-5
                // both; this is the C/C, T/T and C/T layout named in the summary.
                if (w < 2 || w >= 4) famQuantities[w] = 1e5;
                if (w >= 2) vicQuantities[w] = 1e5;
            }
            AmplificationExperiment.FillTwoChannelRawData(exper, famQuantities, 6000, 3, vicQuantities, 6000, 4);
            // The calculate config is loaded before Execute, which uses it.
            AmplificationExperiment.LoadDefaultCalculateConfig();
            Finish(exper, "Snp run");
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            return exper;
        }

        /// <summary>
        /// HRM on FAM, one melt stage 70-95 °C in 0.2 °C steps: wells A1-A4 genotype A, A5-A8 genotype B.
        /// </summary>
        public static Experiment Hrm()
        {
            var exper = HrmAnalysisTests.CreateExperiment("AAAABBBB");
            Finish(exper, "Hrm run");
            AlgorithmManager.Analysis.GetAlgorithm(AnalysisReason.Normal).Execute(exper);
            return exper;
        }

        public static HSSFWorkbook Open(string path)
        {
            // A missing file fails with its path in the message, rather than with an exception
            // from OpenRead.
            Assert.True(File.Exists(path), "missing " + path);
            // The stream is closed once NPOI has read the whole workbook.
            using (var stream = File.OpenRead(path))
                return new HSSFWorkbook(stream);
        }

        public static List<string[]> FirstSheet(IWorkbook workbook)
        {
            return Rows(workbook, workbook.GetSheetName(0));
        }

        public static string[] SheetNames(IWorkbook workbook)
        {
            // Sheet names come in workbook order, which tests compare directly.
            return Enumerable.Range(0, workbook.NumberOfSheets).Select(workbook.GetSheetName).ToArray();
        }

        /// <summary>The sheet's cells as text, row by row (missing cells are "").</summary>
        public static List<string[]> Rows(IWorkbook workbook, string sheetName)
        {
            ISheet sheet = workbook.GetSheet(sheetName);
            Assert.True(sheet != null, "no sheet " + sheetName + " in " + string.Join(", ", SheetNames(workbook)));
            // The invariant culture formats numbers with "." as the decimal sign, so expected
            // strings built with ToString match on any machine.
            var formatter = new DataFormatter(System.Globalization.CultureInfo.InvariantCulture);
            var rows = new List<string[]>();
            // LastRowNum is the zero-based index of the last row, so the bound is inclusive; a
            // missing row is added as an empty array so that list indexes stay equal to sheet row
            // numbers.
            for (int r = 0; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                // LastCellNum is one past the last cell and is negative for a row without cells,
                // which Max(0, …) turns into zero columns; for example, cells in A-C give three
                // strings.
                rows.Add(row == null ? new string[0] : Enumerable.Range(0, Math.Max(0, (int)row.LastCellNum)).Select(c => formatter.FormatCellValue(row.GetCell(c))).ToArray());
            }
            return rows;
        }

        /// <summary>The data rows of a table that starts at row <paramref name="headerRow"/>, as column name → text.</summary>
        public static List<Dictionary<string, string>> Table(List<string[]> rows, int headerRow = 0)
        {
            // Data rows are the rows after the header row; rows above it are skipped.
            string[] header = rows[headerRow];
            // Columns are grouped by header text and the first column with a given name wins. A
            // data row shorter than the header gives "" for the missing columns. Example: the
            // header {Well, Ct, Ct} with the row {A1, 20.5} gives {Well: A1, Ct: 20.5}.
            return rows.Skip(headerRow + 1).Select(r => Enumerable.Range(0, header.Length)
                .GroupBy(i => header[i]).ToDictionary(g => g.Key, g => g.First() < r.Length ? r[g.First()] : "")).ToList();
        }

        public static string Text(ExperExportItems item)
        {
            // Sheet names are the localized text of the export item, so tests look sheets up
            // through this.
            return I18nHelper.GetEnumText(item);
        }
    }
}
