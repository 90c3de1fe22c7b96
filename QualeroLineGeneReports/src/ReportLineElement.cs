/*
 * Describes a straight line by two endpoints in template units; ReportRender zooms each endpoint
 * and draws the line without clipping or borders.
 */
namespace Qualero.LineGene.Reports
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Xml.Serialization;

    /// <summary>
    /// 直线, 由两个端点 (X1, Y1) - (X2, Y2) 给出.
    /// </summary>
    public class ReportLineElement : ReportElement
    {
        public ReportLineElement()
        {
            LineColor = Color.Black;
            LineWidth = 1;
        }

        public override string Type
        {
            get { return ReportHelper.LineTypeName; }
        }

        public int X1 { get; set; }

        public int Y1 { get; set; }

        public int X2 { get; set; }

        public int Y2 { get; set; }

        public Color LineColor { get; set; }

        public int LineWidth { get; set; }

        /// <summary>
        /// 两端点的最小 X 和最小 Y; 设置时整条线平移, 长度和方向不变.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public override Point Location
        {
            // Example: X1=50, Y1=5, X2=10, Y2=30 gives Location (10,5); setting (20,5) shifts by
            // dx=10 to X1=60 and X2=20, leaving Y unchanged.
            get { return new Point(Math.Min(X1, X2), Math.Min(Y1, Y2)); }
            set
            {
                // Location is marked XmlIgnore, so only the four endpoints are saved and loading
                // never goes through this setter.
                Point old = Location;
                int dx = value.X - old.X;
                int dy = value.Y - old.Y;
                X1 += dx;
                X2 += dx;
                Y1 += dy;
                Y2 += dy;
            }
        }
    }
}
