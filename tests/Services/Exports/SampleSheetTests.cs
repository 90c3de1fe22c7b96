/*
 * Tests sample id generation and sample sheets written and read back by SampleHelper. Exports come
 * from the standard analysed experiment in a fresh temp directory. Imports go into CreateTarget,
 * an empty experiment with the same column setting, or are read straight from files through
 * GetSamplesFromCsv and GetSamplesFromXls. Expected titles come from Title, so the checks follow
 * the localized column names the helpers write and accept.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// Sample sheets (job 6): generated sample ids, and samples written to and read back from CSV
    /// and XLS files whose titles are the localized column names.
    /// </summary>
    public class SampleSheetTests
    {
        public SampleSheetTests()
        {
            ExportTestData.EnsureConfig();
        }

        private static string Title(string columnName)
        {
            // A fresh column setting gives the same localized header text the export writes and
            // the import matches against.
            return ExportTestData.CreateColumnSetting().Columns.First(x => x.Name == columnName).GetLocalizedName();
        }

        private static Experiment CreateTarget()
        {
            // No samples, so an import shows exactly which samples are added or replaced.
            var target = new Experiment(ExperimentType.Absolute, 2, PlateType.Pt16);
            target.ColumnSetting = ExportTestData.CreateColumnSetting();
            return target;
        }

        [Fact]
        public void GenerateSampleId_CountsUpTheTrailingNumberAtOneWidth()
        {
            // The padding width follows the largest number: counting two from "A9" reaches 10, so
            // both ids get two digits and the first becomes "A09".
            Assert.Equal(new[] { "A09", "A10" }, SampleHelper.GenerateSampleId("A9", 2));
            Assert.Equal(new[] { "X007", "X008", "X009" }, SampleHelper.GenerateSampleId("X007", 3));
            // Only the trailing digits count up; "2024-" stays as a prefix and 100 still fits the
            // three-digit width.
            Assert.Equal(new[] { "2024-099", "2024-100" }, SampleHelper.GenerateSampleId("2024-099", 2));
            // Without trailing digits the count starts at 1.
            Assert.Equal(new[] { "S1", "S2", "S3" }, SampleHelper.GenerateSampleId("S", 3));
            // The 21-digit number is larger than a long, yet the second id is still one higher.
            Assert.Equal(new[] { "123456789012345678901" }, SampleHelper.GenerateSampleId("123456789012345678900", 2).Skip(1).ToArray());
            // An empty seed is rejected like a null one.
            Assert.Throws<ArgumentNullException>(() => SampleHelper.GenerateSampleId("", 2));
        }

        [Fact]
        public void Csv_ExportThenImport_ReplacesSamplesWithTheSameIdAndAddsTheOthers()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-samples-"), "samples.csv");

            SampleHelper.ExportSampleToCsv(exper, path);

            // The header line starts with the SampleId and SampleName titles, following the column
            // setting's order.
            Assert.StartsWith(Title(KnownColumns.SampleId) + "," + Title(KnownColumns.SampleName) + ",", File.ReadAllLines(path)[0]);
            var target = CreateTarget();
            // An existing S2 is replaced in place by the file's S2, and S1 from the file is
            // appended after it.
            target.Samples.Add(new Sample("S2") { SampleName = "old name" });
            SampleHelper.ImportSampleFromCsv(target, path);

            Assert.Equal(new[] { "S2", "S1" }, target.Samples.Select(x => x.SampleId).ToArray());
            Assert.Equal("Plasma", target.Samples[0].SampleName);
            // The comma and quotes survive the CSV round trip.
            Assert.Equal("Li, \"Si\"", target.Samples[0].Get(KnownColumns.Name));
            Assert.Equal("35", target.Samples[1].Get(KnownColumns.Age));
            Assert.Equal("2024-05-01", target.Samples[1].Get(KnownColumns.SamplingTime));
        }

        /// <summary>
        /// The colour column is the sample's display colour, written by name and read back; a
        /// replaced sample whose colour in the file is Transparent gets a new colour of its own.
        /// </summary>
        [Fact]
        public void Csv_ExportThenImport_KeepsTheColourAndGivesATransparentOneANewColour()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            exper.Samples[0].RenderSetting.BackColor = Color.Plum;
            exper.Samples[1].RenderSetting.BackColor = Color.Transparent;
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-samples-"), "colours.csv");
            SampleHelper.ExportSampleToCsv(exper, path);
            var target = CreateTarget();
            target.Samples.Add(new Sample("S1"));
            target.Samples.Add(new Sample("S2"));

            SampleHelper.ImportSampleFromCsv(target, path);

            Assert.Equal(Color.Plum.ToArgb(), target.Samples[0].RenderSetting.BackColor.ToArgb());
            // The replacement colour comes from ColorTables.SampleColors.
            Assert.Contains(target.Samples[1].RenderSetting.BackColor, ColorTables.SampleColors);
        }

        [Fact]
        public void Csv_Import_RejectsEmptyUnknownAndMissingIdTitles()
        {
            string dir = ExportTestData.NewTempDir("linegene-samples-");
            // Only sample-category columns are accepted as titles.
            var columns = ExportTestData.CreateColumnSetting().GetSampleColumns();

            string unknown = Path.Combine(dir, "unknown.csv");
            // "Weight" is not a sample column title, so the error names it.
            File.WriteAllText(unknown, Title(KnownColumns.SampleId) + ",Weight\r\nS1,70\r\n");
            var ex = Assert.Throws<ApplicationException>(() => SampleHelper.GetSamplesFromCsv(columns, unknown));
            Assert.Equal(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.HasUnknowTitleA", "Weight"), ex.Message);

            string noId = Path.Combine(dir, "noid.csv");
            // Without a SampleId title the file is rejected.
            File.WriteAllText(noId, Title(KnownColumns.SampleName) + "\r\nSerum\r\n");
            ex = Assert.Throws<ApplicationException>(() => SampleHelper.GetSamplesFromCsv(columns, noId));
            Assert.Equal(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.NoSampleId"), ex.Message);

            string emptyTitle = Path.Combine(dir, "empty.csv");
            // The trailing comma in the header makes an empty second title.
            File.WriteAllText(emptyTitle, Title(KnownColumns.SampleId) + ",\r\nS1,x\r\n");
            ex = Assert.Throws<ApplicationException>(() => SampleHelper.GetSamplesFromCsv(columns, emptyTitle));
            Assert.Equal(I18nHelper.GetMessage("Setup.ImportSampleFromCsv.TitleCannotBeEmpty"), ex.Message);
        }

        [Fact]
        public void Csv_Import_MergesRowsOfOneSampleId()
        {
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-samples-"), "rows.csv");
            File.WriteAllLines(path, new[]
            {
                Title(KnownColumns.SampleId) + "," + Title(KnownColumns.Name) + "," + Title(KnownColumns.Age),
                "S1,Wang,",
                "S1,,40",
                "S2,Zhao,9",
            });

            var samples = SampleHelper.GetSamplesFromCsv(ExportTestData.CreateColumnSetting().GetSampleColumns(), path).ToArray();

            Assert.Equal(new[] { "S1", "S2" }, samples.Select(x => x.SampleId).ToArray());
            Assert.Equal("Wang", samples[0].Get(KnownColumns.Name));
            Assert.Equal("40", samples[0].Get(KnownColumns.Age));
        }

        [Fact]
        public void Xls_ExportThenImport_RestoresTheSamples()
        {
            var exper = ExportTestData.CreateAnalysedExperiment(ExperimentType.Absolute);
            string path = Path.Combine(ExportTestData.NewTempDir("linegene-samples-"), "samples.xls");

            SampleHelper.ExportSampleToXls(exper, path);

            using (var fs = File.OpenRead(path))
            {
                ISheet sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                Assert.Equal("Sample", sheet.SheetName);
                Assert.Equal(Title(KnownColumns.SampleId), sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("S1", sheet.GetRow(1).GetCell(0).StringCellValue);
                // Number-like text is written as a number.
                ICell age = sheet.GetRow(1).GetCell(4);
                Assert.Equal(CellType.Numeric, age.CellType);
                Assert.Equal(35, age.NumericCellValue);
            }
            var samples = SampleHelper.GetSamplesFromXls(exper.ColumnSetting.GetSampleColumns(), path).ToArray();

            Assert.Equal(new[] { "S1", "S2" }, samples.Select(x => x.SampleId).ToArray());
            Assert.Equal("Serum", samples[0].SampleName);
            // The numeric age cell is read back as the text "35".
            Assert.Equal("35", samples[0].Get(KnownColumns.Age));
            Assert.Equal("2024-05-01", samples[0].Get(KnownColumns.SamplingTime));
            Assert.Equal("Li, \"Si\"", samples[1].Get(KnownColumns.Name));
        }
    }
}
