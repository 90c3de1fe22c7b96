/*
 * Saves report templates to temporary files and loads them back. A sample document with one
 * element of each kind must compare equal after one and after two round trips. After any single
 * change, AreEqual must find the documents unequal in both directions. Other tests cover the alias
 * registry of SerializationHelper, the naming of added elements by kind and first free number, and
 * ReportType values that share one value.
 */
namespace Qualero.LineGene.Tests.Reports
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Reports.Serialization;
    using Xunit;

    /// <summary>
    /// .rpt 模板的保存和读取, 内容比较, 元素命名和报告类型别名.
    /// </summary>
    public class ReportTemplateTests
    {
        /// <summary>
        /// 每种元素各一个, 各属性都不取默认值.
        /// </summary>
        internal static ReportDocument CreateSampleDocument()
        {
            // The sample uses FourUp paper, so the paper case in ChangedDocumentIsNotEqual has a
            // different paper (A5) to switch to.
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.FourUp);
            // The leading and trailing spaces and the CRLF check that the text's whitespace
            // survives the save unchanged.
            doc.AddElement(new ReportLabelElement
            {
                Text = " Patient\r\nReport ",
                Location = new Point(10, 20),
                Size = new Size(300, 40),
                Font = new Font(FontFamily.GenericSerif, 14.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 10, 20, 30),
                TextAlign = ContentAlignment.TopCenter,
                BottomBorderVisible = true,
            });
            doc.AddElement(new ReportDataFieldElement { DataField = "SampleId", CtrlName = "DynamicText", Location = new Point(10, 70) });
            // The line is drawn right to left; after loading, its Location is the smaller end,
            // (10, 110).
            doc.AddElement(new ReportLineElement { X1 = 300, Y1 = 110, X2 = 10, Y2 = 110, LineWidth = 2, LineColor = Color.Red });
            ReportTableElement table = new ReportTableElement { Tag = "GeneA", Location = new Point(10, 120), Size = new Size(500, 120) };
            // The non-ASCII header text checks that the file keeps the characters it stores.
            table.Columns.Add(new ReportTableColumn { DataField = "Assay", HeaderText = "检测项", Width = 200 });
            table.Columns.Add(new ReportTableColumn { DataField = "Ct", Width = 100 });
            doc.AddElement(table);
            ReportCurveElement curve = new ReportCurveElement { Tag = "GeneA", Location = new Point(10, 250) };
            curve.XAxis.Title = "Cycle";
            curve.XAxis.Scale.Max = 45;
            curve.YAxis.Scale.Step = 0.25;
            doc.AddElement(curve);
            return doc;
        }

        /// <summary>
        /// The finally block deletes the temporary file even when Save or Load throws.
        /// </summary>
        private static ReportDocument SaveAndLoad(ReportDocument doc)
        {
            string path = Path.GetTempFileName();
            try
            {
                doc.Save(path);
                return ReportDocument.Load(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Saving the loaded copy again must still equal the original, so a load changes nothing
        /// that the next save writes. Elements come back named by kind and number, in the order
        /// they were added.
        /// </summary>
        [Fact]
        public void SavedTemplateLoadsAsAnEqualDocument()
        {
            ReportDocument doc = CreateSampleDocument();

            ReportDocument loaded = SaveAndLoad(doc);

            Assert.True(loaded.AreEqual(doc));
            Assert.True(SaveAndLoad(loaded).AreEqual(doc));
            ReportElement[] elements = loaded.Sections.SelectMany(x => x.Elements).ToArray();
            Assert.Equal(new[] { "Label1", "DataField1", "Line1", "Table1", "Curve1" }, elements.Select(x => x.Name).ToArray());
            ReportLabelElement label = (ReportLabelElement)elements[0];
            Assert.Equal(" Patient\r\nReport ", label.Text);
            Assert.Equal(14.5f, label.Font.Size);
            Assert.True(label.Font.Bold);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), label.ForeColor.ToArgb());
            Assert.Equal("DynamicText", elements[1].CtrlName);
            Assert.Equal(new Point(10, 110), elements[2].Location);
            Assert.Equal("检测项", ((ReportTableElement)elements[3]).Columns[0].HeaderText);
            Assert.Equal(0.25, ((ReportCurveElement)elements[4]).YAxis.Scale.Step);
            Assert.Equal(PaperNames.FourUp, loaded.PaperName);
        }

        /// <summary>
        /// Each case changes one property of a loaded copy, or removes one element. Starting from a
        /// loaded copy means the change alone is what differs from the original. Both comparison
        /// orders are checked, which matters when one side has fewer elements.
        /// </summary>
        [Theory]
        [InlineData("label text")]
        [InlineData("label font")]
        [InlineData("label color")]
        [InlineData("border")]
        [InlineData("line end")]
        [InlineData("table column")]
        [InlineData("curve scale")]
        [InlineData("axis title")]
        [InlineData("paper")]
        [InlineData("removed element")]
        public void ChangedDocumentIsNotEqual(string change)
        {
            ReportDocument original = CreateSampleDocument();
            ReportDocument doc = SaveAndLoad(original);
            ReportElement[] elements = doc.Sections.SelectMany(x => x.Elements).ToArray();
            ReportLabelElement label = (ReportLabelElement)elements[0];
            ReportCurveElement curve = (ReportCurveElement)elements[4];
            switch (change)
            {
                case "label text": label.Text = "Patient Report"; break;
                // The family and the bold style stay the same; only the size differs, 14 against
                // 14.5.
                case "label font": label.Font = new Font(label.Font.FontFamily, 14f, FontStyle.Bold); break;
                case "label color": label.ForeColor = Color.Black; break;
                case "border": label.LeftBorderVisible = true; break;
                case "line end": ((ReportLineElement)elements[2]).X2 = 11; break;
                case "table column": ((ReportTableElement)elements[3]).Columns[1].DataField = "Conc"; break;
                case "curve scale": curve.XAxis.Scale.Max = 40; break;
                case "axis title": curve.YAxis.Title = "RFU"; break;
                case "paper": doc.PaperName = PaperNames.A5; break;
                case "removed element": Assert.True(doc.RemoveElement("Line1")); break;
            }

            Assert.False(doc.AreEqual(original));
            Assert.False(original.AreEqual(doc));
        }

        /// <summary>
        /// A plain settings type used to test the alias binder on something other than a report
        /// document.
        /// </summary>
        public class DesignSetting
        {
            public PaperNames Template { get; set; }
        }

        /// <summary>
        /// Registering alias t01 makes the saved file name the type by that alias, and
        /// SerializationHelper loads it back. ReportDocument.Load rejects the same file with
        /// InvalidDataException. After the alias is rewritten to the unregistered t99, loading
        /// throws SerializationException. Registering another type under the taken t01 throws
        /// ArgumentException.
        /// </summary>
        [Fact]
        public void OnlyRegisteredAliasesLoad()
        {
            SerializationHelper.Binder.RegistryType(typeof(DesignSetting), "t01");
            string path = Path.GetTempFileName();
            try
            {
                SerializationHelper.Save(new DesignSetting { Template = PaperNames.NineUp }, path);
                Assert.Contains("type=\"t01\"", File.ReadAllText(path));
                Assert.Equal(PaperNames.NineUp, ((DesignSetting)SerializationHelper.Load(path)).Template);
                Assert.Throws<InvalidDataException>(() => ReportDocument.Load(path));

                File.WriteAllText(path, File.ReadAllText(path).Replace("t01", "t99"));
                Assert.Throws<SerializationException>(() => SerializationHelper.Load(path));
                Assert.Throws<ArgumentException>(() => SerializationHelper.Binder.RegistryType(typeof(string), "t01"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// New elements are numbered per kind: Label1, Label2, DataField1. A second removal of
        /// Label2 returns false. The re-added element takes the freed number Label2 and is placed
        /// last in the section order.
        /// </summary>
        [Fact]
        public void AddedElementsGetUniqueNames()
        {
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.A5);
            ReportLabelElement first = new ReportLabelElement();
            ReportLabelElement second = new ReportLabelElement();
            ReportDataFieldElement field = new ReportDataFieldElement();
            doc.AddElement(first);
            doc.AddElement(second);
            doc.AddElement(field);
            // 读回的元素带着名字 "Label1"; 加进已有 Label1 的文档时改用第一个空闲的名字.
            ReportElement named = SaveAndLoad(doc).Sections.First().Elements.First();
            Assert.True(doc.RemoveElement("Label2"));
            Assert.False(doc.RemoveElement("Label2"));
            doc.AddElement(named);

            Assert.Equal(new[] { "Label1", "Label2", "DataField1" }, new[] { first.Name, second.Name, field.Name });
            Assert.Equal("Label2", named.Name);
            Assert.Equal(new[] { "Label1", "DataField1", "Label2" }, doc.Sections.SelectMany(x => x.Elements).Select(x => x.Name).ToArray());
        }

        /// <summary>
        /// User, Match and MeltCurveReport have the same values as Absolute, Snp and Melt, so only
        /// 4 distinct values remain. GetFolderName gives the primary name for an alias, while
        /// Custom1 keeps its own name.
        /// </summary>
        [Fact]
        public void AliasedReportTypesShareOneValueAndFolder()
        {
            Assert.Equal(ReportType.Absolute, ReportType.User);
            Assert.Equal(ReportType.Snp, ReportType.Match);
            Assert.Equal(ReportType.Melt, ReportType.MeltCurveReport);
            Assert.Equal(4, Enum.GetValues(typeof(ReportType)).Cast<ReportType>().Distinct().Count());
            Assert.Equal("Absolute", ReportType.User.GetFolderName());
            Assert.Equal("Snp", ReportType.Match.GetFolderName());
            Assert.Equal("Melt", ReportType.MeltCurveReport.GetFolderName());
            Assert.Equal("Custom1", ReportType.Custom1.GetFolderName());
        }
    }
}
