/*
 * Draws a line chart into a rectangle on RenderContext.Graphics. Render sets the data ranges from
 * the axis scales, builds the tick lists and measures labels to carve out the plot rectangle
 * axisBounds; it then draws the axes, the curves and the legend, in that order. The ranges and
 * axisBounds are instance state written by Render and read by TransformX and TransformY, so those
 * helpers, RenderMarker and any override are only meaningful during or after a Render call. Curves
 * are clipped to the plot area, single-point curves become dots, and the legend lists each
 * distinct text once.
 */
namespace Qualero.LineGene.Reports
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// 默认的坐标曲线绘制: 坐标轴, 刻度, 网格, 轴标题, 曲线 (单点画成标记) 和右上角图例.
    /// 熔解图的 X 轴从 XAxis.Scale.Min (温度) 起; 其他图的 X 轴从 0 (循环数或原点) 起.
    /// </summary>
    public class DefaultCoordinateCurveRender
    {
        private const int TickLength = 4;
        private const int MaxTickCount = 100;

        private readonly bool _isMelt;
        private double _xMin;
        private double _xMax;
        private double _yMin;
        private double _yMax;

        /// <summary>
        /// 正在绘制的曲线元素.
        /// </summary>
        protected ICoordinateCurveElem elem;

        /// <summary>
        /// 坐标区 (两轴围成的矩形).
        /// </summary>
        protected Rectangle axisBounds;

        public DefaultCoordinateCurveRender(RenderContext renderContext, bool isMelt)
        {
            RenderContext = renderContext;
            _isMelt = isMelt;
        }

        protected RenderContext RenderContext { get; private set; }

        /// <summary>
        /// 在 bounds 里画整幅图.
        /// </summary>
        public virtual void Render(ICoordinateCurveElem elem, Rectangle bounds)
        {
            this.elem = elem;
            Graphics g = RenderContext.Graphics;

            // A non-melt chart ignores XAxis.Scale.Min and starts at 0. Each range is widened to
            // span at least 1 so the transforms never divide by zero; for example, Min 0 and Max 0
            // become 0–1.
            _xMin = _isMelt ? elem.XAxis.Scale.Min : 0;
            _xMax = Math.Max(elem.XAxis.Scale.Max, _xMin + 1);
            _yMin = elem.YAxis.Scale.Min;
            _yMax = Math.Max(elem.YAxis.Scale.Max, _yMin + 1);
            // The ticks are built before the layout, because the widest Y tick label decides the
            // left margin.
            double[] xTicks = GetTicks(_xMin, _xMax, elem.XAxis.Scale.Step);
            double[] yTicks = GetTicks(_yMin, _yMax, elem.YAxis.Scale.Step);

            Font font = elem.Font;
            int textHeight = (int)Math.Ceiling(font.GetHeight(g));
            // yTicks always holds at least min, because GetTicks adds its first tick when min ≤
            // max, which the widening above guarantees.
            int yLabelWidth = yTicks.Max(x => g.MeasureString(FormatTick(x), font).ToSize().Width);
            // X labels are centered on their ticks, so half the width of the _xMax label is
            // reserved on the right; top reserves half a text line so the top Y label, centered on
            // its tick, fits.
            int xLabelWidth = g.MeasureString(FormatTick(_xMax), font).ToSize().Width;
            bool hasXTitle = !string.IsNullOrEmpty(elem.XAxis.Title);
            bool hasYTitle = !string.IsNullOrEmpty(elem.YAxis.Title);

            // Example: yLabelWidth 30, textHeight 12 and a Y title give left = 30 + 4 + 14 = 48;
            // an X title makes bottom = 12 + 4 + 14 = 30.
            int left = yLabelWidth + TickLength + (hasYTitle ? textHeight + 2 : 0);
            int bottom = textHeight + TickLength + (hasXTitle ? textHeight + 2 : 0);
            int top = textHeight / 2 + 1;
            int right = xLabelWidth / 2 + 1;
            // Width and height are kept at least 1 so a tiny bounds never yields an empty or
            // negative plot rectangle.
            axisBounds = new Rectangle(bounds.Left + left, bounds.Top + top,
                Math.Max(1, bounds.Width - left - right), Math.Max(1, bounds.Height - top - bottom));

            // The grid goes first so curves paint over it, and the legend goes last so it sits on
            // top of the curves.
            RenderAxes(bounds, xTicks, yTicks, font, textHeight);
            RenderLines();
            RenderLegend();
        }

        /// <summary>
        /// 画只有一个点的曲线: 以该点为中心的实心圆.
        /// </summary>
        protected virtual void RenderMarker(LineCurveData line)
        {
            PointF point = line.Points.First();
            // This is only called for a curve with exactly one point; it draws a 6×6 circle in the
            // line color.
            int x = TransformX(point.X);
            int y = TransformY(point.Y);
            using (Brush brush = new SolidBrush(line.LineColor))
            {
                RenderContext.Graphics.FillEllipse(brush, new Rectangle(x - 3, y - 3, 6, 6));
            }
        }

        protected int TransformX(float x)
        {
            // Example: _xMin 0, _xMax 40, Left 50 and Width 400 map x = 10 to 50 + round(0.25 ×
            // 400) = 150. Values outside the range land outside axisBounds and are cut by the clip
            // in RenderLines.
            return axisBounds.Left + (int)Math.Round((x - _xMin) / (_xMax - _xMin) * axisBounds.Width);
        }

        protected int TransformY(float y)
        {
            // Screen Y grows downward, so the offset is subtracted from Bottom: _yMin maps to
            // Bottom and _yMax to Top.
            return axisBounds.Bottom - (int)Math.Round((y - _yMin) / (_yMax - _yMin) * axisBounds.Height);
        }

        private void RenderAxes(Rectangle bounds, double[] xTicks, double[] yTicks, Font font, int textHeight)
        {
            Graphics g = RenderContext.Graphics;
            using (Pen axisPen = new Pen(Color.Black))
            using (Pen gridPen = new Pen(Color.LightGray))
            using (StringFormat xFormat = new StringFormat())
            using (StringFormat yFormat = new StringFormat())
            {
                // The grid is drawn dotted and light gray so it stays behind the data. X labels
                // are centered below each tick; Y labels are right-aligned and vertically centered
                // just left of each tick.
                gridPen.DashStyle = DashStyle.Dot;
                xFormat.Alignment = StringAlignment.Center;
                yFormat.Alignment = StringAlignment.Far;
                yFormat.LineAlignment = StringAlignment.Center;

                foreach (double tick in xTicks)
                {
                    int x = TransformX((float)tick);
                    g.DrawLine(gridPen, x, axisBounds.Top, x, axisBounds.Bottom);
                    g.DrawLine(axisPen, x, axisBounds.Bottom, x, axisBounds.Bottom + TickLength);
                    g.DrawString(FormatTick(tick), font, Brushes.Black, x, axisBounds.Bottom + TickLength, xFormat);
                }
                foreach (double tick in yTicks)
                {
                    int y = TransformY((float)tick);
                    g.DrawLine(gridPen, axisBounds.Left, y, axisBounds.Right, y);
                    g.DrawLine(axisPen, axisBounds.Left - TickLength, y, axisBounds.Left, y);
                    g.DrawString(FormatTick(tick), font, Brushes.Black, axisBounds.Left - TickLength, y, yFormat);
                }
                g.DrawLine(axisPen, axisBounds.Left, axisBounds.Top, axisBounds.Left, axisBounds.Bottom);
                g.DrawLine(axisPen, axisBounds.Left, axisBounds.Bottom, axisBounds.Right, axisBounds.Bottom);

                if (!string.IsNullOrEmpty(elem.XAxis.Title))
                {
                    float x = axisBounds.Left + axisBounds.Width / 2f;
                    // The X title is placed one text line plus 2 px below the tick labels,
                    // matching the bottom margin reserved in Render.
                    g.DrawString(elem.XAxis.Title, font, Brushes.Black, x, axisBounds.Bottom + TickLength + textHeight + 2, xFormat);
                }
                if (!string.IsNullOrEmpty(elem.YAxis.Title))
                {
                    // The state is saved and restored so the rotation does not leak into the curve
                    // and legend drawing that follows.
                    GraphicsState state = g.Save();
                    // 逆时针转 90 度后文字向右展开一个字高, 紧贴 bounds 左边.
                    g.TranslateTransform(bounds.Left + 1, axisBounds.Top + axisBounds.Height / 2f);
                    g.RotateTransform(-90);
                    g.DrawString(elem.YAxis.Title, font, Brushes.Black, 0, 0, xFormat);
                    g.Restore(state);
                }
            }
        }

        private void RenderLines()
        {
            if (elem.Lines == null)
            {
                return;
            }
            Graphics g = RenderContext.Graphics;
            GraphicsState state = g.Save();
            // The clip intersects any existing clip and is widened by 4 px, so a dot of radius 3
            // or a thick line at the plot edge is not cut off; Restore removes the clip before the
            // legend is drawn.
            g.SetClip(Rectangle.Inflate(axisBounds, 4, 4), CombineMode.Intersect);
            foreach (LineCurveData line in elem.Lines)
            {
                // Null or empty curves are skipped; one-point curves go to RenderMarker, since
                // DrawLines needs at least two points.
                if (line == null || line.Points == null || line.Points.Length == 0)
                {
                    continue;
                }
                if (line.Points.Length == 1)
                {
                    RenderMarker(line);
                    continue;
                }
                Point[] points = line.Points.Select(x => new Point(TransformX(x.X), TransformY(x.Y))).ToArray();
                using (Pen pen = new Pen(line.LineColor, line.LineWidth))
                {
                    pen.DashStyle = line.LineStyle;
                    g.DrawLines(pen, points);
                }
            }
            g.Restore(state);
        }

        /// <summary>
        /// 有图例文字的曲线 (同一文字只列一次) 在坐标区右上角列出: 线段样例和文字.
        /// </summary>
        private void RenderLegend()
        {
            if (elem.Lines == null)
            {
                return;
            }
            List<LineCurveData> items = new List<LineCurveData>();
            foreach (LineCurveData line in elem.Lines)
            {
                // The first curve with a given legend text supplies its color and style; texts are
                // compared exactly.
                if (line != null && !string.IsNullOrEmpty(line.Legend) && !items.Any(x => x.Legend == line.Legend))
                {
                    items.Add(line);
                }
            }
            if (items.Count == 0)
            {
                return;
            }

            Graphics g = RenderContext.Graphics;
            Font font = elem.LegendFont;
            int lineHeight = (int)Math.Ceiling(font.GetHeight(g));
            int sampleWidth = 20;
            int textWidth = items.Max(x => g.MeasureString(x.Legend, font).ToSize().Width);
            // The legend block's right edge ends 7 px inside the axis edge: a 20 px line sample, a
            // 3 px gap and the text width, out of a 10 px allowance.
            int left = axisBounds.Right - sampleWidth - textWidth - 10;
            int top = axisBounds.Top + 5;
            foreach (LineCurveData item in items)
            {
                // The sample line sits at half the row height so it lines up with the middle of
                // its text, which is drawn in the same color.
                int y = top + lineHeight / 2;
                using (Pen pen = new Pen(item.LineColor, item.LineWidth))
                {
                    pen.DashStyle = item.LineStyle;
                    g.DrawLine(pen, left, y, left + sampleWidth, y);
                }
                using (Brush brush = new SolidBrush(item.LineColor))
                {
                    g.DrawString(item.Legend, font, brush, left + sampleWidth + 3, top);
                }
                top += lineHeight;
            }
        }

        /// <summary>
        /// 从 min 到 max 每 step 一个刻度; step 不合理 (≤0 或刻度过多) 时分五段.
        /// </summary>
        private static double[] GetTicks(double min, double max, double step)
        {
            // Example: range 0–40 with step 0 falls back to step 8, giving 0, 8, …, 40; step 0.1
            // would need 400 ticks, which is over 100, so it falls back too.
            if (step <= 0 || (max - min) / step > MaxTickCount)
            {
                step = (max - min) / 5;
            }
            List<double> ticks = new List<double>();
            // The small tolerance keeps an end tick lost to rounding; for example, 0–0.3 with step
            // 0.1 gives 3 × 0.1 = 0.30000000000000004. When the step does not divide the range,
            // the last tick stops short of max: 0–10 with step 3 gives 0, 3, 6, 9.
            for (int i = 0; min + i * step <= max + step * 1e-6; i++)
            {
                ticks.Add(min + i * step);
            }
            return ticks.ToArray();
        }

        private static string FormatTick(double value)
        {
            // Uses the invariant culture with at most two decimals and no trailing zeros: 40 →
            // "40", 2.5 → "2.5", 1/3 → "0.33".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
