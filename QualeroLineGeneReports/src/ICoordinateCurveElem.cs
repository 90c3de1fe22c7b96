/*
 * Describes what a coordinate curve renderer reads: the curves to plot, two axes with their
 * scales, and fonts for tick labels, axis titles and legend.
 */
namespace Qualero.LineGene.Reports
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// 坐标曲线渲染器所需的内容.
    /// </summary>
    public interface ICoordinateCurveElem
    {
        IEnumerable<LineCurveData> Lines { get; }

        ReportAxis XAxis { get; }

        ReportAxis YAxis { get; }

        /// <summary>
        /// 刻度和轴标题字体.
        /// </summary>
        Font Font { get; }

        Font LegendFont { get; }
    }
}
