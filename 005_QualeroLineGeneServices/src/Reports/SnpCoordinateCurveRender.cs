/*
 * Draws SNP scatter plots on top of the default coordinate renderer. Each line is one point, drawn
 * as an 8-pixel circle colored by genotype, and a point whose Tag is an SnpWdResult also gets a
 * filled black square. After the base render, a single legend row is drawn at the top left of the
 * axis area. It shows both homozygote colors, the heterozygote color and the current-sample
 * marker, each with localized text. The Tags it reads are the ones set by
 * SnpInspectionSheetValueProvider.GetSnpTypingCurve.
 */
using System.Drawing;
using System.Linq;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.Reports
{
    /// <summary>
    /// SNP专用的坐标图绘制（默认图例和默认点）
    /// </summary>
    internal class SnpCoordinateCurveRender : DefaultCoordinateCurveRender
    {
        /// <summary>
        /// Passes false, the same flag InspectionSheetRender gives the default renderer outside
        /// melt mode.
        /// </summary>
        public SnpCoordinateCurveRender(RenderContext renderContext)
            : base(renderContext,false)
        {
        }

        // 重写此函数绘制点
        protected override void RenderMarker(LineCurveData line)
        {
            Graphics g = RenderContext.Graphics;
            // Only the first point of each line is drawn, so every line is expected to carry a
            // single point.
            Point pt = new Point(
                base.TransformX(line.Points.First().X),
                base.TransformY(line.Points.First().Y));

            SnpWdResult sample = line.Tag as SnpWdResult;       // 临床样本的曲线Tag可以不是SnpWdResult
            SnpGenotype gt = SnpGenotype.None;
            // When Tag is not an SnpWdResult, it must be a boxed SnpGenotype; any other Tag makes
            // the cast below throw.
            if (sample != null)
                gt = sample.Genotype;
            else
                gt = (SnpGenotype)line.Tag;
            using (Pen pen = new Pen(ColorTables.Genotype.GetColor(gt), 1))
            {
                // The 8 by 8 rectangle offset by 4 centers the circle on the point.
                RenderContext.Graphics.DrawEllipse(pen, new Rectangle(pt.X - 4, pt.Y - 4, 8, 8));
            }
            // The black square inside the circle marks a point tagged with a well result, which is
            // the current sample.
            if (sample != null)
                g.FillRectangle(Brushes.Black, new Rectangle(pt.X - 2, pt.Y - 2, 4, 4));
        }

        public override void Render(ICoordinateCurveElem elem, Rectangle bounds)
        {
            // The legend is drawn after the base render, so it sits on top of the plot.
            base.Render(elem, bounds);

            // 绘制图例
            RenderSnpLegend();
        }

        protected void RenderSnpLegend()
        {
            // If the element has no lines, no legend is drawn.
            if (elem.Lines == null)
                return;

            Graphics g = RenderContext.Graphics;

            // The measured text height sets the row height, and the 8-pixel circle and 6-pixel
            // square are centered vertically within it.
            int lineHeight = g.MeasureString("gf", elem.LegendFont).ToSize().Height;

            int left = axisBounds.Left + 10;
            int top = axisBounds.Top + 10;
            // This order is the left-to-right legend order, and each name also completes the
            // message key "Report.Snp." plus the name.
            string[] colors = new string[] { "Homozygote1", "Homozygote2", "Heterozygote", "CurrentSample" };
            foreach (var item in colors)
            {
                Color color = Color.Transparent;
                string text = I18nHelper.GetMessage("Report.Snp." + item);
                switch (item)
                {
                    case "Homozygote1":
                        color = ColorTables.Genotype.GetColor(SnpGenotype.Homozygote1);
                        break;
                    case "Homozygote2":
                        color = ColorTables.Genotype.GetColor(SnpGenotype.Homozygote2);
                        break;
                    case "Heterozygote":
                        color = ColorTables.Genotype.GetColor(SnpGenotype.Heterozygote);
                        break;
                    // The current-sample entry gets a 6-pixel black square instead of a circle,
                    // and its text is black.
                    case "CurrentSample":
                        color = Color.Black;
                        g.FillRectangle(Brushes.Black, new Rectangle(left, top + (lineHeight - 6) / 2, 6, 6));
                        left += 6;
                        break;
                }
                if (item != "CurrentSample")
                {
                    using (Pen pen = new Pen(color, 1))
                    {
                        g.DrawEllipse(pen, new Rectangle(left, top + (lineHeight - 8) / 2, 8, 8));
                    }
                    left += 8;
                }
                using (Brush brush = new SolidBrush(color))
                {
                    g.DrawString(text, elem.LegendFont, brush, left, top);
                }
                // Each entry moves the next one right by its text width plus a 10-pixel gap; all
                // entries stay on one row.
                left += g.MeasureString(text, elem.LegendFont).ToSize().Width + 10;
            }
        }

    }
}
