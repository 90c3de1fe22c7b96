/*
 * Hosts a report design surface in pnlBody where report elements are placed by dragging leaf nodes
 * from trvAvailableControls, edited through prgProperty, aligned relative to each other, and saved
 * to or loaded from .rpt files. The constructor builds the design control and fills the first tree
 * root with common control names. ReportDesignerForm_Load then wires the design control's events,
 * reads settings, fills the second tree root from the known-controls file, and creates a document
 * from the template or opens one named on the command line. The open document lives in
 * _rptDesignCtrl and its file path in _currentReportFileName. New, Open and closing the form all
 * pass through CanCloseCurrentDocument, which compares the document with that file before anything
 * is discarded.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Qualero.LineGene;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Reports.Serialization;
using System.Reflection;

namespace Qualero.LineGene.Reports.Designer
{
    public partial class ReportDesignerForm : Form
    {
        #region Members

        /// <summary>
        /// Design surface built in the constructor; every handler reads or replaces its Document,
        /// and the alignment commands use its CurrentControl as the reference element.
        /// </summary>
        private ReportDesignCtrl _rptDesignCtrl;
        /// <summary>
        /// Path the document was last loaded from or saved to; null or empty means a new,
        /// never-saved document. Write it through CurrentReportFileName so the title follows, while
        /// CanCloseCurrentDocument reads the field directly.
        /// </summary>
        private string _currentReportFileName;

        #endregion

        #region Constructor

        public ReportDesignerForm()
        {
            InitializeComponent();

            // The design control is created in code and placed at (2,2) inside pnlBody; AllowDrop
            // plus the three drag handlers let tree nodes be dropped onto it.
            _rptDesignCtrl = new ReportDesignCtrl();
            _rptDesignCtrl.Location = new Point(2, 2);
            _rptDesignCtrl.AllowDrop = true;
            _rptDesignCtrl.DragDrop += new DragEventHandler(RptDesignCtrl_DragDrop);
            _rptDesignCtrl.DragEnter += new DragEventHandler(RptDesignCtrl_DragEnter);
            _rptDesignCtrl.DragOver += new DragEventHandler(RptDesignCtrl_DragOver);
            _rptDesignCtrl.BackColor = Color.White;
            pnlBody.Controls.Add(_rptDesignCtrl);

            // Binds the used-controls list to this design surface; later handlers call its Update
            // methods after a drop or a change of current control.
            ctrlUsedRptCtrls.BindToReportDesignCtrl(_rptDesignCtrl);

            // Done in the constructor, so the type is registered before any settings are read in
            // ReportDesignerForm_Load or tsbSettings_Click.
            SerializationHelper.Binder.RegistryType(typeof(ReportSetting), "u01");
            // Assigning null leaves the window title as the plain "AppTitle" message.
            this.CurrentReportFileName = null;
            // Nodes[0] is the fixed-controls root from the form's resources. Each child's Name is
            // a control name, which RptDesignCtrl_DragDrop later passes to
            // ReportCtrlHelper.CreateCtrl, and its Text is the localized "Control.<name>" message.
            TreeNode tnFixedCtrls = this.trvAvailableControls.Nodes[0];
            tnFixedCtrls.Nodes.Clear();
            foreach (string ctrlName in ReportCtrlHelper.GetAllCommonCtrlNames())
            {
                tnFixedCtrls.Nodes.Add(ctrlName, I18nHelper.GetMessage("Control." + ctrlName));
            }

            this.MinimumSize = new Size(1000, 600);
        }

        #endregion

        #region Event Methods

        #region ReportDesignerForm
        
        /// <summary>
        /// The order matters: the message box helper is set first so later errors can be shown, a
        /// default document exists before the command-line file is tried, and a failed load leaves
        /// that default in place.
        /// </summary>
        private void ReportDesignerForm_Load(object sender, EventArgs e)
        {
            // 初始化 LineGene.MsgBoxHelper
            Qualero.LineGene.MsgBoxHelper.MsgBox = new DefaultMsgBox { MsgBoxCaption = this.Text };

            // Syncs the menu check with the surface's current grid state, because CheckOnClick
            // flips Checked before tsbViewShowGridLine_Click copies it back.
            tsbViewShowGridLine.Checked = _rptDesignCtrl.GridLineVisible;
            _rptDesignCtrl.CurrentControlChanged += new EventHandler(RptDesignCtrl_CurrentControlChanged);
            _rptDesignCtrl.SelectedControlsChanged += new EventHandler(RptDesignCtrl_SelectedControlsChanged);

            // Sizes the filler label once, and disables the alignment buttons since nothing is
            // selected yet.
            PerformToolStripLayout();
            ControlAlignToolStripButtons();

            InitializeKnownControls();

            // Any failure while reading settings is only logged; ReportSettingHelper.Template
            // keeps its existing value and startup continues.
            try
            {
                var setting = ReportSettingHelper.LoadSetting();
                if (setting != null)
                {
                    ReportSettingHelper.Template = setting.Template;
                }
            }
            catch (Exception err)
            {
                Program.Logger.Error(err);
            }

            // A blank document from the template is always created, so Document is set even when
            // no .rpt argument is given or loading it fails.
            _rptDesignCtrl.Document = ReportHelper.Default.CreateDocument(ReportSettingHelper.Template);

            //>>> 解析命令行参数，尝试直接打开模板。
            string init_load_fname = Environment.GetCommandLineArgs().FirstOrDefault(x => x.ToLower().EndsWith(".rpt"));
            // Only the first command-line argument ending in ".rpt" (compared in lower case) is
            // used. On failure the blank document stays and the title shows no file name.
            if (init_load_fname != null)
            {
                Program.Logger.Debug("Load Default Template ({0})", init_load_fname);
                try
                {
                    _rptDesignCtrl.Document = ReportDocument.Load(init_load_fname);
                    this.CurrentReportFileName = init_load_fname;
                    // Remembers the file's folder so the Open and Save dialogs start there.
                    ReportSettingHelper.ReportTemplateDir = Path.GetDirectoryName(init_load_fname);
                }
                catch (Exception err)
                {
                    MsgBoxHelper.MsgBox.ShowError(err.Message);
                }
            }
            //<<<

            if (IsDevMode == false)
            {
                // Without dev mode the settings button is hidden. This is decided once here, even
                // though IsDevMode itself is re-evaluated on every read.
                this.tsbSettings.Visible = false;
            }

            // The event is reached through the type name, so this single subscription hears
            // property changes from every LocalizedReportElement.
            LocalizedReportElement.PropertyChanged += new PropertyChangedEventHandler(LocalizedReportElement_PropertyChanged);
        }

        /// <summary>
        /// Closing is cancelled when the user declines to discard unsaved changes. base.OnClosing
        /// runs only when the close may proceed.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (CanCloseCurrentDocument() == false)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        #endregion

        #region (Properties and Methods)

        /// <summary>
        /// True when a file named report_dev_mode.enabled exists under the relative path, that is,
        /// in the process's current directory. The check runs again on each access.
        /// </summary>
        private bool IsDevMode { get { return File.Exists(@"report_dev_mode.enabled"); } }

        #endregion

        #region CurrentReportFileName

        /// <summary>
        /// The setter rebuilds the title from "AppTitle" and appends " - &lt;path&gt;" when a path
        /// is set, giving for example "&lt;AppTitle&gt; - D:\rpt\a.rpt".
        /// </summary>
        private string CurrentReportFileName
        {
            get { return _currentReportFileName; }
            set
            {
                _currentReportFileName = value;
                this.Text = I18nHelper.GetMessage("AppTitle");
                if (string.IsNullOrEmpty(_currentReportFileName) == false)
                {
                    this.Text = string.Format("{0} - {1}", this.Text, _currentReportFileName);
                }
            }
        }

        #endregion

        #region RptDesignCtrl
        
        /// <summary>
        /// With no current control, the grid shows the whole document: raw in dev mode, wrapped in
        /// LocalizedReportDocument otherwise. With one, it shows that control's element.
        /// </summary>
        private void RptDesignCtrl_CurrentControlChanged(object sender, EventArgs e)
        {
            if (_rptDesignCtrl.CurrentControl == null)
            {
                if (IsDevMode)
                {
                    this.prgProperty.SelectedObject = _rptDesignCtrl.Document;
                }
                else
                {
                    this.prgProperty.SelectedObject = new LocalizedReportDocument(_rptDesignCtrl.Document);
                }
            }
            else
            {
                var element = _rptDesignCtrl.CurrentControl.GetElement();

                // 判断并区分扩增曲线和 SNP 曲线
                if (element.CtrlName == null)
                {
                    // An element without a CtrlName gets one inferred from the report type. For
                    // Absolute reports a curve becomes AmplificationCurve and a table
                    // AbsoluteResult; for other types a curve becomes SnpCurve. Anything else
                    // stays null. The value is written onto the element, so the inference happens
                    // only once.
                    if (ReportSettingHelper.ReportType == ReportType.Absolute)
                    {
                        if (element.Type == ReportHelper.CurveTypeName)
                        {
                            element.CtrlName = ReportCtrlHelper.AmplificationCurve;
                        }
                        else if (element.Type == ReportHelper.TableTypeName)
                        {
                            element.CtrlName = ReportCtrlHelper.AbsoluteResult;
                        }
                    }
                    else
                    {
                        if (element.Type == ReportHelper.CurveTypeName)
                        {
                            element.CtrlName = ReportCtrlHelper.SnpCurve;
                        }
                    }
                }

                if (IsDevMode)
                {
                    this.prgProperty.SelectedObject = element;
                }
                else
                {
                    // Outside dev mode, the existing wrapper is kept only when it wraps this same
                    // element and reports IsPropertyChanging. Otherwise the element is re-wrapped,
                    // including when the current grid object is not a LocalizedReportElement.
                    var current = prgProperty.SelectedObject as LocalizedReportElement;
                    if (current == null || current.Element != element || current.IsPropertyChanging == false)
                    {
                        this.prgProperty.SelectedObject = SelectedObjectWrapper.Wrap(element);
                    }
                }

            }

            // Runs for every change of current control, including a change to none.
            this.ctrlUsedRptCtrls.UpdateBecauseCurrentReportCtrlChanged();
        }

        private void RptDesignCtrl_SelectedControlsChanged(object sender, EventArgs e)
        {
            // Alignment needs a reference and at least one other selected control, so the buttons
            // are re-checked on every selection change.
            ControlAlignToolStripButtons();
        }

        private void RptDesignCtrl_DragDrop(object sender, DragEventArgs e)
        {
            // The dropped node comes from trvAvailableControls, and the drop point is the mouse
            // position converted to the design surface's client coordinates.
            TreeNode node = (TreeNode)e.Data.GetData(typeof(TreeNode));
            Point ptLocation = _rptDesignCtrl.PointToClient(Control.MousePosition);
            string logicalCtrlName = node.Name;
            bool isKnownCtrl = false;
            // A direct child of a root names the control itself. A grandchild is a known value
            // under a type node, so the parent's Name is the control and the node's Text fills the
            // element. For example, a node "Sample" under StaticText becomes a label whose Text is
            // "Sample".
            if (node.Parent.Parent != null)
            {
                isKnownCtrl = true;
                logicalCtrlName = node.Parent.Name;
            }
            var ctrl = ReportCtrlHelper.CreateCtrl(logicalCtrlName, ptLocation);
            if (isKnownCtrl)
            {
                // node 可能来源于 KnownControl
                if (logicalCtrlName == ReportCtrlHelper.StaticText)
                {
                    ((ReportLabelElement)ctrl.GetElement()).Text = node.Text;
                }
                else if (logicalCtrlName == ReportCtrlHelper.DynamicText)
                {
                    ((ReportDataFieldElement)ctrl.GetElement()).DataField = node.Text;
                }
            }
            // After the control is added, the used-controls list is refreshed to include it.
            _rptDesignCtrl.AddReportCtrl(ctrl);

            this.ctrlUsedRptCtrls.UpdateBecauseDocumentChanged();
        }

        private void RptDesignCtrl_DragOver(object sender, DragEventArgs e)
        {
        }

        private void RptDesignCtrl_DragEnter(object sender, DragEventArgs e)
        {
            // Only a node dragged from the available-controls tree can be dropped.
            e.Effect = e.Data.GetDataPresent(typeof(TreeNode)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        #endregion

        #region trvAvailableControls

        private void trvAvailableControls_ItemDrag(object sender, ItemDragEventArgs e)
        {
            // Only leaf nodes below a root start a drag, so roots and type nodes that have
            // children cannot be dropped.
            TreeNode tnSel = (TreeNode)e.Item;
            if (tnSel.Nodes.Count == 0 && tnSel.Parent != null)
            {
                trvAvailableControls.DoDragDrop(e.Item, DragDropEffects.Move);
            }
        }

        #endregion

        #region tsbFileNew
        /// <summary>
        /// Confirms discarding first, then replaces the document with a fresh one from the current
        /// template and clears the file name.
        /// </summary>
        private void tsbFileNew_Click(object sender, EventArgs e)
        {
            if (CanCloseCurrentDocument() == false)
            {
                return;
            }

            _rptDesignCtrl.Document = ReportHelper.Default.CreateDocument(ReportSettingHelper.Template);
            CurrentReportFileName = null;
        }
        #endregion

        #region tsbFileOpen
        private void tsbFileOpen_Click(object sender, EventArgs e)
        {
            if (CanCloseCurrentDocument() == false)
            {
                return;
            }

            // The dialog starts in ReportTemplateDir; an empty result means the user cancelled.
            var filename = FileDlgHelper.Open(I18nHelper.GetMessage("ReportFileFilter"), x => x.InitialDirectory = ReportSettingHelper.ReportTemplateDir).GetFilename();
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            try
            {
                // The file name is updated only after a successful load; on failure both the
                // previous document and its name stay.
                _rptDesignCtrl.Document = ReportDocument.Load(filename);
                CurrentReportFileName = filename;
            }
            catch (Exception err)
            {
                MsgBoxHelper.MsgBox.ShowError(err.Message);
            }
        }
        #endregion

        #region tsbFileSave
        /// <summary>
        /// Always shows the dialog, acting as Save As. It is prefilled with the current file's
        /// folder and name when one exists, and with ReportTemplateDir otherwise.
        /// </summary>
        private void tsbFileSave_Click(object sender, EventArgs e)
        {
            var filename = FileDlgHelper.Save(I18nHelper.GetMessage("ReportFileFilter"), x =>
            {
                if (string.IsNullOrEmpty(CurrentReportFileName))
                {
                    x.InitialDirectory = ReportSettingHelper.ReportTemplateDir;
                }
                else
                {
                    x.InitialDirectory = Path.GetDirectoryName(CurrentReportFileName);
                    x.DefaultFileName = Path.GetFileName(CurrentReportFileName);
                }
            }).GetFilename();
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            try
            {
                _rptDesignCtrl.Document.Save(filename);
                // Updated only after a successful save, so CanCloseCurrentDocument then compares
                // against the file just written.
                CurrentReportFileName = filename;
            }
            catch (Exception err)
            {
                MsgBoxHelper.MsgBox.ShowError(err.Message);
            }
        }
        #endregion

        #region tsbViewShowGridLine

        private void tsbViewShowGridLine_Click(object sender, EventArgs e)
        {
            // Checked has already been flipped by CheckOnClick when Click fires, so it holds the
            // new state.
            _rptDesignCtrl.GridLineVisible = tsbViewShowGridLine.Checked;
        }

        #endregion

        #region tsbViewLock

        private void tsbViewLock_Click(object sender, EventArgs e)
        {
            // Same pattern as the grid toggle: the already-flipped check state is copied to
            // Locked.
            _rptDesignCtrl.Locked = tsbViewLock.Checked;
        }
        #endregion

        #region tsbDeleteSelectedControls

        private void tsbDeleteSelectedControls_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selection. After a yes, each selected control is deleted
            // by its element's Name.
            var lst = _rptDesignCtrl.GetSelectedControls();
            if (lst.Count() == 0)
            {
                return;
            }
            if (MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("ConfirmDeleteSelectedControls")) == MsgBoxResult.Yes)
            {
                foreach (var ctrl in lst)
                {
                    _rptDesignCtrl.DeleteByName(ctrl.GetElement().Name);
                }
            }
        }
        #endregion

        #region alignment

        private void ControlAlignToolStripButtons()
        {
            // Enabled only when a current control exists and more than one control is selected,
            // because ExecuteAlignCommand skips the current control and needs at least one other.
            bool isAnySelected = _rptDesignCtrl.CurrentControl != null && _rptDesignCtrl.GetSelectedControls().Count() > 1;
            this.tsbAlignBottom.Enabled = isAnySelected;
            this.tsbAlignHeight.Enabled = isAnySelected;
            this.tsbAlignLeft.Enabled = isAnySelected;
            this.tsbAlignRight.Enabled = isAnySelected;
            this.tsbAlignTop.Enabled = isAnySelected;
            this.tsbAlignWidth.Enabled = isAnySelected;
        }

        private void tsbAlignLeft_Click(object sender, EventArgs e)
        {
            // Both branches copy the reference's Location.X and keep the target's own Y.
            ExecuteAlignCommand((refElem, elem) =>
            {
                if (elem is ReportLineElement)
                {
                    var lineElem = elem as ReportLineElement;
                    lineElem.Location = new Point(refElem.Location.X, lineElem.Location.Y);
                }
                else
                {
                    elem.Location = new Point(refElem.Location.X, elem.Location.Y);
                }
            });
        }

        private void tsbAlignRight_Click(object sender, EventArgs e)
        {
            ExecuteAlignCommand((refElem, elem) =>
            {
                // The reference right edge is the larger X of a line, or X plus Width for a
                // content element; any other reference type throws NotImplementedException.
                int rightRef = 0;
                if (refElem is ReportLineElement)
                {
                    var lineElem = (ReportLineElement)refElem;
                    rightRef = Math.Max(lineElem.X1, lineElem.X2);
                }
                else if (refElem is ReportContentElement)
                {
                    rightRef = refElem.Location.X + ((ReportContentElement)refElem).Size.Width;
                }
                else
                {
                    throw new NotImplementedException(refElem.GetType().FullName);
                }

                // A line keeps its length and direction. For example, X1=10, X2=50 and
                // rightRef=200 give X1=160, X2=200. A content element gets X = rightRef - Width,
                // so a width of 80 gives X=120. Other element types are left unchanged.
                if (elem is ReportLineElement)
                {
                    var lineElem = (ReportLineElement)elem;
                    if (lineElem.X1 > lineElem.X2)
                    {
                        lineElem.X2 = rightRef - (lineElem.X1 - lineElem.X2);
                        lineElem.X1 = rightRef;
                    }
                    else
                    {
                        lineElem.X1 = rightRef - (lineElem.X2 - lineElem.X1);
                        lineElem.X2 = rightRef;
                    }
                }
                else if (elem is ReportContentElement)
                {
                    var content = (ReportContentElement)elem;

                    content.Location = new Point(rightRef - content.Size.Width, content.Location.Y);
                }
            });
        }

        private void tsbAlignTop_Click(object sender, EventArgs e)
        {
            // Copies the reference's Location.Y and keeps the target's X.
            ExecuteAlignCommand((refElem, elem) =>
            {
                if (elem is ReportLineElement)
                {
                    var lineElem = elem as ReportLineElement;
                    lineElem.Location = new Point(lineElem.Location.X, refElem.Location.Y);
                }
                else
                {
                    elem.Location = new Point(elem.Location.X, refElem.Location.Y);
                }
            });
        }

        private void tsbAlignBottom_Click(object sender, EventArgs e)
        {
            ExecuteAlignCommand((refElem, elem) =>
            {
                // Mirrors right alignment on the Y axis. The reference bottom is the larger Y of a
                // line, or Y plus Height for a content element.
                int bottom = 0;
                if (refElem is ReportLineElement)
                {
                    var lineElem = (ReportLineElement)refElem;
                    bottom = Math.Max(lineElem.Y1, lineElem.Y2);
                }
                else if (refElem is ReportContentElement)
                {
                    bottom = refElem.Location.Y + ((ReportContentElement)refElem).Size.Height;
                }
                else
                {
                    throw new NotImplementedException(refElem.GetType().FullName);
                }

                // For example, a line with Y1=30, Y2=5 and bottom=100 gets Y2=75, Y1=100, keeping
                // its 25-pixel span and direction.
                if (elem is ReportLineElement)
                {
                    var lineElem = (ReportLineElement)elem;
                    if (lineElem.Y1 > lineElem.Y2)
                    {
                        lineElem.Y2 = bottom - (lineElem.Y1 - lineElem.Y2);
                        lineElem.Y1 = bottom;
                    }
                    else
                    {
                        lineElem.Y1 = bottom - (lineElem.Y2 - lineElem.Y1);
                        lineElem.Y2 = bottom;
                    }
                }
                else if (elem is ReportContentElement)
                {
                    var content = (ReportContentElement)elem;

                    content.Location = new Point(content.Location.X, bottom - content.Size.Height);
                }
            });
        }

        private void tsbAlignWidth_Click(object sender, EventArgs e)
        {
            ExecuteAlignCommand((refElem, elem) =>
            {
                // The reference width is a line's horizontal span or a content element's Width. A
                // reference that is neither fails the cast.
                int wRef = 0;
                if (refElem is ReportLineElement)
                {
                    var lineElem = (ReportLineElement)refElem;
                    wRef = Math.Abs(lineElem.X2 - lineElem.X1);
                }
                else
                {
                    wRef = ((ReportContentElement)refElem).Size.Width;
                }

                var contentElem = elem as ReportContentElement;
                if (contentElem != null)
                {
                    // Content is resized only when the reference width exceeds 10, so a vertical
                    // line reference (span 0) leaves it alone.
                    if (wRef > 10)
                    {
                        contentElem.Size = new Size(wRef, contentElem.Size.Height);
                    }
                }
                else
                {
                    var lineElem = elem as ReportLineElement;
                    // Only horizontal lines (Y1 == Y2) change. The endpoint with the smaller X
                    // stays put and the other is moved, so X1=40, X2=10 with wRef=100 gives
                    // X1=110.
                    if (lineElem != null && lineElem.Y1 == lineElem.Y2)
                    {
                        if (lineElem.X2 >= lineElem.X1)
                        {
                            lineElem.X2 = lineElem.X1 + wRef;
                        }
                        else
                        {
                            lineElem.X1 = lineElem.X2 + wRef;
                        }
                    }
                }
            });
        }

        private void tsbAlignHeight_Click(object sender, EventArgs e)
        {
            ExecuteAlignCommand((refElem, elem) =>
            {
                // Mirrors the width command for heights: content is resized only when hRef exceeds
                // 10, and only vertical lines (X1 == X2) are lengthened from their upper endpoint.
                int hRef = 0;
                if (refElem is ReportLineElement)
                {
                    var lineElem = (ReportLineElement)refElem;
                    hRef = Math.Abs(lineElem.Y2 - lineElem.Y1);
                }
                else
                {
                    hRef = ((ReportContentElement)refElem).Size.Height;
                }

                var contentElem = elem as ReportContentElement;
                if (contentElem != null)
                {
                    if (hRef > 10)
                    {
                        contentElem.Size = new Size(contentElem.Size.Width, hRef);
                    }
                }
                else
                {
                    var lineElem = elem as ReportLineElement;
                    if (lineElem != null && lineElem.X1 == lineElem.X2)
                    {
                        if (lineElem.Y2 >= lineElem.Y1)
                        {
                            lineElem.Y2 = lineElem.Y1 + hRef;
                        }
                        else
                        {
                            lineElem.Y1 = lineElem.Y2 + hRef;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Applies command with the current control's element as the reference to every other
        /// selected control. Without a current control it does nothing.
        /// </summary>
        private void ExecuteAlignCommand(Action<ReportElement, ReportElement> command)
        {
            if (_rptDesignCtrl.CurrentControl == null)
            {
                return;
            }
            foreach (var ctrl in _rptDesignCtrl.GetSelectedControls())
            {
                if (ctrl == _rptDesignCtrl.CurrentControl)
                {
                    continue;
                }

                command(_rptDesignCtrl.CurrentControl.GetElement(), ctrl.GetElement());
            }
        }

        #endregion

        #region tsbPreview
        private void tsbPreview_Click(object sender, EventArgs e)
        {
            // The preview is shown modally on the live document, so edits made in the designer up
            // to now are included.
            ReportPreviewForm frm = new ReportPreviewForm();
            frm.Preview(_rptDesignCtrl.Document);
            frm.ShowDialog();
        }
        #endregion

        #region tsbSettings

        private void tsbSettings_Click(object sender, EventArgs e)
        {
            // Settings are reloaded from storage each time. Only OK saves them and updates the
            // template, and the open document is not rebuilt, so only documents created later by
            // New use the new template.
            ReportSettingForm frm = new ReportSettingForm();
            frm.Setting = ReportSettingHelper.LoadSetting();
            if (frm.ShowDialog() == DialogResult.OK)
            {
                ReportSettingHelper.SaveSetting(frm.Setting);
                ReportSettingHelper.Template = frm.Setting.Template;
            }
        }

        #endregion

        #region tslAutoFill

        private void toolStripMain_SizeChanged(object sender, EventArgs e)
        {
            // Keeps the filler label sized to the toolbar's new width.
            PerformToolStripLayout();
        }

        private void PerformToolStripLayout()
        {
            // The filler takes the room the other items leave, minus 10, and is never negative.
            // For example, a client width of 1200 with items totalling 900 gives 290, which pushes
            // tsbSettings, the item after it, toward the right edge.
            var itemsWidth = 0;
            foreach (ToolStripItem item in this.toolStripMain.Items)
            {
                if (item != tslAutoFill)
                {
                    itemsWidth += item.Width;
                }
            }
            tslAutoFill.Width = Math.Max(0, this.toolStripMain.ClientSize.Width - itemsWidth - 10);
            this.toolStripMain.PerformLayout();
        }

        #endregion

        #endregion

        #region Known Controls

        private void InitializeKnownControls()
        {
            // Nodes[1] is the known-controls root, rebuilt from the file at
            // ReportSettingHelper.KnownControlFilePath. If the file is missing, the root stays
            // empty.
            TreeNode tnKnown = this.trvAvailableControls.Nodes[1];
            tnKnown.Nodes.Clear();
            string knownCtrlsFile = ReportSettingHelper.KnownControlFilePath;

            Program.Logger.Debug("InitializeKnownControls({0}) called.", knownCtrlsFile);
            if (File.Exists(knownCtrlsFile))
            {
                // Returns whether knownKey matched typeName (ignoring case), so the caller tries
                // the data-field type only when the label type did not match. Matches go under a
                // type node keyed StaticText or DynamicText, created on first use, and duplicate
                // values under one type node are skipped.
                Func<string, string, string, bool> AddKnownControl = (knownKey, knownValue, typeName) =>
                {
                    if (knownKey.ToLower() == typeName.ToLower())
                    {
                        string key = typeName;
                        if (typeName == ReportHelper.LabelTypeName)
                        {
                            key = ReportCtrlHelper.StaticText;
                        }
                        else if (typeName == ReportHelper.DataFieldTypeName)
                        {
                            key = ReportCtrlHelper.DynamicText;
                        }
                        var tn = tnKnown.Nodes.Find(key, false).FirstOrDefault();
                        if (tn == null)
                        {
                            tn = tnKnown.Nodes.Add(key, I18nHelper.GetMessage("KnownControl." + key));
                        }
                        if (tn.Nodes.Find(knownValue, false).Count() == 0)
                        {
                            tn.Nodes.Add(knownValue, knownValue);
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                };

                string[] lines = File.ReadAllLines(knownCtrlsFile);
                foreach (string line in lines)
                {
                    // Each line is "key,value", split at the first comma and trimmed. Lines with
                    // no comma, a leading comma, or an empty part are ignored, as are keys
                    // matching neither type name.
                    int pos = line.IndexOf(',');
                    if (pos > 0)
                    {
                        string key = line.Substring(0, pos).Trim();
                        string value = line.Substring(pos + 1).Trim();
                        if (key.Length > 0 && value.Length > 0)
                        {
                            if (AddKnownControl(key, value, ReportHelper.LabelTypeName) == false)
                            {
                                AddKnownControl(key, value, ReportHelper.DataFieldTypeName);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Load, Save, Close ...

        /// <summary>
        /// An unsaved document counts as modified when any section holds any element. A saved one
        /// is reloaded from disk and compared with AreEqual, and if the file cannot be read it
        /// counts as modified. Returns true without asking when unmodified, otherwise only when the
        /// user confirms the discard.
        /// </summary>
        private bool CanCloseCurrentDocument()
        {
            bool isDocModified = false;
            if (string.IsNullOrEmpty(_currentReportFileName))
            {
                isDocModified = _rptDesignCtrl.Document.Sections.Sum(x => x.Elements.Count()) > 0;
            }
            else
            {
                try
                {
                    var docOriginal = ReportDocument.Load(_currentReportFileName);
                    isDocModified = _rptDesignCtrl.Document.AreEqual(docOriginal) == false;
                }
                catch (Exception)
                {
                    isDocModified = true;
                }
            }
            if (isDocModified == false || MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("ConfirmDiscardSaveTemplate")) == MsgBoxResult.Yes)
            {
                return true;
            }
            return false;
        }

        #endregion

        private void LocalizedReportElement_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Border, caption, axis-title and column-visibility property changes repaint the
            // current control so the design surface shows them at once. Other property names are
            // ignored.
            if (e.PropertyName.EndsWith("BorderVisible"))
            {
                _rptDesignCtrl.CurrentControl.Invalidate();
            }
            else if (e.PropertyName == "CaptionText" || e.PropertyName == "CaptionFont")
            {
                _rptDesignCtrl.CurrentControl.Invalidate();
            }
            else if (e.PropertyName.EndsWith("AxisTitle"))
            {
                _rptDesignCtrl.CurrentControl.Invalidate();
            }
            else if (e.PropertyName == "ColumnReferenceVisible"
                || e.PropertyName == "ColumnConclusionVisible"
                || e.PropertyName == "ColumnUnitVisible")
            {
                _rptDesignCtrl.CurrentControl.Invalidate();
            }
        }
    }
}
