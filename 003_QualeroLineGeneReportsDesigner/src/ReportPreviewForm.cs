/*
 * Renders a report document into an off-screen bitmap the size of the document and shows it in an
 * auto-sized picture box inside a gray scrolling panel, so one template unit becomes one pixel.
 * Preview can be called again and again: each call replaces the shown bitmap and disposes the one
 * before it, and Dispose releases the last one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Qualero.LineGene;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 预览: 用报告引擎把文档画成一张白纸上的图 (1 个模板单位 = 1 像素).
    /// </summary>
    public class ReportPreviewForm : Form
    {
        private readonly PictureBox picPage;

        public ReportPreviewForm()
        {
            Text = I18nHelper.GetMessage("ReportDesigner.Preview");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Size = new Size(1000, 700);

            Panel pnlPage = new Panel();
            pnlPage.Dock = DockStyle.Fill;
            pnlPage.AutoScroll = true;
            pnlPage.BackColor = Color.Gray;

            picPage = new PictureBox();
            picPage.Name = "picPage";
            picPage.Location = new Point(10, 10);
            picPage.SizeMode = PictureBoxSizeMode.AutoSize;
            pnlPage.Controls.Add(picPage);
            Controls.Add(pnlPage);
        }

        /// <summary>
        /// 画出文档.
        /// </summary>
        public void Preview(ReportDocument document)
        {
            Size size = document.Size;
            // The Bitmap constructor throws ArgumentException when the document width or height is
            // zero or negative.
            Bitmap page = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                new ReportRender().Render(g, document);
            }
            // The old image is disposed only after the picture box holds the new one, so the box
            // never paints a disposed bitmap.
            Image old = picPage.Image;
            picPage.Image = page;
            if (old != null)
            {
                old.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && picPage.Image != null)
            {
                picPage.Image.Dispose();
                picPage.Image = null;
            }
            base.Dispose(disposing);
        }
    }
}
