namespace Qualero.LineGene.Algorithms.Snp
{
    /// <summary>
    /// SNP 分析原因.
    /// </summary>
    public enum SnpAnalysisReason
    {
        /// <summary>完整分析.</summary>
        Normal = 0,

        /// <summary>取数循环改变: 重新取数再分型.</summary>
        CycleChanged = 1,

        /// <summary>设置或阈值改变: 只重新分型.</summary>
        SnpSettingChanged = 2,
    }
}
