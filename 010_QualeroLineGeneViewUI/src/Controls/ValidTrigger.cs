namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// 文本框合法值发生改变的触发方式
    /// </summary>
    public enum ValidTrigger
    {
        /// <summary>
        /// Checks the value whenever the property changes.
        /// </summary>
        propertyChanged, // 属性值发生改变，text，foreground
        lostFocus // 失去焦点
    }
}
