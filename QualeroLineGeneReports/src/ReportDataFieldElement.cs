namespace Qualero.LineGene.Reports
{
    /// <summary>
    /// 动态文字: 渲染前由 RenderContext.PrepareRender 按 <see cref="DataField"/> 取值写入 Text.
    /// </summary>
    public class ReportDataFieldElement : ReportLabelElement
    {
        public override string Type
        {
            get { return ReportHelper.DataFieldTypeName; }
        }

        /// <summary>
        /// 数据字段名 (列名或其本地化名).
        /// </summary>
        public string DataField { get; set; }
    }
}
