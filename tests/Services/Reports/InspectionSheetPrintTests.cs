/*
 * Prints inspection sheets and checks the rendered pages pixel by pixel. Each test builds an
 * experiment and a template with ReportExperiments. Print stores the template and returns one
 * bitmap per printed page. The checks count pages, count grid lines on a vertical scan through the
 * result table, and find curves, squares and peaks by exact colour matches inside the curve area.
 * The melt test also sets the global AppHelper.IsMeltReport flag.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// 打印检测单 (InspectionSheetHelper.Print): 预览对话框里的打印文档印成图像, 按画出的内容检查:
    /// 页数, 表格行数, 曲线和点.
    /// </summary>
    [Collection(ReportCollection.Name)]
    public class InspectionSheetPrintTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the environment is initialised before
        /// each one.
        /// </summary>
        public InspectionSheetPrintTests()
        {
            ReportTestEnvironment.Init();
        }

        /// <summary>
        /// Clears the report folder for this report type, saves the template as "sheet", and passes
        /// that same name to Print.
        /// </summary>
        private static List<Bitmap> Print(Experiment exper, ReportType reportType, ReportDocument template)
        {
            ReportTestEnvironment.ClearReportDir(reportType);
            ReportTestEnvironment.SaveTemplate(reportType, "sheet", template);
            return ReportTestEnvironment.PrintAndCapture(() => InspectionSheetHelper.Print(exper, "sheet", true, reportType));
        }

        /// <summary>
        /// Counts horizontal lines crossing a vertical scan 3 px inside the table's left edge, from
        /// 2 px above its top down to its bottom. offsetY moves the scan down to a later sheet on
        /// the same page.
        /// </summary>
        private static int TableLines(Bitmap page, int offsetY)
        {
            Rectangle table = ReportExperiments.TableBounds;
            return ReportTestEnvironment.CountHorizontalLines(page, table.Left + 3, table.Top + offsetY - 2, table.Bottom + offsetY);
        }

        [Fact]
        public void AbsoluteReportPrintsASheetPerSampleWithItsResultsAndAmplificationCurves()
        {
            Experiment exper = ReportExperiments.CreateAbsolute(3);
            ReportDocument template = ReportExperiments.CreateTemplate(PaperNames.NineUp, KnownColumns.Assay, KnownColumns.CalculatedConcentration, KnownColumns.AqConclusion);

            List<Bitmap> pages = Print(exper, ReportType.Absolute, template);

            // A4 with a NineUp template: one sheet per portrait page, one sheet per sample.
            Assert.Equal(3, pages.Count);
            Rectangle curve = ReportExperiments.CurveBounds(PaperNames.NineUp);
            foreach (Bitmap page in pages)
            {
                Assert.True(page.Height > page.Width);
                // More than 20 dark pixels in a 300 × 30 box at the text location show that text
                // was drawn there.
                Assert.True(ReportTestEnvironment.CountPixels(page, new Rectangle(ReportExperiments.TextLocation, new Size(300, 30)), ReportTestEnvironment.IsDark) > 20);
                // Header and one row per assay (IC, HBV-DNA): four horizontal grid lines.
                Assert.Equal(4, TableLines(page, 0));
                // The target curve (red) runs on the baseline in the early cycles and rises well above
                // it in the late ones, above the IC curve (black, plateau 300).
                int early = curve.Left + curve.Width / 4;
                // These columns lie a quarter and 85% of the way across the curve area. FirstY
                // gives the topmost pixel of the exact colour, so a smaller y means a higher point
                // on the curve.
                int late = curve.Left + curve.Width * 85 / 100;
                int earlyRed = FirstY(page, early, curve, Color.Red);
                int lateRed = FirstY(page, late, curve, Color.Red);
                int lateBlack = FirstY(page, late, curve, Color.Black);
                // earlyRed below curve.Bottom shows the red curve was found at all, since FirstY
                // returns int.MaxValue otherwise. lateRed must be more than 150 px higher than
                // earlyRed.
                Assert.True(earlyRed < curve.Bottom && lateRed < earlyRed - 150, earlyRed + " " + lateRed);
                // The black curve at the late column must lie between the two red points: below
                // the late red point and above the early one.
                Assert.True(lateBlack > lateRed && lateBlack < earlyRed, lateBlack.ToString());
            }
        }

        [Fact]
        public void SnpReportDrawsTheGenotypeCentresAndTheCurrentSample()
        {
            Experiment exper = ReportExperiments.CreateSnp();
            ReportDocument template = ReportExperiments.CreateTemplate(PaperNames.NineUp);

            List<Bitmap> pages = Print(exper, ReportType.Snp, template);

            // Only P1 (homozygote 1) and P3 (homozygote 2) are printed.
            Assert.Equal(2, pages.Count);
            Rectangle curve = ReportExperiments.CurveBounds(PaperNames.NineUp);
            // Centre of the curve area, used to tell which quadrant the sample is in; y grows
            // downwards on the bitmap.
            Point centre = new Point(curve.Left + curve.Width / 2, curve.Top + curve.Height / 2);
            // Expected ring colour of the current sample on page 0 and page 1, in that order.
            Color[] sampleColors = { Color.Blue, Color.Red };
            for (int i = 0; i < pages.Count; i++)
            {
                Bitmap page = pages[i];
                // Rings in all three genotype colours (legend and points) ...
                foreach (Color color in new[] { Color.Blue, Color.Red, Color.Green })
                {
                    Assert.True(ReportTestEnvironment.CountPixels(page, curve, ReportTestEnvironment.Is(color)) > 40, color.Name);
                }
                // ... the legend's 6×6 square and the current sample's 4×4 square in its genotype's ring.
                List<Point> squares = ReportTestEnvironment.FindSquares(page, curve, Color.Black, 4);
                // The 4 px search returns two corners, one of which belongs to the legend square
                // that the 6 px search finds on its own. Removing it leaves the sample's square.
                List<Point> legend = ReportTestEnvironment.FindSquares(page, curve, Color.Black, 6);
                Assert.Equal(2, squares.Count);
                Assert.Equal(1, legend.Count);
                Point corner = squares.Except(legend).Single();
                // The square's corner plus half its 4 px side gives the sample's centre. The ring
                // is then checked in a 12 × 12 box around that centre.
                Point sample = new Point(corner.X + 2, corner.Y + 2);
                Rectangle ring = new Rectangle(sample.X - 6, sample.Y - 6, 12, 12);
                Assert.True(ReportTestEnvironment.CountPixels(page, ring, ReportTestEnvironment.Is(sampleColors[i])) > 8);
                if (i == 0)
                {
                    // Allele 1 high, allele 2 low: right and low.
                    Assert.True(sample.X > centre.X && sample.Y > centre.Y);
                }
                else
                {
                    Assert.True(sample.X < centre.X && sample.Y < centre.Y);
                }
            }
        }

        [Fact]
        public void MeltReportDrawsTheMeltPeaksAndARowPerAssay()
        {
            Experiment exper = ReportExperiments.CreateMelt(new[] { 82.0 }, new[] { 73.0 });
            ReportDocument template = ReportExperiments.CreateTemplate(PaperNames.NineUp, KnownColumns.Assay, KnownColumns.MeltResult, KnownColumns.MeltConclusion);
            // Global flag set before printing; this test does not reset it afterwards.
            AppHelper.IsMeltReport = true;

            List<Bitmap> pages = Print(exper, ReportType.Melt, template);

            Assert.Equal(2, pages.Count);
            Rectangle curve = ReportExperiments.CurveBounds(PaperNames.NineUp);
            // Inside the plot, away from the axes, their labels and the legend.
            Rectangle plot = new Rectangle(curve.Left + 80, curve.Top, curve.Width - 160, curve.Height - 50);
            int[] peakX = new int[pages.Count];
            for (int i = 0; i < pages.Count; i++)
            {
                // Three grid lines: the header and a single assay row, compared with four lines
                // for the two assays of the absolute report.
                Assert.Equal(3, TableLines(pages[i], 0));
                // TopMost scans rows from the top, left to right, so it returns the highest black
                // pixel in the plot. That pixel is taken as the peak and must lie in the upper
                // half.
                Point top = TopMost(pages[i], plot, Color.Black);
                Assert.True(top.Y < plot.Top + plot.Height / 2, top.ToString());
                peakX[i] = top.X;
            }
            // The 82 °C peak lies 9 °C right of the 73 °C one.
            Assert.True(peakX[0] - peakX[1] > 50);
        }

        /// <summary>
        /// 在 x 列上自上而下第一个 color 像素的 y; 没有时为 int.MaxValue.
        /// </summary>
        private static int FirstY(Bitmap page, int x, Rectangle rect, Color color)
        {
            // Compares exact ARGB values, so anti-aliased or blended pixels of a near colour do
            // not count.
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                if (page.GetPixel(x, y).ToArgb() == color.ToArgb())
                {
                    return y;
                }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Returns the first pixel of the exact colour in row order from the top, or (-1,
        /// int.MaxValue) when there is none. That fallback fails any check that the point is high
        /// enough.
        /// </summary>
        private static Point TopMost(Bitmap page, Rectangle rect, Color color)
        {
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    if (page.GetPixel(x, y).ToArgb() == color.ToArgb())
                    {
                        return new Point(x, y);
                    }
                }
            }
            return new Point(-1, int.MaxValue);
        }

        [Fact]
        public void FourUpTemplatePrintsTwoSheetsPerA4PageSpreadOverThePage()
        {
            Experiment exper = ReportExperiments.CreateAbsolute(3);
            ReportDocument template = ReportExperiments.CreateTemplate(PaperNames.FourUp, KnownColumns.Assay, KnownColumns.AqConclusion);

            List<Bitmap> pages = Print(exper, ReportType.Absolute, template);

            Assert.Equal(2, pages.Count);
            // The second sheet starts a sheet height plus the page's spare height lower: 560 + (1169 - 2 × 560).
            int second = 560 + (pages[0].Height - 2 * 560);
            Assert.Equal(4, TableLines(pages[0], 0));
            Assert.Equal(4, TableLines(pages[0], second));
            Assert.Equal(4, TableLines(pages[1], 0));
            // Three samples at two sheets per page leave only one sheet on the second page, so no
            // grid lines are found at the lower position.
            Assert.Equal(0, TableLines(pages[1], second));
        }
    }
}
