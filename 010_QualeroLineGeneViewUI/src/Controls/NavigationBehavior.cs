/*
 * Two modes, Default and Select; Default is the zero value, so any new field of this type starts
 * as Default.
 */
namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// 导航行为，正常移动和选择
    /// </summary>
    public enum NavigationBehavior
    {
        Default,
        Select
    }
}
