namespace Qualero.LineGene.Reports
{
    using System;
    using System.Drawing;

    /// <summary>
    /// 渲染环境: 目标 Graphics 和调用方挂入的钩子.
    /// </summary>
    public class RenderContext
    {
        internal RenderContext()
        {
            CoordinateCurveRender = (renderContext, curveElem, bounds) =>
            {
                new DefaultCoordinateCurveRender(renderContext, false).Render(curveElem, bounds);
            };
        }

        /// <summary>
        /// 当前绘制的目标; 每次 ReportRender.Render 时设置.
        /// </summary>
        public Graphics Graphics { get; internal set; }

        /// <summary>
        /// 每个元素绘制前调用: (元素, 元素缩放后的大小). 用来填入数据字段, 表格数据和曲线.
        /// </summary>
        public Action<ReportElement, Size> PrepareRender { get; set; }

        /// <summary>
        /// (元素类型名, 元素缩放后的位置) → 加到位置上的偏移. 为 null 时不偏移.
        /// </summary>
        public Func<string, Point, Point> OffsetProvider { get; set; }

        /// <summary>
        /// 在给定矩形里画坐标曲线; 默认用 DefaultCoordinateCurveRender (非熔解).
        /// </summary>
        public Action<RenderContext, ICoordinateCurveElem, Rectangle> CoordinateCurveRender { get; set; }

        /// <summary>
        /// 模板单位 (1/100 英寸) → 绘制单位. 为 null 时不变.
        /// </summary>
        public Func<int, int> ZoomScale { get; set; }

        public int Zoom(int value)
        {
            return ZoomScale == null ? value : ZoomScale(value);
        }
    }
}
