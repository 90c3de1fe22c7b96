namespace Qualero.LineGene.Reports
{
    using System.Drawing;

    /// <summary>
    /// 报告元素 (标签, 数据字段, 线, 表格, 曲线) 的基类.
    /// </summary>
    public abstract class ReportElement
    {
        /// <summary>
        /// 元素名, 在一个文档内唯一 (由 <see cref="ReportDocument.AddElement"/> 分配).
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// 设计器里的逻辑控件名; 旧模板里为 null.
        /// </summary>
        public string CtrlName { get; set; }

        /// <summary>
        /// 元素类型名, 取 ReportHelper 里的 *TypeName 常量之一.
        /// </summary>
        public abstract string Type { get; }

        /// <summary>
        /// 左上角位置 (1/100 英寸).
        /// </summary>
        public abstract Point Location { get; set; }
    }
}
