/*
 * Checks where report templates and print settings are kept and how they are chosen: the sorted
 * template list and default-template rules, an .rpt save/load round trip, aliased report types
 * that share one folder, and per-type print settings. All the classes share the report collection,
 * so they run one at a time against the same configuration folders. Each test first clears or
 * writes the folders it depends on.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// 报告模板: 列表, 默认模板, 设置默认模板, .rpt 的保存与读回; 各报告类型的目录与打印设置.
    /// </summary>
    [Collection(ReportCollection.Name)]
    public class ReportTemplateTests
    {
        /// <summary>
        /// Runs before every test; besides the one-time start-up, it resets the melt-report flag
        /// that another test may have left set.
        /// </summary>
        public ReportTemplateTests()
        {
            ReportTestEnvironment.Init();
        }

        /// <summary>
        /// Empties the type's folder, then saves one blank A5 document per name. Calling it with no
        /// names just leaves the folder empty.
        /// </summary>
        private static void CreateTemplates(ReportType reportType, params string[] names)
        {
            ReportTestEnvironment.ClearReportDir(reportType);
            foreach (string name in names)
            {
                ReportTestEnvironment.SaveTemplate(reportType, name, ReportHelper.Default.CreateDocument(PaperNames.A5));
            }
        }

        [Fact]
        public void TemplatesAreListedWithADefaultThatCanBeSet()
        {
            // Names are created out of order. The expected list puts Default_x after b, which an
            // ordinal sort (uppercase first) would not.
            CreateTemplates(ReportType.Absolute, "b", "Default_x", "a");
            string defaultName = null;

            Assert.Equal(new[] { "a", "b", "Default_x" }, ReportConfigHelper.GetTemplateNames(ReportType.Absolute, ref defaultName));
            // With no default set, the first whose name starts with "default".
            Assert.Equal("Default_x", defaultName);
            // With a default chosen, the default path is the normal template path for that name.
            Assert.Equal(ReportConfigHelper.GetTemplatePath(ReportType.Absolute, "Default_x"), ReportConfigHelper.GetDefaultTemplatePath(ReportType.Absolute));

            // An explicit default wins over the name-prefix rule.
            ReportConfigHelper.SetDefaultTemplateName(ReportType.Absolute, "b");
            Assert.Equal(ReportConfigHelper.GetTemplatePath(ReportType.Absolute, "b"), ReportConfigHelper.GetDefaultTemplatePath(ReportType.Absolute));

            // A default that names no template falls back; without a "default…" template to the first.
            File.Delete(ReportConfigHelper.GetTemplatePath(ReportType.Absolute, "Default_x"));
            // The named default does not exist and Default_x has been deleted, so the fallback is
            // the first sorted name, a.
            ReportConfigHelper.SetDefaultTemplateName(ReportType.Absolute, "gone");
            Assert.Equal(ReportConfigHelper.GetTemplatePath(ReportType.Absolute, "a"), ReportConfigHelper.GetDefaultTemplatePath(ReportType.Absolute));

            CreateTemplates(ReportType.Absolute);
            // An empty folder gives no default path at all.
            Assert.Null(ReportConfigHelper.GetDefaultTemplatePath(ReportType.Absolute));
        }

        [Fact]
        public void ATemplateSavedAndLoadedBackIsEqual()
        {
            // Uses one element of each kind (label, data field, line, table, curve with axis
            // settings) so the round trip covers all of them. It is saved under Match, which
            // shares the Snp folder.
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.FourUp);
            doc.AddElement(new ReportLabelElement { Text = "Report", Location = new Point(10, 10), Size = new Size(200, 30), Font = new Font(FontFamily.GenericSerif, 16f, FontStyle.Bold) });
            doc.AddElement(new ReportDataFieldElement { DataField = KnownColumns.SampleId, Location = new Point(10, 50), BottomBorderVisible = true });
            doc.AddElement(new ReportLineElement { X1 = 10, Y1 = 90, X2 = 700, Y2 = 90, LineWidth = 2 });
            ReportTableElement table = new ReportTableElement { Tag = "HBV", Location = new Point(10, 100), Size = new Size(600, 120) };
            table.Columns.Add(new ReportTableColumn { DataField = KnownColumns.Assay, HeaderText = "Item", Width = 200 });
            table.Columns.Add(new ReportTableColumn { DataField = KnownColumns.AqConclusion, Width = 100 });
            doc.AddElement(table);
            ReportCurveElement curve = new ReportCurveElement { Location = new Point(10, 230), Size = new Size(600, 300) };
            curve.XAxis.Title = "Cycle";
            curve.YAxis.Scale.Max = 5000;
            doc.AddElement(curve);
            string path = ReportConfigHelper.GetTemplatePath(ReportType.Match, "round_trip");

            doc.Save(path);
            ReportDocument loaded = ReportDocument.Load(path);

            Assert.True(loaded.AreEqual(doc));
            // The paper size is also kept, not only the elements.
            Assert.Equal(PaperNames.FourUp, loaded.PaperName);
            ((ReportTableElement)loaded.Sections.First().Elements.Single(x => x.Type == ReportHelper.TableTypeName)).Columns[0].Width = 150;
            // Changing one column width (200 to 150) on the loaded copy alone makes them differ.
            // This shows AreEqual compares column widths and that the loaded document does not
            // share elements with the original.
            Assert.False(loaded.AreEqual(doc));
        }

        [Fact]
        public void AliasedReportTypesShareTheirTypesFolder()
        {
            // User uses the Absolute folder, Match uses Snp and MeltCurveReport uses Melt, as the
            // folder names below confirm.
            Assert.Equal(ReportConfigHelper.GetTemplateDir(ReportType.Absolute), ReportConfigHelper.GetTemplateDir(ReportType.User));
            Assert.Equal(ReportConfigHelper.GetTemplateDir(ReportType.Snp), ReportConfigHelper.GetTemplateDir(ReportType.Match));
            Assert.Equal(ReportConfigHelper.GetConfigDir(ReportType.Melt), ReportConfigHelper.GetConfigDir(ReportType.MeltCurveReport));
            Assert.Equal("Absolute", Path.GetFileName(ReportConfigHelper.GetTemplateDir(ReportType.User)));
            Assert.Equal("Snp", Path.GetFileName(ReportConfigHelper.GetTemplateDir(ReportType.Match)));
            Assert.Equal("Melt", Path.GetFileName(ReportConfigHelper.GetConfigDir(ReportType.MeltCurveReport)));
        }

        [Fact]
        public void PrintSettingsAreCreatedPerTypeAndSavedInTheTypesFolder()
        {
            // Absolute gets a single A5 template whose name starts with default, while Custom1 and
            // Snp are left empty.
            CreateTemplates(ReportType.Absolute, "default_a5");
            ReportTestEnvironment.ClearReportDir(ReportType.Custom1);
            ReportTestEnvironment.ClearReportDir(ReportType.Snp);

            // The folder was just cleared, so without the create flag no setting is found.
            Assert.Null(ReportConfigHelper.LoadSetting(ReportType.Absolute));
            // Asking through the User alias with create set builds a setting from the Absolute
            // folder. Its paper comes from the default_a5 template, and Custom1, which has no
            // template, gets A4.
            ReportPrintSetting absolute = ReportConfigHelper.LoadSetting(ReportType.User, true);
            Assert.Equal("A5", absolute.PaperName);
            Assert.True(absolute.IsDefaultPrinterUsed);
            Assert.Equal("default_a5", absolute.DefaultTemplateName);
            Assert.Equal("color", absolute.PcrCurveDiscrimination);
            Assert.Equal("A4", ReportConfigHelper.LoadSetting(ReportType.Custom1, true).PaperName);

            absolute.PaperName = "Template";
            absolute.IsDefaultPrinterUsed = false;
            absolute.PrinterName = "Ward printer";
            // Saved under Absolute and read back through User, which finds the same file because
            // of the alias.
            ReportConfigHelper.SaveSettting(ReportType.Absolute, absolute);
            ReportPrintSetting loaded = ReportConfigHelper.LoadSetting(ReportType.User);

            Assert.Equal("Template", loaded.PaperName);
            Assert.Equal("Ward printer", loaded.PrinterName);
            Assert.False(loaded.IsDefaultPrinterUsed);
            Assert.True(File.Exists(Path.Combine(ReportConfigHelper.GetConfigDir(ReportType.Absolute), "report_print.cfg")));
            // Saving for Absolute creates nothing for Snp.
            Assert.Null(ReportConfigHelper.LoadSetting(ReportType.Snp));
        }
    }
}
