namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// 分析原因. 服务与控制器用了不同的名字, 同一原因的名字是同一个值的别名.
    /// </summary>
    public enum AnalysisReason
    {
        /// <summary>正常 (完整) 分析, 包括 Ct 分析设置改变.</summary>
        Normal = 0,
        PcrAnalysisSettingChanged = Normal,

        /// <summary>SNP 取数循环改变.</summary>
        SnpCycleChanged = 1,
        SnpCycleSettingChanged = SnpCycleChanged,

        /// <summary>SNP 设置或阈值改变.</summary>
        SnpSettingChanged = 2,
        SnpDetectorSettingChanged = SnpSettingChanged,

        /// <summary>熔解峰阈值改变.</summary>
        MeltThresholdChanged = 3,
        MeltAnalysisSettingChanged = MeltThresholdChanged,

        /// <summary>HRM 的预熔解、后熔解区域改变.</summary>
        PrePostMeltRegionChanged = 4,
        PrePostMeltRegionSettingChanged = PrePostMeltRegionChanged,
    }
}
