namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// 非法输入处理
    /// </summary>
    public enum ValidValueResetMode
    {
        /// <summary>
        /// Out-of-range input is set to the nearest bound.
        /// </summary>
        MinOrMaxValue, // 最小值或最大值，小于范围则设为最小值，大于范围设为最大值
        LastValidValue // 设置为上次输入的合法值
    }
}
