/*
 * Drives the report designer form through a DesignerSession. Calls that touch form controls are
 * wrapped in its Do and Get, and private form fields are fetched by name with Field. Message boxes
 * and file dialogs are answered through MsgBox and FileAnswer. Each test opens its own session,
 * acts through toolbar button names, simulated mouse calls or property descriptors, and then
 * checks the element model together with the controls drawn for it. The Collection attribute keeps
 * these tests from running in parallel with one another. One test starts the designer as a
 * separate mono process and waits for its window title.
 */
namespace Qualero.LineGene.Tests.Designer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Reports.Designer;
    using Xunit;

    /// <summary>
    /// 设计器窗体的各项工作, 在 Xvfb 上驱动.
    /// </summary>
    [Collection("Designer")]
    public class ReportDesignerFormTests
    {
        /// <summary>
        /// 已知控件文件: 键不区分大小写, 在第一个逗号处分开并去掉空白; 重复的值, 未知的键和残缺的行被跳过.
        /// </summary>
        private const string KnownControls = "Label,Sample ID\nDataField,Sample ID\nlabel, Patient name \nDataField,Ct, mean\n"
            + "LABEL,Sample ID\nOther,Ignored\nNoComma\n,Value\nLabel,\n";

        /// <summary>
        /// With the known-controls text, the tree holds fixed controls in node 0 and one group per
        /// known kind in node 1.
        /// </summary>
        [Fact]
        public void Start_ListsFixedAndKnownControlsAndShowsThePage()
        {
            using (DesignerSession s = new DesignerSession(KnownControls))
            {
                TreeView tree = s.Field<TreeView>("trvAvailableControls");
                string[] fixedCtrls = s.Get(() => tree.Nodes[0].Nodes.Cast<TreeNode>().Select(x => x.Name + "=" + x.Text).ToArray());
                string[] knownCtrls = s.Get(() => tree.Nodes[1].Nodes.Cast<TreeNode>()
                    .Select(g => g.Name + ":" + string.Join("|", g.Nodes.Cast<TreeNode>().Select(x => x.Text))).ToArray());

                Assert.Equal(ReportCtrlHelper.GetAllCommonCtrlNames().Select(x => x + "=" + I18nHelper.GetMessage("Control." + x)), fixedCtrls);
                // Traced from KnownControls: both Label lines and "label" give StaticText, with
                // "LABEL,Sample ID" dropped as a duplicate. "DataField,Ct, mean" splits at its
                // first comma, so the value keeps ", mean". The lines "Other", "NoComma", ",Value"
                // and "Label," add nothing.
                Assert.Equal(new[] { "StaticText:Sample ID|Patient name", "DynamicText:Sample ID|Ct, mean" }, knownCtrls);
                // With nothing selected, the grid shows the page through its localized wrapper.
                Assert.IsType<LocalizedReportDocument>(s.Get(() => s.Field<PropertyGrid>("prgProperty").SelectedObject));
                Assert.Equal(ReportHelper.Default.CreateDocument(PaperNames.A4).Size, s.Get(() => s.Surface.Size));
            }
        }

        [Fact]
        public void Program_TakesTheSwitchesAndOpensTheTemplateOnItsCommandLine()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dsg-" + Guid.NewGuid().ToString("N"));
            string template = Path.Combine(dir, "my template.rpt");
            Directory.CreateDirectory(dir);
            ReportHelper.Default.CreateDocument(PaperNames.A5).Save(template);
            string exe = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;
            // Every path is quoted because the template name "my template.rpt" contains a space.
            string args = string.Format("/Lang:en /ReportType:1 \"/TemplateDir:{0}\" \"/SettingFile:{0}/design_setting.cfg\" \"/KnownControlFile:{0}/known.txt\" \"{1}\"", dir, template);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            info.UseShellExecute = false;
            info.WorkingDirectory = dir;
            using (Process process = Process.Start(info))
            {
                try
                {
                    string title = null;
                    // Polls every 100 ms for at most 600 rounds, about a minute. It stops early
                    // once a title ending in the template path appears or the process exits.
                    for (int i = 0; i < 600 && title == null && process.HasExited == false; i++)
                    {
                        Thread.Sleep(100);
                        title = X11Windows.GetTitles().FirstOrDefault(x => x.EndsWith(template));
                    }
                    // The English messages come from en\Resources.dll beside the program.
                    Assert.Equal("Report Designer - " + template, title);
                }
                finally
                {
                    // A still-running designer is killed before its folder is deleted.
                    if (process.HasExited == false)
                    {
                        process.Kill();
                    }
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void FileNewOpenSave_AskBeforeDroppingChanges()
        {
            using (DesignerSession s = new DesignerSession())
            {
                string path = Path.Combine(s.Dir, "a.rpt");
                // A new document with no changes asks no question.
                s.Click("tsbFileNew");
                Assert.Empty(s.MsgBox.Questions);

                s.Add(new ReportLabelElement { Text = "x" });
                // Answering No to the question cancels the new file, so the added element stays.
                s.MsgBox.Answer = MsgBoxResult.No;
                s.Click("tsbFileNew");
                Assert.Single(s.MsgBox.Questions);
                Assert.Single(s.Elements);

                // FileAnswer is the path the session gives to the save and open dialogs.
                s.FileAnswer = path;
                s.Click("tsbFileSave");
                Assert.True(File.Exists(path));
                Assert.EndsWith(" - " + path, s.Get(() => s.Form.Text));
                // The document was just saved, so the next new file asks nothing more; the
                // question count stays one, and the page is emptied.
                s.Click("tsbFileNew");
                Assert.Single(s.MsgBox.Questions);
                Assert.Empty(s.Elements);

                // FileAnswer still points at a.rpt, so this open reloads the saved label.
                s.Click("tsbFileOpen");
                ReportLabelElement label = (ReportLabelElement)Assert.Single(s.Elements);
                Assert.Equal("x", label.Text);
                string bad = Path.Combine(s.Dir, "bad.rpt");
                File.WriteAllText(bad, "not a template");
                s.FileAnswer = bad;
                s.Click("tsbFileOpen");
                // A file that is not a template shows one error and keeps the same element
                // instance on the page.
                Assert.Single(s.MsgBox.Errors);
                Assert.Same(label, s.Elements.Single());

                s.Do(() => label.Text = "y");
                // The unsaved edit makes closing ask a second question. With No still the answer,
                // the form stays open.
                s.Do(() => s.Form.Close());
                Assert.Equal(2, s.MsgBox.Questions.Count);
                Assert.False(s.Get(() => s.Form.IsDisposed));
            }
        }

        [Fact]
        public void DropFromTree_AddsTheControlWithItsKnownValueAndSelectsIt()
        {
            using (DesignerSession s = new DesignerSession(KnownControls))
            {
                // Index 0 drops from the fixed group. Index 1 drops from the known group with the
                // value that the new element takes as its text or data field.
                s.Drop(0, ReportCtrlHelper.Line);
                s.Drop(1, ReportCtrlHelper.StaticText, "Patient name");
                s.Drop(1, ReportCtrlHelper.DynamicText, "Ct, mean");

                List<ReportElement> elements = s.Elements;
                Assert.Equal(new[] { "Line", "StaticText", "DynamicText" }, elements.Select(x => x.CtrlName));
                Assert.Equal("Patient name", ((ReportLabelElement)elements[1]).Text);
                Assert.Equal("Ct, mean", ((ReportDataFieldElement)elements[2]).DataField);
                // Each dropped element gets its own name.
                Assert.Equal(3, elements.Select(x => x.Name).Distinct().Count());
                Assert.All(elements, x => Assert.True(new Rectangle(Point.Empty, s.Document.Size).Contains(x.Location)));
                // The last dropped element becomes the single selection.
                Assert.Same(elements[2], s.Surface.GetSelectedControls().Single().GetElement());
                Assert.IsType<LocalizedReportDataFieldElement>(s.Get(() => s.Field<PropertyGrid>("prgProperty").SelectedObject));
                // The used-controls list shows all three and follows the current control.
                ListBox used = (ListBox)s.Field<UsedReportCtrlsCtrl>("ctrlUsedRptCtrls").Controls[0];
                Assert.Equal(3, s.Get(() => used.Items.Count));
                Assert.Same(s.Surface.CurrentControl, s.Get(() => used.SelectedItem));

                // a file dragged in from outside is refused, so it never reaches the drop
                DragEventArgs file = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { "a.txt" }), 0, 0, 0, DragDropEffects.All, DragDropEffects.Move);
                // OnDragEnter is protected, so it is reached by reflection with file-drop data.
                s.Do(() => typeof(Control).GetMethod("OnDragEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s.Surface, new object[] { file }));
                Assert.Equal(DragDropEffects.None, file.Effect);
            }
        }

        /// <summary>
        /// 从工具树放下的结果表带着它的列; 属性表显示各列的表头, 参考值, 单位和结论列是否显示.
        /// </summary>
        [Fact]
        public void DropResultTable_ComesWithItsColumnsThatTheGridRenamesHidesAndShows()
        {
            using (DesignerSession s = new DesignerSession())
            {
                // Dropping the result-table control creates one table whose headers are the
                // localized names of its columns.
                s.Drop(0, ReportCtrlHelper.AbsoluteResult);
                ReportTableElement table = (ReportTableElement)s.Elements.Single();
                object wrapper = s.Get(() => s.Field<PropertyGrid>("prgProperty").SelectedObject);
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(wrapper, new Attribute[] { BrowsableAttribute.Yes });
                Assert.Equal(ReportCtrlHelper.AbsoluteResultColumns.Select(x => I18nHelper.GetMessage("Column." + x)), table.Columns.Select(x => x.HeaderText));

                s.Do(() =>
                {
                    // The unit and reference columns are hidden, then the unit column is shown
                    // again. CaptionText then takes comma-separated headers for the leading
                    // columns.
                    properties["ColumnUnitVisible"].SetValue(wrapper, false);
                    properties["ColumnReferenceVisible"].SetValue(wrapper, false);
                    properties["ColumnUnitVisible"].SetValue(wrapper, true);
                    properties["CaptionText"].SetValue(wrapper, "Item,Copies");
                });

                // A hidden column leaves Columns entirely. The re-shown unit column returns ahead
                // of the conclusion.
                Assert.Equal(new[] { "Assay", "AqTestResult", "ConcentrationUnit", "AqConclusion" }, table.Columns.Select(x => x.DataField));
                // "Item,Copies" renames the first two columns only; the third keeps its localized
                // header.
                Assert.Equal(new[] { "Item", "Copies", I18nHelper.GetMessage("Column.ConcentrationUnit") }, table.Columns.Take(3).Select(x => x.HeaderText));
                Assert.False((bool)properties["ColumnReferenceVisible"].GetValue(wrapper));
                Assert.True((bool)properties["ColumnConclusionVisible"].GetValue(wrapper));
            }
        }

        [Fact]
        public void Mouse_MovesTheSelectionAndResizesTheCurrent_LockStopsIt_GridToggles()
        {
            using (DesignerSession s = new DesignerSession())
            {
                ReportLabelElement a = new ReportLabelElement { Location = new Point(100, 100), Size = new Size(100, 30) };
                ReportLabelElement b = new ReportLabelElement { Location = new Point(300, 100), Size = new Size(100, 30) };
                ReportCtrl ca = s.Add(a);
                s.Add(b);
                // b, added last, is already selected. Passing true adds ca to the selection and
                // makes it current.
                s.Do(() => s.Surface.SelectControl(ca, true));
                Assert.Equal(2, s.Surface.GetSelectedControls().Count());
                Assert.Same(ca, s.Surface.CurrentControl);

                // A drag inside ca by (20,10) moves every selected element: a to (120,110) and b
                // to (320,110).
                Drag(s, ca, new Point(10, 10), new Point(30, 20));
                Assert.Equal(new Point(120, 110), a.Location);
                Assert.Equal(new Point(320, 110), b.Location);
                Assert.Equal(new Rectangle(120, 110, 100, 30), s.Get(() => ca.Bounds));

                // The drag starts near ca's bottom-right corner (97,27 in a 100x30 control), so it
                // resizes by (20,20) to 120x50. Only the current control resizes.
                Drag(s, ca, new Point(97, 27), new Point(117, 47));
                Assert.Equal(new Size(120, 50), a.Size);
                Assert.Equal(new Size(100, 30), b.Size);

                // While locked, a drag changes nothing.
                s.Click("tsbViewLock");
                Assert.True(s.Surface.Locked);
                Drag(s, ca, new Point(10, 10), new Point(50, 50));
                Assert.Equal(new Point(120, 110), a.Location);

                // Pressing on the empty surface at (5,5) clears the selection and the current
                // control.
                s.Do(() => DesignerSession.Mouse(s.Surface, "OnMouseDown", 5, 5));
                Assert.Empty(s.Surface.GetSelectedControls());
                Assert.Null(s.Surface.CurrentControl);

                Assert.True(s.Surface.GridLineVisible);
                s.Click("tsbViewShowGridLine");
                Assert.False(s.Surface.GridLineVisible);
            }
        }

        [Fact]
        public void AlignCommands_ApplyTheCurrentControlToTheOtherSelected()
        {
            using (DesignerSession s = new DesignerSession())
            {
                ReportLabelElement label = new ReportLabelElement { Location = new Point(10, 20), Size = new Size(80, 20) };
                ReportLineElement line = new ReportLineElement { X1 = 300, Y1 = 400, X2 = 50, Y2 = 400 };
                ReportLabelElement reference = new ReportLabelElement { Location = new Point(100, 100), Size = new Size(200, 50) };
                ReportCtrl cLabel = s.Add(label);
                ReportCtrl cLine = s.Add(line);
                ReportCtrl cRef = s.Add(reference);
                // With a single selection, the align buttons stay disabled.
                Assert.False(s.Get(() => s.Field<ToolStripButton>("tsbAlignLeft").Enabled));
                s.Do(() =>
                {
                    // false replaces the selection and true adds to it. cRef, selected last, is
                    // the current control all others align to.
                    s.Surface.SelectControl(cLabel, false);
                    s.Surface.SelectControl(cLine, true);
                    s.Surface.SelectControl(cRef, true);
                });
                Assert.True(s.Get(() => s.Field<ToolStripButton>("tsbAlignLeft").Enabled));

                // Lines keep their length and direction; the reference is (100,100)-(300,150).
                s.Click("tsbAlignLeft");
                // Label x becomes 100. The line spans x 50 to 300, so shifting its left end to 100
                // moves both ends by 50.
                Assert.Equal(new Point(100, 20), label.Location);
                Assert.Equal(new[] { 350, 400, 100, 400 }, Ends(line));
                s.Click("tsbAlignRight");
                // The right edge is 300, so the 80-wide label goes to x 220, and the line's right
                // end 350 moves back to 300.
                Assert.Equal(new Point(220, 20), label.Location);
                Assert.Equal(new[] { 300, 400, 50, 400 }, Ends(line));
                s.Click("tsbAlignTop");
                Assert.Equal(new Point(220, 100), label.Location);
                // Top 100 and bottom 150: the 20-high label goes to y 100, then 130, while the
                // flat line simply takes y 100, then 150.
                Assert.Equal(new[] { 300, 100, 50, 100 }, Ends(line));
                s.Click("tsbAlignBottom");
                Assert.Equal(new Point(220, 130), label.Location);
                Assert.Equal(new[] { 300, 150, 50, 150 }, Ends(line));
                s.Click("tsbAlignWidth");
                Assert.Equal(new Size(200, 20), label.Size);
                // Width 200 keeps the line's left end at 50 and pulls its other end from 300 to
                // 250. A horizontal line is unchanged by the height command.
                Assert.Equal(new[] { 250, 150, 50, 150 }, Ends(line));
                s.Click("tsbAlignHeight");
                Assert.Equal(new Size(200, 50), label.Size);
                Assert.Equal(new[] { 250, 150, 50, 150 }, Ends(line));

                // The reference is untouched, and the label's control bounds follow its element.
                Assert.Equal(new Rectangle(100, 100, 200, 50), new Rectangle(reference.Location, reference.Size));
                Assert.Equal(new Rectangle(220, 130, 200, 50), s.Get(() => cLabel.Bounds));
            }
        }

        [Fact]
        public void DeleteSelection_AsksFirstAndRemovesEverySelectedControl()
        {
            using (DesignerSession s = new DesignerSession())
            {
                ReportCtrl c1 = s.Add(new ReportLabelElement());
                ReportCtrl c2 = s.Add(new ReportLabelElement());
                ReportCtrl c3 = s.Add(new ReportLabelElement());
                s.Do(() => s.Surface.SelectControl(c1, false));
                s.Do(() => s.Surface.SelectControl(c2, true));

                // Answering No deletes nothing.
                s.MsgBox.Answer = MsgBoxResult.No;
                s.Click("tsbDeleteSelectedControls");
                Assert.Equal(3, s.Elements.Count);

                s.MsgBox.Answer = MsgBoxResult.Yes;
                s.Click("tsbDeleteSelectedControls");
                // Yes removes the two selected elements and disposes their controls. The grid
                // falls back to the page and the used list keeps one entry.
                Assert.Same(c3.GetElement(), s.Elements.Single());
                Assert.True(c1.IsDisposed && c2.IsDisposed);
                Assert.Empty(s.Surface.GetSelectedControls());
                Assert.IsType<LocalizedReportDocument>(s.Get(() => s.Field<PropertyGrid>("prgProperty").SelectedObject));
                ListBox used = (ListBox)s.Field<UsedReportCtrlsCtrl>("ctrlUsedRptCtrls").Controls[0];
                Assert.Equal(1, s.Get(() => used.Items.Count));

                // With nothing selected, the command asks no further question.
                s.Click("tsbDeleteSelectedControls");
                Assert.Equal(2, s.MsgBox.Questions.Count);
            }
        }

        [Fact]
        public void PropertyGrid_EditsTheSelectedElementOrThePageThroughLocalizedWrappers()
        {
            using (DesignerSession s = new DesignerSession())
            {
                ReportLabelElement label = new ReportLabelElement { Location = new Point(50, 50) };
                ReportCtrl ctrl = s.Add(label);
                PropertyGrid grid = s.Field<PropertyGrid>("prgProperty");
                LocalizedReportLabelElement wrapper = Assert.IsType<LocalizedReportLabelElement>(s.Get(() => grid.SelectedObject));
                Assert.Same(label, wrapper.Element);
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(wrapper, new Attribute[] { BrowsableAttribute.Yes });
                // The wrapper hides its Element property from the grid, and the display names come
                // from localized messages.
                Assert.Null(properties["Element"]);
                Assert.Equal(I18nHelper.GetMessage("ReportDesigner.Property.Location"), properties["Location"].DisplayName);

                List<string> changes = new List<string>();
                // PropertyChanged is static. Each change arrives while IsPropertyChanging is still
                // true, and the flag is false again afterwards.
                LocalizedReportElement.PropertyChanged += (sender, e) =>
                    changes.Add(e.PropertyName + ((LocalizedReportElement)sender).IsPropertyChanging);
                s.Do(() =>
                {
                    properties["Location"].SetValue(wrapper, new Point(70, 80));
                    properties["BottomBorderVisible"].SetValue(wrapper, true);
                });
                Assert.Equal(new[] { "LocationTrue", "BottomBorderVisibleTrue" }, changes);
                Assert.False(wrapper.IsPropertyChanging);
                Assert.Equal(new Point(70, 80), label.Location);
                Assert.True(label.BottomBorderVisible);
                // The edit reaches both the element and its control on the surface.
                Assert.Equal(new Point(70, 80), s.Get(() => ctrl.Location));

                s.Do(() => s.Surface.ClearSelection());
                LocalizedReportDocument page = Assert.IsType<LocalizedReportDocument>(s.Get(() => grid.SelectedObject));
                // Setting PaperName through the page wrapper resizes the document, and the surface
                // follows its new size.
                s.Do(() => TypeDescriptor.GetProperties(page)["PaperName"].SetValue(page, PaperNames.A5));
                Assert.Equal(PaperNames.A5, s.Document.PaperName);
                Assert.Equal(s.Document.Size, s.Get(() => s.Surface.Size));
            }
        }

        /// <summary>
        /// 旧模板的元素没有逻辑控件名: 选中时按报告类型补上.
        /// </summary>
        [Theory]
        [InlineData(ReportType.Absolute, ReportCtrlHelper.AmplificationCurve, ReportCtrlHelper.AbsoluteResult)]
        [InlineData(ReportType.Snp, ReportCtrlHelper.SnpCurve, null)]
        public void SelectingALegacyElement_NamesItsControlByReportType(ReportType reportType, string curveCtrl, string tableCtrl)
        {
            // An empty known-controls text is passed along with the report type under test.
            using (DesignerSession s = new DesignerSession("", reportType))
            {
                ReportCurveElement curve = new ReportCurveElement();
                ReportTableElement table = new ReportTableElement();
                s.Add(curve);
                s.Add(table);
                // Absolute names the curve AmplificationCurve and the table AbsoluteResult. Snp
                // names the curve SnpCurve and leaves the table's name null.
                Assert.Equal(curveCtrl, curve.CtrlName);
                Assert.Equal(tableCtrl, table.CtrlName);
            }
        }

        [Fact]
        public void SettingsChooseTheTemplate_PreviewDrawsTheDocument()
        {
            // Settings are offered only in dev mode (a marker file in the working directory).
            string marker = Path.Combine(Environment.CurrentDirectory, "report_dev_mode.enabled");
            File.WriteAllText(marker, string.Empty);
            try
            {
                using (DesignerSession s = new DesignerSession())
                {
                    ReportLabelElement label = new ReportLabelElement { Text = "Preview", Location = new Point(40, 40), Size = new Size(300, 40) };
                    s.Add(label);
                    // Here the grid holds the element itself, not a localized wrapper.
                    Assert.Same(label, s.Get(() => s.Field<PropertyGrid>("prgProperty").SelectedObject));

                    // ClickModal clicks the button and runs the action on the dialog it opens. The
                    // template choice is saved and also becomes the current setting.
                    s.ClickModal<ReportSettingForm>("tsbSettings", f =>
                    {
                        ((ComboBox)f.Controls["cmbTemplate"]).SelectedItem = PaperNames.FourUp;
                        ((Button)f.Controls["btnOK"]).PerformClick();
                    });
                    Assert.Equal(PaperNames.FourUp, ReportSettingHelper.LoadSetting().Template);
                    Assert.Equal(PaperNames.FourUp, ReportSettingHelper.Template);

                    Bitmap page = null;
                    s.ClickModal<ReportPreviewForm>("tsbPreview", f =>
                    {
                        // The page image is copied into a new Bitmap before the preview form
                        // closes.
                        page = new Bitmap(((PictureBox)f.Controls[0].Controls["picPage"]).Image);
                        f.Close();
                    });
                    Assert.Equal(s.Document.Size, page.Size);
                    // The label's area must hold dark pixels, and an area with no element must
                    // hold none.
                    Assert.True(CountDark(page, new Rectangle(40, 40, 300, 40)) > 0);
                    Assert.Equal(0, CountDark(page, new Rectangle(400, 300, 300, 200)));

                    s.Click("tsbFileNew");
                    // New documents take their paper from the chosen template.
                    Assert.Equal(PaperNames.FourUp, s.Document.PaperName);
                }
            }
            finally
            {
                // The marker is removed so later tests do not run in dev mode.
                File.Delete(marker);
            }
        }

        /// <summary>
        /// Down, move and up are sent in one Do call, with points in the control's own coordinates.
        /// </summary>
        private static void Drag(DesignerSession s, Control ctrl, Point from, Point to)
        {
            s.Do(() =>
            {
                DesignerSession.Mouse(ctrl, "OnMouseDown", from.X, from.Y);
                DesignerSession.Mouse(ctrl, "OnMouseMove", to.X, to.Y);
                DesignerSession.Mouse(ctrl, "OnMouseUp", to.X, to.Y);
            });
        }

        private static int[] Ends(ReportLineElement line)
        {
            return new[] { line.X1, line.Y1, line.X2, line.Y2 };
        }

        /// <summary>
        /// Counts the pixels in the area with brightness below 0.5. The area must lie inside the
        /// bitmap, or GetPixel throws.
        /// </summary>
        private static int CountDark(Bitmap bitmap, Rectangle area)
        {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
            {
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }
}
