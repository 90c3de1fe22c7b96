/*
 * Renders report documents onto a white bitmap and checks the output by counting pixels: dark
 * pixels for text and table ink, red and blue pixels for curve lines and markers. Each drawing
 * test builds a document with ReportHelper.Default and sets delegates on the ReportRender's
 * Context before rendering once. PrepareRender fills each element with its data, OffsetProvider
 * shifts elements, and CoordinateCurveRender swaps in a probe subclass that exposes the axis
 * transforms. The paper test draws nothing and compares document sheet sizes with the sizes
 * PaperSizeHelper returns.
 */
namespace Qualero.LineGene.Tests.Reports
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Linq;
    using Qualero.LineGene.Reports;
    using Xunit;

    /// <summary>
    /// 文档经 ReportRender 画到位图上: 文字, 表格单元格, 曲线点, 偏移; 纸张大小.
    /// </summary>
    public class ReportRenderTests
    {
        /// <summary>
        /// Any non-white pixel afterwards came from the render, because the bitmap starts cleared
        /// to white. 900x700 holds every element bound used here, including the 300 pixel offset
        /// case, where the last field ends at 180 + 300 + 50 = 530. The caller owns the bitmap and
        /// disposes it.
        /// </summary>
        private static Bitmap Render(ReportDocument doc, ReportRender render)
        {
            Bitmap bmp = new Bitmap(900, 700);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                render.Render(g, doc);
            }
            return bmp;
        }

        /// <summary>
        /// The rectangle is clipped to the bitmap, so callers may pass bounds that reach past its
        /// edges. Right and Bottom are exclusive, so a 5x5 rectangle at (10, 10) checks x and y
        /// from 10 to 14.
        /// </summary>
        private static int CountPixels(Bitmap bmp, Rectangle rect, Func<Color, bool> match)
        {
            int count = 0;
            for (int x = Math.Max(0, rect.Left); x < Math.Min(bmp.Width, rect.Right); x++)
            {
                for (int y = Math.Max(0, rect.Top); y < Math.Min(bmp.Height, rect.Bottom); y++)
                {
                    if (match(bmp.GetPixel(x, y)))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// All three channels must be below 128, so the pure red and blue of the curve test never
        /// count as dark.
        /// </summary>
        private static bool IsDark(Color c)
        {
            return c.R < 128 && c.G < 128 && c.B < 128;
        }

        /// <summary>
        /// The test renders a fixed label, a data field with a value and a data field whose value
        /// is empty, all shifted down by offsetY. The last check requires every dark pixel to lie
        /// in the 300x130 band from the label top to the bottom of the second element (20 to 150
        /// before the shift). So the empty field at 180 draws nothing, and with offsetY 300 nothing
        /// is left at the unshifted positions.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(300)]
        public void TextIsDrawnInsideItsBoundsShiftedByTheOffset(int offsetY)
        {
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.A5);
            Font font = new Font(FontFamily.GenericSansSerif, 20f);
            doc.AddElement(new ReportLabelElement { Text = "HELLO", Font = font, Location = new Point(20, 20), Size = new Size(300, 50) });
            doc.AddElement(new ReportDataFieldElement { DataField = "SampleId", Font = font, Location = new Point(20, 100), Size = new Size(300, 50) });
            doc.AddElement(new ReportDataFieldElement { DataField = "Empty", Font = font, Location = new Point(20, 180), Size = new Size(300, 50) });
            Dictionary<string, string> values = new Dictionary<string, string> { { "SampleId", "S-001" }, { "Empty", "" } };
            List<string> prepared = new List<string>();
            ReportRender render = new ReportRender();
            // This is called once per element, in the order the elements were added, with the
            // element's size. It runs before drawing, so setting Text here decides what the data
            // field shows.
            render.Context.PrepareRender = (elem, size) =>
            {
                prepared.Add(elem.Name + ":" + size.Width + "x" + size.Height);
                ReportDataFieldElement field = elem as ReportDataFieldElement;
                if (field != null)
                {
                    field.Text = values[field.DataField];
                }
            };
            // Every element gets the same shift, whatever its type or location.
            render.Context.OffsetProvider = (type, location) => new Point(0, offsetY);

            using (Bitmap bmp = Render(doc, render))
            {
                Assert.Equal(new[] { "Label1:300x50", "DataField1:300x50", "DataField2:300x50" }, prepared.ToArray());
                Assert.True(CountPixels(bmp, new Rectangle(20, 20 + offsetY, 300, 50), IsDark) > 50);
                Assert.True(CountPixels(bmp, new Rectangle(20, 100 + offsetY, 300, 50), IsDark) > 50);
                int all = CountPixels(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), IsDark);
                int inside = CountPixels(bmp, new Rectangle(20, 20 + offsetY, 300, 130), IsDark);
                Assert.Equal(all, inside);
            }
        }

        /// <summary>
        /// The columns are declared Assay then Ct, while the DataTable holds Ct then Assay. The
        /// cells show the right text only if they are matched by DataField rather than by position.
        /// The HEX row has a null Ct.
        /// </summary>
        [Fact]
        public void TableCellsComeFromDataByColumnDataField()
        {
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.A5);
            ReportTableElement table = new ReportTableElement { Tag = "GeneA", Location = new Point(50, 50), Size = new Size(400, 300) };
            table.Font = new Font(FontFamily.GenericSansSerif, 14f);
            table.Columns.Add(new ReportTableColumn { DataField = "Assay", HeaderText = "A" });
            table.Columns.Add(new ReportTableColumn { DataField = "Ct", HeaderText = "C" });
            doc.AddElement(table);
            DataTable data = new DataTable();
            data.Columns.Add("Ct");
            data.Columns.Add("Assay");
            data.Rows.Add("25.1", "FAM");
            data.Rows.Add(null, "HEX");
            ReportRender render = new ReportRender();
            render.Context.PrepareRender = (elem, size) => ((ReportTableElement)elem).Data = data;

            using (Bitmap bmp = Render(doc, render))
            {
                // 表格线: 沿第一列左缘内侧向下找横线, 沿表头内侧向右找竖线.
                int[] rowLines = Enumerable.Range(50, 300).Where(y => IsDark(bmp.GetPixel(53, y))).ToArray();
                // Column lines are sampled two pixels below the first row line, inside the header
                // row. Four horizontal lines and three vertical lines mean a header plus two data
                // rows, each with two columns.
                int[] colLines = Enumerable.Range(50, 400).Where(x => IsDark(bmp.GetPixel(x, rowLines[0] + 2))).ToArray();
                Assert.Equal(4, rowLines.Length);
                Assert.Equal(3, colLines.Length);
                // The rectangle sits strictly between the grid lines, inset past the line widths.
                // Row 0 is the header, so cell (2, 1) is the null Ct of the HEX row, which must
                // stay blank.
                Func<int, int, int> cellInk = (row, col) => CountPixels(bmp,
                    Rectangle.FromLTRB(colLines[col] + 2, rowLines[row] + 2, colLines[col + 1] - 1, rowLines[row + 1] - 1), IsDark);

                Assert.True(cellInk(0, 0) > 0);
                Assert.True(cellInk(0, 1) > 0);
                Assert.True(cellInk(1, 0) > 0);
                Assert.True(cellInk(1, 1) > 0);
                Assert.True(cellInk(2, 0) > 0);
                Assert.Equal(0, cellInk(2, 1));
            }
        }

        /// <summary>
        /// Exposes the default renderer's protected axis bounds and coordinate transforms. It also
        /// records the first point of each line whose marker is drawn, then draws that marker as
        /// usual.
        /// </summary>
        private class ProbeCurveRender : DefaultCoordinateCurveRender
        {
            public readonly List<PointF> Markers = new List<PointF>();

            public ProbeCurveRender(RenderContext context, bool isMelt)
                : base(context, isMelt)
            {
            }

            public Rectangle AxisBounds
            {
                get { return axisBounds; }
            }

            public Point Transform(float x, float y)
            {
                return new Point(TransformX(x), TransformY(y));
            }

            protected override void RenderMarker(LineCurveData line)
            {
                Markers.Add(line.Points[0]);
                base.RenderMarker(line);
            }
        }

        /// <summary>
        /// The X axis is scaled 60 to 90 and the Y axis 0 to 1000. The test draws a red line across
        /// the whole range and a single blue point. It expects x 0 for an amplification curve, or
        /// 60 for a melt curve, to land on the axis left edge, and (90, 1000) to land on the top
        /// right corner. Red ink must appear near the line midpoint (75, 500), and only the
        /// single-point line gets a marker.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CurvePointsAreDrawnOnTheScaledAxes(bool isMelt)
        {
            ReportDocument doc = ReportHelper.Default.CreateDocument(PaperNames.A5);
            ReportCurveElement curve = new ReportCurveElement { Location = new Point(50, 50), Size = new Size(600, 400) };
            curve.XAxis.Scale.Min = 60;
            curve.XAxis.Scale.Max = 90;
            curve.XAxis.Scale.Step = 5;
            curve.YAxis.Scale.Max = 1000;
            curve.YAxis.Scale.Step = 200;
            doc.AddElement(curve);
            ProbeCurveRender probe = null;
            ReportRender render = new ReportRender();
            render.Context.PrepareRender = (elem, size) => ((ReportCurveElement)elem).Lines = new[]
            {
                new LineCurveData { Points = new[] { new PointF(60, 0), new PointF(90, 1000) }, LineColor = Color.Red, LineWidth = 3 },
                new LineCurveData(new PointF(85, 200)) { LineColor = Color.Blue },
            };
            // The probe is created inside the hook, so it is still null after the render unless
            // the renderer called this delegate.
            render.Context.CoordinateCurveRender = (context, elem, bounds) =>
            {
                probe = new ProbeCurveRender(context, isMelt);
                probe.Render(elem, bounds);
            };

            using (Bitmap bmp = Render(doc, render))
            {
                Assert.True(new Rectangle(50, 50, 600, 400).Contains(probe.AxisBounds));
                Assert.Equal(probe.AxisBounds.Left, probe.Transform(isMelt ? 60 : 0, 0).X);
                Assert.Equal(probe.AxisBounds.Right, probe.Transform(90, 1000).X);
                Assert.Equal(probe.AxisBounds.Top, probe.Transform(90, 1000).Y);
                Point onLine = probe.Transform(75, 500);
                Point marker = probe.Transform(85, 200);
                Assert.True(CountPixels(bmp, new Rectangle(onLine.X - 2, onLine.Y - 2, 5, 5), c => c.R > 200 && c.G < 80 && c.B < 80) > 0);
                Assert.True(CountPixels(bmp, new Rectangle(marker.X - 1, marker.Y - 1, 3, 3), c => c.B > 200 && c.R < 80 && c.G < 80) > 0);
                Assert.Equal(new[] { new PointF(85, 200) }, probe.Markers.ToArray());
            }
        }

        /// <summary>
        /// Paper sizes are in hundredths of an inch, so A4 is 827 x 1169. The A4 and A5 reports are
        /// landscape on their own paper. Multi-up sheets fit into the A4 height a whole number of
        /// times, found by integer division: for FourUp, a4.Height / sheet.Height is 2. An unknown
        /// name throws ArgumentException.
        /// </summary>
        [Theory]
        [InlineData(PaperNames.A4, 1)]
        [InlineData(PaperNames.A5, 1)]
        [InlineData(PaperNames.FourUp, 2)]
        [InlineData(PaperNames.SixUpOutOfPatient, 3)]
        [InlineData(PaperNames.NineUp, 1)]
        public void PaperNamesGiveSheetAndPaperSizes(PaperNames paperName, int sheetsPerPage)
        {
            Size sheet = ReportHelper.Default.CreateDocument(paperName).Size;
            PaperSize paper = PaperSizeHelper.GetPaperSize(paperName.ToString().ToLower(), new PrintDocument());
            PaperSize a4 = PaperSizeHelper.GetPaperSize("A4", null);

            Assert.Equal(paperName.ToString(), paper.PaperName);
            Assert.Equal(Math.Min(sheet.Width, sheet.Height), paper.Width);
            Assert.Equal(Math.Max(sheet.Width, sheet.Height), paper.Height);
            Assert.Equal(new[] { 827, 1169 }, new[] { a4.Width, a4.Height });
            Assert.Equal(PaperKind.A4, a4.Kind);
            if (paperName == PaperNames.A4 || paperName == PaperNames.A5)
            {
                // 一张横向报告占满整张纸.
                Assert.Equal(new Size(paper.Height, paper.Width), sheet);
            }
            else
            {
                // 多联单印在纵向 A4 上.
                Assert.True(sheet.Width <= a4.Width);
                Assert.Equal(sheetsPerPage, a4.Height / sheet.Height);
            }
            Assert.Throws<ArgumentException>(() => PaperSizeHelper.GetPaperSize("Letter-X", null));
        }
    }
}
