/*
 * Holds one plotted series as an array of points, plus the pen colour, dash style, width and
 * legend text used to draw it; Tag carries caller data alongside.
 */
namespace Qualero.LineGene.Reports
{
    using System.Drawing;
    using System.Drawing.Drawing2D;

    /// <summary>
    /// 一条曲线 (或只有一个点的散点).
    /// </summary>
    public class LineCurveData
    {
        public LineCurveData()
        {
            Points = new PointF[0];
            LineColor = Color.Black;
            LineStyle = DashStyle.Solid;
            LineWidth = 1f;
        }

        /// <summary>
        /// 只有一个点的散点.
        /// </summary>
        public LineCurveData(PointF point)
            : this()
        {
            // Chains to the default constructor first, so a single-point series still gets black,
            // solid and width 1 before its one-element array replaces the empty one.
            Points = new PointF[] { point };
        }

        public PointF[] Points { get; set; }

        /// <summary>
        /// 调用方附带的数据 (例如 SNP 的分型结果).
        /// </summary>
        public object Tag { get; set; }

        public Color LineColor { get; set; }

        public DashStyle LineStyle { get; set; }

        public float LineWidth { get; set; }

        /// <summary>
        /// 图例文字; 为空时不进图例.
        /// </summary>
        public string Legend { get; set; }
    }
}
