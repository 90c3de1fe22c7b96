namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// pcr图中孔选择模式
    /// 1.框选
    /// 2.自定义
    /// </summary>
    public enum SelectionMode
    {
        /// <summary>
        /// 矩形框选择
        /// </summary>
        RectSelect,
        /// <summary>
        /// 自定义
        /// </summary>
        CustomSelect
    }
}
