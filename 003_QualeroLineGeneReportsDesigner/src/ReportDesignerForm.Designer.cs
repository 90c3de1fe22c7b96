namespace Qualero.LineGene.Reports.Designer
{
    partial class ReportDesignerForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReportDesignerForm));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.trvAvailableControls = new System.Windows.Forms.TreeView();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.ctrlUsedRptCtrls = new Qualero.LineGene.Reports.Designer.UsedReportCtrlsCtrl();
            this.listView1 = new System.Windows.Forms.ListView();
            this.prgProperty = new System.Windows.Forms.PropertyGrid();
            this.pnlHead = new System.Windows.Forms.Panel();
            this.pnlContainer = new System.Windows.Forms.Panel();
            this.pnlBody = new System.Windows.Forms.Panel();
            this.pnlSlide = new System.Windows.Forms.Panel();
            this.toolStripMain = new System.Windows.Forms.ToolStrip();
            this.tsbFileNew = new System.Windows.Forms.ToolStripButton();
            this.tsbFileOpen = new System.Windows.Forms.ToolStripButton();
            this.tsbFileSave = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbPreview = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbView = new System.Windows.Forms.ToolStripSplitButton();
            this.tsbViewShowGridLine = new System.Windows.Forms.ToolStripMenuItem();
            this.tsbViewLock = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbDeleteSelectedControls = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbAlignLeft = new System.Windows.Forms.ToolStripButton();
            this.tsbAlignRight = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbAlignTop = new System.Windows.Forms.ToolStripButton();
            this.tsbAlignBottom = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbAlignWidth = new System.Windows.Forms.ToolStripButton();
            this.tsbAlignHeight = new System.Windows.Forms.ToolStripButton();
            this.tslAutoFill = new System.Windows.Forms.ToolStripLabel();
            this.tsbSettings = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.pnlContainer.SuspendLayout();
            this.pnlSlide.SuspendLayout();
            this.toolStripMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            resources.ApplyResources(this.splitContainer1.Panel1, "splitContainer1.Panel1");
            this.splitContainer1.Panel1.Controls.Add(this.tabControl1);
            // 
            // splitContainer1.Panel2
            // 
            resources.ApplyResources(this.splitContainer1.Panel2, "splitContainer1.Panel2");
            this.splitContainer1.Panel2.Controls.Add(this.prgProperty);
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabPage1
            // 
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Controls.Add(this.trvAvailableControls);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // trvAvailableControls
            // 
            resources.ApplyResources(this.trvAvailableControls, "trvAvailableControls");
            this.trvAvailableControls.Name = "trvAvailableControls";
            this.trvAvailableControls.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            ((System.Windows.Forms.TreeNode)(resources.GetObject("trvAvailableControls.Nodes"))),
            ((System.Windows.Forms.TreeNode)(resources.GetObject("trvAvailableControls.Nodes1")))});
            this.trvAvailableControls.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.trvAvailableControls_ItemDrag);
            // 
            // tabPage2
            // 
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Controls.Add(this.ctrlUsedRptCtrls);
            this.tabPage2.Controls.Add(this.listView1);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // ctrlUsedRptCtrls
            // 
            resources.ApplyResources(this.ctrlUsedRptCtrls, "ctrlUsedRptCtrls");
            this.ctrlUsedRptCtrls.Name = "ctrlUsedRptCtrls";
            // 
            // listView1
            // 
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.HideSelection = false;
            this.listView1.Name = "listView1";
            this.listView1.UseCompatibleStateImageBehavior = false;
            // 
            // prgProperty
            // 
            resources.ApplyResources(this.prgProperty, "prgProperty");
            this.prgProperty.Name = "prgProperty";
            this.prgProperty.TabStop = false;
            // 
            // pnlHead
            // 
            resources.ApplyResources(this.pnlHead, "pnlHead");
            this.pnlHead.Name = "pnlHead";
            // 
            // pnlContainer
            // 
            resources.ApplyResources(this.pnlContainer, "pnlContainer");
            this.pnlContainer.BackColor = System.Drawing.Color.DodgerBlue;
            this.pnlContainer.Controls.Add(this.pnlBody);
            this.pnlContainer.Name = "pnlContainer";
            // 
            // pnlBody
            // 
            resources.ApplyResources(this.pnlBody, "pnlBody");
            this.pnlBody.BackColor = System.Drawing.SystemColors.Control;
            this.pnlBody.Name = "pnlBody";
            // 
            // pnlSlide
            // 
            resources.ApplyResources(this.pnlSlide, "pnlSlide");
            this.pnlSlide.Controls.Add(this.splitContainer1);
            this.pnlSlide.Name = "pnlSlide";
            // 
            // toolStripMain
            // 
            resources.ApplyResources(this.toolStripMain, "toolStripMain");
            this.toolStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbFileNew,
            this.tsbFileOpen,
            this.tsbFileSave,
            this.toolStripSeparator2,
            this.tsbPreview,
            this.toolStripSeparator1,
            this.tsbView,
            this.toolStripSeparator4,
            this.tsbDeleteSelectedControls,
            this.toolStripSeparator3,
            this.tsbAlignLeft,
            this.tsbAlignRight,
            this.toolStripSeparator6,
            this.tsbAlignTop,
            this.tsbAlignBottom,
            this.toolStripSeparator5,
            this.tsbAlignWidth,
            this.tsbAlignHeight,
            this.tslAutoFill,
            this.tsbSettings});
            this.toolStripMain.Name = "toolStripMain";
            this.toolStripMain.SizeChanged += new System.EventHandler(this.toolStripMain_SizeChanged);
            // 
            // tsbFileNew
            // 
            resources.ApplyResources(this.tsbFileNew, "tsbFileNew");
            this.tsbFileNew.Name = "tsbFileNew";
            this.tsbFileNew.Click += new System.EventHandler(this.tsbFileNew_Click);
            // 
            // tsbFileOpen
            // 
            resources.ApplyResources(this.tsbFileOpen, "tsbFileOpen");
            this.tsbFileOpen.Name = "tsbFileOpen";
            this.tsbFileOpen.Click += new System.EventHandler(this.tsbFileOpen_Click);
            // 
            // tsbFileSave
            // 
            resources.ApplyResources(this.tsbFileSave, "tsbFileSave");
            this.tsbFileSave.Name = "tsbFileSave";
            this.tsbFileSave.Click += new System.EventHandler(this.tsbFileSave_Click);
            // 
            // toolStripSeparator2
            // 
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            // 
            // tsbPreview
            // 
            resources.ApplyResources(this.tsbPreview, "tsbPreview");
            this.tsbPreview.Name = "tsbPreview";
            this.tsbPreview.Click += new System.EventHandler(this.tsbPreview_Click);
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // tsbView
            // 
            resources.ApplyResources(this.tsbView, "tsbView");
            this.tsbView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbViewShowGridLine,
            this.tsbViewLock});
            this.tsbView.Name = "tsbView";
            // 
            // tsbViewShowGridLine
            // 
            resources.ApplyResources(this.tsbViewShowGridLine, "tsbViewShowGridLine");
            this.tsbViewShowGridLine.CheckOnClick = true;
            this.tsbViewShowGridLine.Name = "tsbViewShowGridLine";
            this.tsbViewShowGridLine.Click += new System.EventHandler(this.tsbViewShowGridLine_Click);
            // 
            // tsbViewLock
            // 
            resources.ApplyResources(this.tsbViewLock, "tsbViewLock");
            this.tsbViewLock.CheckOnClick = true;
            this.tsbViewLock.Name = "tsbViewLock";
            this.tsbViewLock.Click += new System.EventHandler(this.tsbViewLock_Click);
            // 
            // toolStripSeparator4
            // 
            resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            // 
            // tsbDeleteSelectedControls
            // 
            resources.ApplyResources(this.tsbDeleteSelectedControls, "tsbDeleteSelectedControls");
            this.tsbDeleteSelectedControls.Name = "tsbDeleteSelectedControls";
            this.tsbDeleteSelectedControls.Click += new System.EventHandler(this.tsbDeleteSelectedControls_Click);
            // 
            // toolStripSeparator3
            // 
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            // 
            // tsbAlignLeft
            // 
            resources.ApplyResources(this.tsbAlignLeft, "tsbAlignLeft");
            this.tsbAlignLeft.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAlignLeft.Name = "tsbAlignLeft";
            this.tsbAlignLeft.Click += new System.EventHandler(this.tsbAlignLeft_Click);
            // 
            // tsbAlignRight
            // 
            resources.ApplyResources(this.tsbAlignRight, "tsbAlignRight");
            this.tsbAlignRight.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAlignRight.Name = "tsbAlignRight";
            this.tsbAlignRight.Click += new System.EventHandler(this.tsbAlignRight_Click);
            // 
            // toolStripSeparator6
            // 
            resources.ApplyResources(this.toolStripSeparator6, "toolStripSeparator6");
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            // 
            // tsbAlignTop
            // 
            resources.ApplyResources(this.tsbAlignTop, "tsbAlignTop");
            this.tsbAlignTop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAlignTop.Name = "tsbAlignTop";
            this.tsbAlignTop.Click += new System.EventHandler(this.tsbAlignTop_Click);
            // 
            // tsbAlignBottom
            // 
            resources.ApplyResources(this.tsbAlignBottom, "tsbAlignBottom");
            this.tsbAlignBottom.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAlignBottom.Name = "tsbAlignBottom";
            this.tsbAlignBottom.Click += new System.EventHandler(this.tsbAlignBottom_Click);
            // 
            // toolStripSeparator5
            // 
            resources.ApplyResources(this.toolStripSeparator5, "toolStripSeparator5");
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            // 
            // tsbAlignWidth
            // 
            resources.ApplyResources(this.tsbAlignWidth, "tsbAlignWidth");
            this.tsbAlignWidth.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAlignWidth.Name = "tsbAlignWidth";
            this.tsbAlignWidth.Click += new System.EventHandler(this.tsbAlignWidth_Click);
            // 
            // tsbAlignHeight
            // 
            resources.ApplyResources(this.tsbAlignHeight, "tsbAlignHeight");
            this.tsbAlignHeight.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAlignHeight.Name = "tsbAlignHeight";
            this.tsbAlignHeight.Click += new System.EventHandler(this.tsbAlignHeight_Click);
            // 
            // tslAutoFill
            // 
            resources.ApplyResources(this.tslAutoFill, "tslAutoFill");
            this.tslAutoFill.BackColor = System.Drawing.SystemColors.Control;
            this.tslAutoFill.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.None;
            this.tslAutoFill.Name = "tslAutoFill";
            // 
            // tsbSettings
            // 
            resources.ApplyResources(this.tsbSettings, "tsbSettings");
            this.tsbSettings.Name = "tsbSettings";
            this.tsbSettings.Click += new System.EventHandler(this.tsbSettings_Click);
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // ReportDesignerForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pnlContainer);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pnlSlide);
            this.Controls.Add(this.pnlHead);
            this.Controls.Add(this.toolStripMain);
            this.Name = "ReportDesignerForm";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.ReportDesignerForm_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.pnlContainer.ResumeLayout(false);
            this.pnlSlide.ResumeLayout(false);
            this.toolStripMain.ResumeLayout(false);
            this.toolStripMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel pnlHead;
        private System.Windows.Forms.Panel pnlContainer;
        private System.Windows.Forms.Panel pnlSlide;
        private System.Windows.Forms.Panel pnlBody;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TreeView trvAvailableControls;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.PropertyGrid prgProperty;
        private System.Windows.Forms.ToolStrip toolStripMain;
        private System.Windows.Forms.Panel panel1;

        private System.Windows.Forms.ToolStripButton tsbFileNew;
        private System.Windows.Forms.ToolStripButton tsbFileOpen;
        private System.Windows.Forms.ToolStripButton tsbFileSave;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton tsbSettings;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton tsbPreview;
        private System.Windows.Forms.ToolStripSplitButton tsbView;
        private System.Windows.Forms.ToolStripMenuItem tsbViewShowGridLine;
        private UsedReportCtrlsCtrl ctrlUsedRptCtrls;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripButton tsbAlignLeft;
        private System.Windows.Forms.ToolStripButton tsbAlignRight;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripButton tsbAlignTop;
        private System.Windows.Forms.ToolStripButton tsbAlignBottom;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripButton tsbAlignWidth;
        private System.Windows.Forms.ToolStripButton tsbAlignHeight;
        private System.Windows.Forms.ToolStripLabel tslAutoFill;
        private System.Windows.Forms.ToolStripMenuItem tsbViewLock;
        private System.Windows.Forms.ToolStripButton tsbDeleteSelectedControls;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
    }
}
