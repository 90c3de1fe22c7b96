/*
 * Defines the curve element stored in a template, with its axes, and the axis and scale types.
 * Lines is marked XmlIgnore and left out of saved templates; the caller fills it before drawing,
 * and ReportRender hands the element to RenderContext.CoordinateCurveRender as an
 * ICoordinateCurveElem.
 */
namespace Qualero.LineGene.Reports
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Xml.Serialization;

    /// <summary>
    /// 坐标曲线 (扩增, 熔解, SNP 散点); 曲线数据渲染前填入.
    /// </summary>
    public class ReportCurveElement : ReportContentElement, ICoordinateCurveElem
    {
        /// <summary>
        /// Defaults: a 400 x 250 box, X from 0 to 40 in steps of 5, and Y from 0 to 10000 in steps
        /// of 2000.
        /// </summary>
        public ReportCurveElement()
        {
            Size = new Size(400, 250);
            XAxis = new ReportAxis(0, 40, 5);
            YAxis = new ReportAxis(0, 10000, 2000);
            LegendFont = new Font(FontFamily.GenericSansSerif, 8f);
        }

        public override string Type
        {
            get { return ReportHelper.CurveTypeName; }
        }

        /// <summary>
        /// 交给值提供者的标记 (例如检测项名).
        /// </summary>
        public string Tag { get; set; }

        public ReportAxis XAxis { get; private set; }

        public ReportAxis YAxis { get; private set; }

        public Font LegendFont { get; set; }

        /// <summary>
        /// 渲染前填入的曲线, 不存入模板.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public IEnumerable<LineCurveData> Lines { get; set; }
    }

    /// <summary>
    /// 坐标轴: 标题和刻度.
    /// </summary>
    public class ReportAxis
    {
        /// <summary>
        /// Parameterless and private, so the serializer, which creates instances with non-public
        /// constructors allowed, can build an axis before filling Title and Scale.
        /// </summary>
        private ReportAxis()
        {
            Scale = new ReportAxisScale();
        }

        internal ReportAxis(double min, double max, double step)
        {
            Scale = new ReportAxisScale { Min = min, Max = max, Step = step };
        }

        public string Title { get; set; }

        public ReportAxisScale Scale { get; private set; }
    }

    /// <summary>
    /// 坐标轴刻度范围和步长.
    /// </summary>
    public class ReportAxisScale
    {
        public double Min { get; set; }

        public double Max { get; set; }

        public double Step { get; set; }
    }
}
