/*
 * Draws every element of a ReportDocument, section by section, onto one Graphics. For each element
 * it asks the PrepareRender hook to fill data, converts position and size with Context.Zoom and
 * adds the OffsetProvider shift. It then draws lines directly, and clips labels, tables and curves
 * to their rectangle before adding borders; curves are delegated to Context.CoordinateCurveRender.
 * Context is created once per renderer, and Render sets its Graphics before any hook runs.
 */
namespace Qualero.LineGene.Reports
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;

    /// <summary>
    /// 把报告文档画到 Graphics 上. 子类在 Context 里挂入取值的钩子.
    /// </summary>
    public class ReportRender
    {
        public ReportRender()
        {
            Context = new RenderContext();
        }

        public RenderContext Context { get; private set; }

        /// <summary>
        /// 按各节, 各元素的顺序画出文档的一张报告.
        /// </summary>
        public void Render(Graphics g, ReportDocument document)
        {
            // Hooks read Context.Graphics, so it must be set before the first element is prepared.
            Context.Graphics = g;
            foreach (ReportSection section in document.Sections)
            {
                foreach (ReportElement element in section.Elements)
                {
                    RenderElement(element);
                }
            }
        }

        private void RenderElement(ReportElement element)
        {
            ReportContentElement content = element as ReportContentElement;
            Size size = Size.Empty;
            if (content != null)
            {
                // Only rectangle elements get a size; lines pass Size.Empty to PrepareRender.
                size = new Size(Context.Zoom(content.Size.Width), Context.Zoom(content.Size.Height));
            }
            if (Context.PrepareRender != null)
            {
                // Runs before position and bounds are read, so a hook that fills Text, Data or
                // Lines, or moves the element, is reflected in this drawing.
                Context.PrepareRender(element, size);
            }

            Point location = new Point(Context.Zoom(element.Location.X), Context.Zoom(element.Location.Y));
            // The hook sees the zoomed position and the element type name; its result is added
            // after zoom, so offsets are in drawing units.
            Point offset = Context.OffsetProvider == null ? Point.Empty : Context.OffsetProvider(element.Type, location);

            ReportLineElement line = element as ReportLineElement;
            if (line != null)
            {
                RenderLine(line, offset);
                return;
            }
            // Elements that are neither lines nor rectangle elements are prepared but not drawn.
            if (content == null)
            {
                return;
            }

            Rectangle bounds = new Rectangle(location.X + offset.X, location.Y + offset.Y, size.Width, size.Height);
            Graphics g = Context.Graphics;
            // Saving and restoring the state keeps this element's clip from limiting later
            // elements.
            GraphicsState state = g.Save();
            try
            {
                g.SetClip(bounds, CombineMode.Intersect);
                // ReportDataFieldElement derives from ReportLabelElement, so data fields are drawn
                // here too, with the text that PrepareRender wrote.
                if (content is ReportLabelElement)
                {
                    RenderLabel((ReportLabelElement)content, bounds);
                }
                else if (content is ReportTableElement)
                {
                    RenderTable((ReportTableElement)content, bounds);
                }
                else if (content is ReportCurveElement && Context.CoordinateCurveRender != null)
                {
                    // A null CoordinateCurveRender leaves the curve area empty; borders still
                    // follow.
                    Context.CoordinateCurveRender(Context, (ReportCurveElement)content, bounds);
                }
            }
            finally
            {
                g.Restore(state);
            }
            // Borders are drawn after the clip is restored, but they stay inside bounds because
            // their right and bottom edges sit one pixel in.
            RenderBorders(content, bounds);
        }

        private void RenderLine(ReportLineElement line, Point offset)
        {
            // Zoom may shrink the width to 0, so the pen is kept at least 1 wide; endpoints are
            // zoomed one by one and shifted by the same offset.
            using (Pen pen = new Pen(line.LineColor, Math.Max(1, Context.Zoom(line.LineWidth))))
            {
                Context.Graphics.DrawLine(pen,
                    Context.Zoom(line.X1) + offset.X, Context.Zoom(line.Y1) + offset.Y,
                    Context.Zoom(line.X2) + offset.X, Context.Zoom(line.Y2) + offset.Y);
            }
        }

        private void RenderLabel(ReportLabelElement label, Rectangle bounds)
        {
            if (string.IsNullOrEmpty(label.Text))
            {
                return;
            }
            using (Brush brush = new SolidBrush(label.ForeColor))
            using (StringFormat format = CreateFormat(label.TextAlign))
            {
                Context.Graphics.DrawString(label.Text, label.Font, brush, bounds, format);
            }
        }

        /// <summary>
        /// 表头一行, 其下每个数据行一行; 行高取字体高度的 1.5 倍; 画满网格线, 超出表格高度的行被裁掉.
        /// </summary>
        private void RenderTable(ReportTableElement table, Rectangle bounds)
        {
            List<ReportTableColumn> columns = table.Columns;
            if (columns.Count == 0)
            {
                return;
            }
            Graphics g = Context.Graphics;
            // Example: a font 12 units high gives rows of 18; the height is measured in the
            // Graphics' own units.
            int rowHeight = (int)Math.Ceiling(table.Font.GetHeight(g) * 1.5f);

            int[] lefts = GetColumnLefts(columns, bounds);
            List<string[]> rows = new List<string[]>();
            rows.Add(columns.Select(x => string.IsNullOrEmpty(x.HeaderText) ? x.DataField : x.HeaderText).ToArray());
            if (table.Data != null)
            {
                foreach (DataRow dataRow in table.Data.Rows)
                {
                    rows.Add(columns.Select(x => GetCellText(table.Data, dataRow, x.DataField)).ToArray());
                }
            }

            using (Pen pen = new Pen(table.ForeColor))
            using (Brush brush = new SolidBrush(table.ForeColor))
            using (StringFormat format = CreateFormat(ContentAlignment.MiddleCenter))
            {
                // Each cell holds one line; text that does not fit is cut with an ellipsis.
                format.Trimming = StringTrimming.EllipsisCharacter;
                format.FormatFlags |= StringFormatFlags.NoWrap;
                int top = bounds.Top;
                foreach (string[] cells in rows)
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        // Cells share edges, so neighbouring rectangles overlap on one pixel
                        // column or row instead of doubling the grid lines.
                        Rectangle cell = new Rectangle(lefts[i], top, lefts[i + 1] - lefts[i], rowHeight);
                        g.DrawRectangle(pen, cell);
                        if (!string.IsNullOrEmpty(cells[i]))
                        {
                            g.DrawString(cells[i], table.Font, brush, cell, format);
                        }
                    }
                    top += rowHeight;
                    // Stops once the next row would start at or below the bottom; a partly visible
                    // last row is cut by the clip.
                    if (top >= bounds.Bottom)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 各列左边界 (最后一个为右边界): 按列宽比例铺满表格宽度, 列宽全为 0 时等分.
        /// </summary>
        private static int[] GetColumnLefts(List<ReportTableColumn> columns, Rectangle bounds)
        {
            // Negative widths count as 0.
            int total = columns.Sum(x => Math.Max(0, x.Width));
            int[] lefts = new int[columns.Count + 1];
            int sum = 0;
            for (int i = 0; i <= columns.Count; i++)
            {
                // Example: Left 0, Width 301 and widths 100 and 200 give edges 0, 100 and 300;
                // all-zero widths give 0, 150 and 300.
                double ratio = total > 0 ? (double)sum / total : (double)i / columns.Count;
                // Scaling by Width - 1 puts the last edge on Right - 1, the last pixel inside the
                // clip, so the right grid line shows.
                lefts[i] = bounds.Left + (int)Math.Round(ratio * (bounds.Width - 1));
                if (i < columns.Count)
                {
                    sum += Math.Max(0, columns[i].Width);
                }
            }
            return lefts;
        }

        private static string GetCellText(DataTable data, DataRow row, string dataField)
        {
            // Empty field names and columns absent from the table give null, which RenderTable
            // leaves blank.
            if (string.IsNullOrEmpty(dataField) || !data.Columns.Contains(dataField))
            {
                return null;
            }
            object value = row[dataField];
            // DBNull cells also become null, so database nulls show as blank rather than as text.
            return value == null || value == DBNull.Value ? null : value.ToString();
        }

        private void RenderBorders(ReportContentElement content, Rectangle bounds)
        {
            // Nothing is created when no border is enabled.
            if (!(content.LeftBorderVisible || content.TopBorderVisible || content.RightBorderVisible || content.BottomBorderVisible))
            {
                return;
            }
            Graphics g = Context.Graphics;
            // Rectangle.Right and Bottom lie just outside the rectangle, so the lines use the last
            // pixel inside it.
            int right = bounds.Right - 1;
            int bottom = bounds.Bottom - 1;
            using (Pen pen = new Pen(content.ForeColor))
            {
                if (content.LeftBorderVisible)
                {
                    g.DrawLine(pen, bounds.Left, bounds.Top, bounds.Left, bottom);
                }
                if (content.TopBorderVisible)
                {
                    g.DrawLine(pen, bounds.Left, bounds.Top, right, bounds.Top);
                }
                if (content.RightBorderVisible)
                {
                    g.DrawLine(pen, right, bounds.Top, right, bottom);
                }
                if (content.BottomBorderVisible)
                {
                    g.DrawLine(pen, bounds.Left, bottom, right, bottom);
                }
            }
        }

        private static StringFormat CreateFormat(ContentAlignment align)
        {
            StringFormat format = new StringFormat();
            // Example: MiddleLeft (0x10) hits mask 0x111 for Near and is at most 0x40, so the text
            // is left-aligned and vertically centred.
            int value = (int)align;
            // ContentAlignment: 每行三个位 (左, 中, 右), 自上而下三行.
            if ((value & 0x111) != 0)
            {
                format.Alignment = StringAlignment.Near;
            }
            else if ((value & 0x222) != 0)
            {
                format.Alignment = StringAlignment.Center;
            }
            else
            {
                format.Alignment = StringAlignment.Far;
            }
            // Values rise by row: Top values are at most 0x4, Middle values at most 0x40, and
            // Bottom values are above that.
            if (value <= 0x4)
            {
                format.LineAlignment = StringAlignment.Near;
            }
            else if (value <= 0x40)
            {
                format.LineAlignment = StringAlignment.Center;
            }
            else
            {
                format.LineAlignment = StringAlignment.Far;
            }
            return format;
        }
    }
}
