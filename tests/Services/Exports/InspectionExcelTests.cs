/*
 * Tests the Excel helpers end to end. An NPOI workbook is written as a template into the Absolute
 * report configuration folder, the export fills a copy of it into a fresh temp file, and the first
 * sheet of that file is read back and compared cell by cell. Expected captions and enumeration
 * texts are taken from I18nHelper, so the assertions hold for whatever language the configuration
 * loads. RowText turns missing rows or cells into empty strings, so a whole row compares as one
 * array.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System.IO;
    using System.Linq;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using Qualero.LineGene.Commons.Excel;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// The Excel schedule and result summary (job 7): each fills a copy of its template from the
    /// report configuration folder; the written workbooks are read back with NPOI.
    /// </summary>
    public class InspectionExcelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test reaches the shared
        /// configuration before it uses the config folder or I18nHelper.
        /// </summary>
        public InspectionExcelTests()
        {
            ExportTestData.EnsureConfig();
        }

        /// <summary>
        /// A template: a caption row, a header row and one pre-filled cell that must survive.
        /// </summary>
        private static void WriteTemplate(string fileName)
        {
            // Row 0 cell 0 is a placeholder that the export overwrites with the formatted date;
            // cell 12 of row 1 checks that untouched template content is kept.
            var book = new HSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            sheet.CreateRow(0).CreateCell(0).SetCellValue("date");
            sheet.CreateRow(1).CreateCell(0).SetCellValue("Sample No.");
            sheet.GetRow(1).CreateCell(12).SetCellValue("Signature");
            // Overwrites any template of that name in the configuration folder, so the template on
            // disk is whatever the last test wrote.
            using (var fs = File.Create(Path.Combine(ReportConfigHelper.GetConfigDir(ReportType.Absolute), fileName)))
                book.Write(fs);
        }

        private static ISheet ReadSheet(string path)
        {
            using (var fs = File.OpenRead(path))
                return new HSSFWorkbook(fs).GetSheetAt(0);
        }

        private static string[] RowText(ISheet sheet, int row, int count)
        {
            var texts = new string[count];
            IRow sheetRow = sheet.GetRow(row);
            for (int col = 0; col < count; col++)
            {
                // Absent rows and cells read as empty strings; present cells are expected to hold
                // text.
                ICell cell = sheetRow == null ? null : sheetRow.GetCell(col);
                texts[col] = cell == null ? string.Empty : cell.StringCellValue;
            }
            return texts;
        }

        private static Experiment CreateExperiment()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            // A fresh report setting carries the hospital name that goes into the ReportNameA
            // caption.
            exper.Report.Setting = new ReportPrintSetting();
            exper.Report.Setting.Properties.Set(KnownColumns.HospitalName, "City Hospital");
            return exper;
        }

        [Fact]
        public void ExcelWrapper_SavesTextIntoTheOpenedWorkbook()
        {
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-excel-"), "book.xls");
            var book = new HSSFWorkbook();
            // Pre-filled text at row 1, column 1 checks that the wrapper edits the existing
            // workbook instead of replacing it.
            book.CreateSheet("First").CreateRow(1).CreateCell(1).SetCellValue("keep");
            using (var fs = File.Create(path))
                book.Write(fs);

            using (var wrapper = new ExcelWrapper(path))
            {
                ExcelWorksheet sheet = wrapper.Book.GetSheet(0);
                // Arguments are row then column, as the read-back of C1 at row 0, cell 2 shows; a
                // null entry in SetRowText reads back as an empty string.
                sheet.SetCellText(0, 2, "C1");
                sheet.SetRowText(3, new[] { "A4", null, "C4" });
                // Saved inside the using block, before the wrapper is disposed.
                wrapper.Book.Save(wrapper.Book.ExcelPath);
            }

            ISheet saved = ReadSheet(path);
            Assert.Equal("First", saved.SheetName);
            Assert.Equal("C1", saved.GetRow(0).GetCell(2).StringCellValue);
            Assert.Equal("keep", saved.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal(new[] { "A4", "", "C4" }, RowText(saved, 3, 3));
        }

        [Fact]
        public void InspectionSchedule_Export_WritesOneRowPerAssayTask()
        {
            WriteTemplate("inspection_schedule.xls");
            var exper = CreateExperiment();
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-excel-"), "schedule.xls");

            InspectionScheduleHelper.Export(exper, path);

            ISheet sheet = ReadSheet(path);
            Assert.Equal(exper.RunInfo.StartTime.ToString(I18nHelper.GetMessage("InspectionSchedule.DateFormat")), sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(I18nHelper.GetMessage("InspectionSchedule.ReportNameA", "City Hospital"), sheet.GetRow(0).GetCell(1).StringCellValue);
            Assert.Equal("Signature", sheet.GetRow(1).GetCell(12).StringCellValue);
            string standard = I18nHelper.GetMessage("InspectionSchedule.AssayTaskType.Standard");
            string unknown = I18nHelper.GetMessage("InspectionSchedule.AssayTaskType.Unknown");
            // Data starts at row 3 with the columns sample id, well name, sample name, task type,
            // patient name, blank, age, blank, detector with assay and blank.
            Assert.Equal(new[] { "S1", "A1", "Serum", standard, "Zhang San", "", "35", "", "GeneA A-FAM", "" }, RowText(sheet, 3, 10));
            // Later rows of a well leave the sample id blank.
            Assert.Equal(new[] { "", "A1", "Serum", standard, "Zhang San", "", "35", "", "GeneA A-HEX", "" }, RowText(sheet, 4, 10));
            Assert.Equal(new[] { "S2", "A2", "Plasma", unknown, "Li, \"Si\"", "", "7", "", "GeneA A-FAM", "" }, RowText(sheet, 5, 10));
            // The six assay tasks fill rows 3 to 8; row 8 is well 2's HEX task (A3), and no row 9
            // exists.
            Assert.Equal("A3", RowText(sheet, 8, 2)[1]);
            Assert.Null(sheet.GetRow(9));
        }

        [Fact]
        public void InspectionResultSummary_Export_WritesOneRowPerReportedAssay()
        {
            WriteTemplate("inspection_result_summary.xls");
            var exper = CreateExperiment();
            // S1 reports FAM 1000 as positive and S2 reports FAM 0 as negative; AddReportItem
            // always adds HEX as 0 and negative.
            AddReportItem(exper, "S1", 0, 1000, AqResultConclusion.Positive);
            AddReportItem(exper, "S2", 1, 0, AqResultConclusion.Negative);
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-excel-"), "summary.xls");

            InspectionResultSummaryHelper.Export(exper, path);

            ISheet sheet = ReadSheet(path);
            Assert.Equal(exper.RunInfo.StartTime.ToString(I18nHelper.GetMessage("InspectionResultSummary.DateFormat")), sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(I18nHelper.GetMessage("InspectionResultSummary.ReportNameA", "City Hospital"), sheet.GetRow(0).GetCell(1).StringCellValue);
            string[] first = RowText(sheet, 2, 10);
            // Summary rows start at row 2, one per printed assay, so two items fill rows 2 to 5.
            Assert.Equal(new[] { "S1", "Zhang San", "", "35", "Serum", "", "A-FAM", "" }, first.Take(8).ToArray());
            // Only the start is compared, since the cell may carry more text after the formatted
            // concentration.
            Assert.StartsWith(ConcentrationHelper.Format(1000), first[8]);
            Assert.Equal(I18nHelper.GetEnumText(AqResultConclusion.Positive), first[9]);
            // The patient columns are blanked on the following rows of one sample; a result of 0
            // is left empty.
            Assert.Equal(new[] { "", "", "", "", "Serum", "", "A-HEX", "", "", I18nHelper.GetEnumText(AqResultConclusion.Negative) }, RowText(sheet, 3, 10));
            // Row 4 is S2's first row, so its patient columns are filled again.
            Assert.Equal(new[] { "S2", "Li, \"Si\"" }, RowText(sheet, 4, 2));
            // S2's FAM result of 0 leaves the result cell empty.
            Assert.Equal("", RowText(sheet, 4, 10)[8]);
        }

        private static void AddReportItem(Experiment exper, string sampleId, int wellIndex, double famResult, AqResultConclusion famConclusion)
        {
            var item = new ExperReportItem { SampleId = sampleId, DetectorName = "GeneA", WellIndex = wellIndex };
            // Channel indices 0 and 1 follow the dye order in the experiment, FAM then HEX.
            item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = 0, DetectResult = famResult, Conclusion = famConclusion, IsPrinted = true });
            item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = 1, DetectResult = 0, Conclusion = AqResultConclusion.Negative, IsPrinted = true });
            exper.Report.Items.Add(item);
        }
    }
}
