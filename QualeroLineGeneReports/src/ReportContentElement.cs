/*
 * Base for elements drawn inside a rectangle: ReportRender zooms Location and Size into bounds,
 * clips the content to them and draws whichever of the four border flags are set, in ForeColor.
 */
namespace Qualero.LineGene.Reports
{
    using System.Drawing;

    /// <summary>
    /// 占一个矩形区域的元素: 位置, 大小, 字体, 颜色和四条边框.
    /// </summary>
    public abstract class ReportContentElement : ReportElement
    {
        /// <summary>
        /// Defaults: 100 x 20 hundredths of an inch, 9-point sans serif, black, and all borders
        /// off.
        /// </summary>
        protected ReportContentElement()
        {
            Size = new Size(100, 20);
            Font = new Font(FontFamily.GenericSansSerif, 9f);
            ForeColor = Color.Black;
        }

        public override Point Location { get; set; }

        /// <summary>
        /// 大小 (1/100 英寸).
        /// </summary>
        public Size Size { get; set; }

        public Font Font { get; set; }

        /// <summary>
        /// 文字, 表格线和边框的颜色.
        /// </summary>
        public Color ForeColor { get; set; }

        public bool LeftBorderVisible { get; set; }

        public bool TopBorderVisible { get; set; }

        public bool RightBorderVisible { get; set; }

        public bool BottomBorderVisible { get; set; }
    }
}
