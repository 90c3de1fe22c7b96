namespace Qualero.LineGene.View.Models
{
    /// <summary>
    /// 扩增曲线的纵轴: 线性或对数.
    /// </summary>
    public enum AmpGraphType
    {
        Linear = 0,
        Log = 1,
    }

    /// <summary>
    /// RQ 曲线的纵轴: 线性或对数.
    /// </summary>
    public enum RqGraphType
    {
        Linear = 0,
        Log = 1,
    }

    /// <summary>
    /// RQ 图的画法: 对数刻度, 或单个检测器按样本分组.
    /// </summary>
    public enum RqPlotType
    {
        Log = 0,
        SingleDetector = 1,
    }
}
