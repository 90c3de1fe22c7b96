namespace Qualero.LineGene.View.Models
{
    using System;

    /// <summary>
    /// 分析设置的类别 (可组合: 记录哪些设置改过).
    /// </summary>
    [Flags]
    public enum AnalysisSettingCategory
    {
        CT = 1,
        Melt = 2,
        Snp = 4,
        SnP = Snp,
    }
}
