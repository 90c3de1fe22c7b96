// Stand-in for CoolPrintPreviewDialog, an outside WinForms print-preview dialog that no package
// registry serves: a form over WinForms' own PrintPreviewControl with the members the program
// uses (Document, PageSetupVisible, PrintingException).
namespace Qualero.LineGene.Commons
{
    using System;
    using System.Drawing.Printing;
    using System.Windows.Forms;

    /// <summary>
    /// 打印预览对话框: 一次显示 Document 的一页, 可以翻页, 打印和 (PageSetupVisible 时) 页面设置.
    /// 生成预览或打印时出的错记入 PrintingException 并关闭对话框, 由调用方在对话框关闭后处理.
    /// </summary>
    public class CoolPrintPreviewDialog : Form
    {
        private readonly PrintPreviewControl _preview;
        private readonly ToolStripButton _pageSetupButton;
        private readonly ToolStripLabel _pageLabel;
        private PrintController _printController;
        private int _pageCount;

        public CoolPrintPreviewDialog()
        {
            Text = "Print Preview";
            ShowInTaskbar = false;
            MinimizeBox = false;

            _preview = new PrintPreviewControl();
            _preview.Dock = DockStyle.Fill;
            _preview.AutoZoom = true;
            _preview.Rows = 1;
            _preview.Columns = 1;

            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Dock = DockStyle.Top;
            ToolStripButton printButton = new ToolStripButton("Print");
            printButton.Click += OnPrintClick;
            _pageSetupButton = new ToolStripButton("Page Setup");
            _pageSetupButton.Click += OnPageSetupClick;
            ToolStripButton previousButton = new ToolStripButton("<");
            previousButton.Click += (sender, e) => ShowPage(_preview.StartPage - 1);
            _pageLabel = new ToolStripLabel();
            ToolStripButton nextButton = new ToolStripButton(">");
            nextButton.Click += (sender, e) => ShowPage(_preview.StartPage + 1);
            ToolStripButton closeButton = new ToolStripButton("Close");
            closeButton.Click += (sender, e) => Close();
            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                printButton, _pageSetupButton, new ToolStripSeparator(),
                previousButton, _pageLabel, nextButton, new ToolStripSeparator(), closeButton
            });

            Controls.Add(_preview);
            Controls.Add(toolStrip);
        }

        /// <summary>
        /// 要预览和打印的文档.
        /// </summary>
        public PrintDocument Document { get; set; }

        /// <summary>
        /// 是否显示页面设置按钮.
        /// </summary>
        public bool PageSetupVisible
        {
            get { return _pageSetupButton.Visible; }
            set { _pageSetupButton.Visible = value; }
        }

        /// <summary>
        /// 生成预览或打印时出的错; 没有出错时为 null.
        /// </summary>
        public Exception PrintingException { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (Document != null)
            {
                // 打印时用文档原来的打印控制器; 预览控件会把它换掉.
                _printController = Document.PrintController;
                UpdatePreview();
            }
        }

        /// <summary>
        /// 先自己生成一遍预览 (数出页数, 出错时记下异常并关闭), 再交给预览控件显示;
        /// 这样出错时预览控件不会弹出它自己的消息框.
        /// </summary>
        private void UpdatePreview()
        {
            try
            {
                PreviewPrintController controller = new PreviewPrintController();
                Document.PrintController = controller;
                Document.Print();
                PreviewPageInfo[] pages = controller.GetPreviewPageInfo();
                _pageCount = pages.Length;
                foreach (PreviewPageInfo page in pages)
                {
                    page.Image.Dispose();
                }
            }
            catch (Exception x)
            {
                PrintingException = x;
                Close();
                return;
            }
            _preview.Document = Document;
            _preview.InvalidatePreview();
            ShowPage(0);
        }

        private void ShowPage(int index)
        {
            if (index >= _pageCount)
            {
                index = _pageCount - 1;
            }
            if (index < 0)
            {
                index = 0;
            }
            _preview.StartPage = index;
            _pageLabel.Text = string.Format("{0} / {1}", _pageCount == 0 ? 0 : index + 1, _pageCount);
        }

        private void OnPrintClick(object sender, EventArgs e)
        {
            try
            {
                Document.PrintController = _printController ?? new StandardPrintController();
                Document.Print();
            }
            catch (Exception x)
            {
                PrintingException = x;
                Close();
            }
        }

        private void OnPageSetupClick(object sender, EventArgs e)
        {
            using (PageSetupDialog dialog = new PageSetupDialog())
            {
                dialog.Document = Document;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    UpdatePreview();
                }
            }
        }
    }
}
