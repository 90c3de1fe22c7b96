/*
 * Tests custom report 1. Kits and result rules come from a report.xml written into the report
 * config folder, and kit results are computed from each sample's assay conclusions. Those results
 * then fill named fields on printed sheets. The constructor clears the Custom1 report folder and
 * writes the config before each test, so every test starts from the same kits, templates and field
 * names. CreateExperiment builds three samples whose FAM/HEX conclusions give the patterns "10",
 * "11" and "01", loads the setting and computes kit results. The printing tests count dark pixels
 * inside fixed field rectangles to tell filled fields from blank ones.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.CustomReport201604;
    using Xunit;

    /// <summary>
    /// 自定义报告 1: report.xml 里的试剂盒, 由各检测结论得出的试剂盒结果, 以及印在检测单上的结果字段.
    /// </summary>
    [Collection(ReportCollection.Name)]
    public class Custom1ReportTests
    {
        /// <summary>
        /// Each result's cond is matched against the sample's conclusion digits, with "1?" taking
        /// both "10" and "11". Template fileName patterns tie template files to kits, and
        /// ${kitName} in nameInReport becomes the kit name, as in "CYP2C19 genotype".
        /// </summary>
        private const string Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<config>
  <report>
    <kits>
      <kit name=""CYP2C19"">
        <detectors>
          <snpDetector name=""CYP2C19*2"" dye1=""FAM"" dye2=""HEX"" />
        </detectors>
        <results>
          <result cond=""10"">
            <geneType>*1/*1</geneType>
            <medication>Normal dose</medication>
            <metabolismVelocity>Fast</metabolismVelocity>
          </result>
          <result cond=""1?"">
            <geneType>*1/*2</geneType>
            <medication>Raise dose</medication>
            <metabolismVelocity>Medium</metabolismVelocity>
          </result>
        </results>
      </kit>
      <kit name=""MTHFR"">
        <detectors>
          <snpDetector name=""MTHFR"" dye1=""FAM"" dye2=""HEX"" />
        </detectors>
        <results>
          <result cond=""10"">
            <geneType>CC</geneType>
          </result>
        </results>
      </kit>
    </kits>
    <templates>
      <template fileName=""cyp*"" kits=""CYP2C19"" />
      <template fileName=""folate*"" kits=""MTHFR"" />
    </templates>
    <fields>
      <field name=""GeneType"" nameInReport=""${kitName} genotype"" />
      <field name=""Medication"" nameInReport=""${kitName} medication"" />
      <field name=""MetabolismVelocity"" nameInReport=""${kitName} metabolism"" />
    </fields>
  </report>
</config>";

        /// <summary>
        /// These rectangles are where CreateTemplate places the kit fields, and the ink counts
        /// measure the same areas.
        /// </summary>
        private static readonly Rectangle GenotypeField = new Rectangle(30, 100, 300, 30);
        private static readonly Rectangle MedicationField = new Rectangle(30, 140, 300, 30);
        private static readonly Rectangle OtherKitField = new Rectangle(30, 180, 300, 30);

        public Custom1ReportTests()
        {
            // Templates left in the folder would appear in GetTemplateNames, so the folder is
            // cleared before the config is written.
            ReportTestEnvironment.Init();
            ReportTestEnvironment.ClearReportDir(ReportType.Custom1);
            File.WriteAllText(Path.Combine(ReportConfigHelper.GetConfigDir(ReportType.Custom1), "report.xml"), Config);
        }

        /// <summary>
        /// 三个样本, 检测器 CYP2C19*2 (FAM, HEX) 的结论: C1 阳/阴, C2 阳/阳, C3 阴/阳.
        /// </summary>
        private static Experiment CreateExperiment()
        {
            Experiment exper = new Experiment(ExperimentType.Snp, 4, PlateType.Pt96);
            exper.Dyes.Add(ReportExperiments.Fam);
            exper.Dyes.Add(ReportExperiments.Hex);
            // The FAM assay gives the first digit of a sample's pattern and the HEX assay the
            // second, in the order the assay items are added below.
            Detector detector = new Detector { Name = "CYP2C19*2" };
            detector.AddAssay("wt", ReportExperiments.Fam);
            detector.AddAssay("mut", ReportExperiments.Hex);
            exper.Detectors.Add(detector);
            exper.ColumnSetting = ReportExperiments.CreateColumns();
            AqResultConclusion[][] conclusions =
            {
                new[] { AqResultConclusion.Positive, AqResultConclusion.Negative },
                new[] { AqResultConclusion.Positive, AqResultConclusion.Positive },
                new[] { AqResultConclusion.Negative, AqResultConclusion.Positive },
            };
            for (int i = 0; i < conclusions.Length; i++)
            {
                Sample sample = new Sample("C" + (i + 1));
                exper.Samples.Add(sample);
                // IsPrinted is set on every item, so each sample gets a sheet: three pages.
                ExperReportItem item = new ExperReportItem { SampleId = sample.SampleId, IsPrinted = true };
                // The titles carry the detector name and dye that the config's snpDetector lists,
                // which ties these conclusions to the CYP2C19 kit.
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = 0, Title = Custom1ReportHelper.EncodeAqAssayTitle("CYP2C19*2", "FAM"), Conclusion = conclusions[i][0] });
                item.AqAssays.Add(new AqReportAssayItem { ChannelIndex = 1, Title = Custom1ReportHelper.EncodeAqAssayTitle("CYP2C19*2", "HEX"), Conclusion = conclusions[i][1] });
                exper.Report.Custom1Items.Add(item);
            }
            // The setting is loaded from the report.xml written in the constructor, and
            // CalculateSampleKitResults needs it, so it must be loaded first.
            exper.Report.Custom1Setting = ReportConfigHelper.LoadSetting(ReportType.Custom1, true);
            Custom1ReportKitResultHelper.CalculateSampleKitResults(exper);
            return exper;
        }

        private static ReportDocument CreateTemplate()
        {
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.NineUp);
            // The sample ID field identifies each sheet; the three fields below are named with the
            // nameInReport texts the config produces.
            doc.AddElement(new ReportDataFieldElement { DataField = KnownColumns.SampleId, Location = new Point(30, 20), Size = new Size(300, 30) });
            doc.AddElement(new ReportDataFieldElement { DataField = "CYP2C19 genotype", Location = GenotypeField.Location, Size = GenotypeField.Size });
            doc.AddElement(new ReportDataFieldElement { DataField = "CYP2C19 medication", Location = MedicationField.Location, Size = MedicationField.Size });
            // The MTHFR field lets the tests see whether kits outside the template stay blank.
            doc.AddElement(new ReportDataFieldElement { DataField = "MTHFR genotype", Location = OtherKitField.Location, Size = OtherKitField.Size });
            return doc;
        }

        /// <summary>
        /// Counts dark pixels inside the field; more than 20 counts as printed text, 0 as blank.
        /// </summary>
        private static int Ink(Bitmap page, Rectangle field)
        {
            return ReportTestEnvironment.CountPixels(page, field, ReportTestEnvironment.IsDark);
        }

        [Fact]
        public void Custom1ReportPrintsTheKitResultsOfTheTemplatesKitsPerSample()
        {
            Experiment exper = CreateExperiment();
            ReportTestEnvironment.SaveTemplate(ReportType.Custom1, "cyp_report", CreateTemplate());
            ReportTestEnvironment.SaveTemplate(ReportType.Custom1, "other", CreateTemplate());

            // Only templates that the config names, for kits whose SNP detector the experiment has.
            string defaultName = null;
            // "other" matches neither "cyp*" nor "folate*", so the list holds only "cyp_report",
            // which also becomes the default through the ref parameter.
            Assert.Equal(new[] { "cyp_report" }, Custom1ReportHelper.GetTemplateNames(exper, ref defaultName));
            Assert.Equal("cyp_report", defaultName);

            // Every page sent to the printer is captured as a bitmap, which gives the page count
            // and the pixels to measure.
            List<Bitmap> pages = ReportTestEnvironment.PrintAndCapture(() => Custom1ReportHelper.Print(exper, "cyp_report", true));

            // A4 setting and a NineUp template: one sheet per sample.
            Assert.Equal(3, pages.Count);
            foreach (Bitmap page in pages)
            {
                // Every sample has a CYP2C19 result, so its genotype and medication fields carry
                // text on each sheet.
                Assert.True(Ink(page, GenotypeField) > 20);
                Assert.True(Ink(page, MedicationField) > 20);
                // MTHFR is not a kit of this template: its field stays blank.
                Assert.Equal(0, Ink(page, OtherKitField));
            }
        }

        [Fact]
        public void Custom1SheetsPrintedWithoutATemplateNameFillEveryKitsFields()
        {
            Experiment exper = CreateExperiment();
            ReportTestEnvironment.SaveTemplate(ReportType.Custom1, "any", CreateTemplate());

            // Printing through InspectionSheetHelper does not limit the kits to those of the
            // template.
            List<Bitmap> pages = ReportTestEnvironment.PrintAndCapture(() => InspectionSheetHelper.Print(exper, "any", true, ReportType.Custom1));

            Assert.Equal(3, pages.Count);
            foreach (Bitmap page in pages)
            {
                // The genotype field is filled here as well.
                Assert.True(Ink(page, GenotypeField) > 20);
                // Every sample lacks an MTHFR result: the field reads FALSE.
                Assert.True(Ink(page, OtherKitField) > 20);
            }
        }

        [Fact]
        public void KitResultIsTheFirstRuleMatchingTheAssayConclusions()
        {
            Experiment exper = CreateExperiment();

            // The cached results are read back after CreateExperiment has calculated them.
            List<CrSampleKitResult> results = Custom1ReportHelper.GetCachedSampleKitResults(exper);

            // MTHFR's detector is not among the assays: only CYP2C19 results, one per sample.
            Assert.Equal(new[] { "C1", "C2", "C3" }, results.Select(x => x.SampleId).ToArray());
            // The template's kits do not affect this list; only a kit whose detector appears among
            // the assays gives results.
            Assert.True(results.All(x => x.KitName == "CYP2C19"));
            // "10" matches the first rule; "11" only the '?' rule; "01" no rule (its pattern is kept).
            Assert.Equal("*1/*1", results[0].Result.GeneType);
            Assert.Equal("*1/*2", results[1].Result.GeneType);
            Assert.Null(results[2].Result.GeneType);
            Assert.Equal("01", results[2].Result.Cond);
            Custom1ReportConfig config = Custom1ReportHelper.GetCustom1ReportConfig(exper);
            // The field name is matched case-insensitively, and ${kitName} becomes the kit name:
            // "metabolismvelocity" gives "CYP2C19 metabolism".
            Assert.Equal("CYP2C19 metabolism", Custom1ReportHelper.ConvertToNameInReport(config, "CYP2C19", "metabolismvelocity"));
            // A name with no field entry is returned unchanged.
            Assert.Equal("Unknown", Custom1ReportHelper.ConvertToNameInReport(config, "CYP2C19", "Unknown"));
        }
    }
}
