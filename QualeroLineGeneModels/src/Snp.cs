namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 基因型. 各处用了不同的名字, 同一基因型的名字是同一个值的别名.
    /// </summary>
    [Serializable]
    public enum SnpGenotype
    {
        /// <summary>未分型.</summary>
        None = 0,

        /// <summary>无法判定.</summary>
        Undetermined = 1,

        /// <summary>等位基因 1 纯合.</summary>
        Homozygote1 = 2,
        Allele1 = Homozygote1,
        CC = Homozygote1,

        /// <summary>等位基因 2 纯合.</summary>
        Homozygote2 = 3,
        Allele2 = Homozygote2,
        TT = Homozygote2,

        /// <summary>杂合.</summary>
        Heterozygote = 4,
        Heterzygote = Heterozygote,
        Multiple = Heterozygote,
        CT = Heterozygote,

        /// <summary>无模板对照.</summary>
        NTC = 5,
    }

    /// <summary>
    /// SNP 分型所用的数据. 各处用了不同的名字, 同一含义的名字是同一个值的别名:
    /// 004 的 FamNorm 与 008 的 CT 用在同一处 (Ct 为 0 时显示 "-"), 010 设置页的 Normalized 与它同名;
    /// ManualTSV 时保存模板可带上 X/Y Ct 阈值; SnpData、EndPoint 与 Stabilized 是终点荧光.
    /// </summary>
    [Serializable]
    public enum SnpAnalysisDataKind
    {
        /// <summary>两个等位基因的 Ct 值, 按 X/Y Ct 阈值分型.</summary>
        Ct = 0,
        CT = Ct,
        CtDetection = Ct,
        FamNorm = Ct,
        Normalized = Ct,
        ManualTSV = Ct,

        /// <summary>两个等位基因在取数循环处的 (终点) 荧光, 聚类分型.</summary>
        Fluorescence = 1,
        EndPoint = Fluorescence,
        SnpData = Fluorescence,
        Stabilized = Fluorescence,
    }

    /// <summary>
    /// SNP 分析设置.
    /// </summary>
    [Serializable]
    public class SnpAnalysisSetting
    {
        public SnpAnalysisSetting()
        {
            DetectorSettings = new SnpDetectorAnalysisSettingCollection();
        }

        /// <summary>
        /// 每个检测器一个设置.
        /// </summary>
        public SnpDetectorAnalysisSettingCollection DetectorSettings { get; private set; }
    }

    /// <summary>
    /// 一个检测器的 SNP 分析设置. 等位基因 1 是检测器的第一个检测 (X 轴), 等位基因 2 是第二个 (Y 轴).
    /// </summary>
    [Serializable]
    public class SnpDetectorAnalysisSetting
    {
        public SnpDetectorAnalysisSetting()
        {
            DataKind = SnpAnalysisDataKind.Ct;
            CycleIndex = -1;
        }

        public string DetectorName { get; set; }

        public SnpAnalysisDataKind DataKind { get; set; }

        /// <summary>
        /// 取荧光的循环 (定量曲线上的序号, 从 0 开始); 小于 0 或超出曲线时取最后一个循环.
        /// </summary>
        public int CycleIndex { get; set; }

        /// <summary>
        /// 等位基因 1 的 Ct 阈值: Ct 大于 0 且不超过它才算扩增; 不大于 0 时不限.
        /// </summary>
        public double XCtThreshold { get; set; }

        /// <summary>
        /// 等位基因 2 的 Ct 阈值, 规则同 <see cref="XCtThreshold"/>.
        /// </summary>
        public double YCtThreshold { get; set; }
    }

    [Serializable]
    public class SnpDetectorAnalysisSettingCollection : List<SnpDetectorAnalysisSetting>
    {
        public SnpDetectorAnalysisSetting Find(string detectorName)
        {
            return this.FirstOrDefault(x => x.DetectorName == detectorName);
        }
    }

    /// <summary>
    /// SNP 分型结果.
    /// </summary>
    [Serializable]
    public class SnpResult
    {
        public SnpResult()
        {
            WdResults = new List<SnpWdResult>();
        }

        /// <summary>
        /// 每孔每检测器一个结果.
        /// </summary>
        public List<SnpWdResult> WdResults { get; private set; }
    }

    /// <summary>
    /// 一孔一检测器的分型结果.
    /// </summary>
    [Serializable]
    public class SnpWdResult
    {
        public SnpWdResult(int wellIndex, string detectorName)
        {
            WellIndex = wellIndex;
            DetectorName = detectorName;
            Data = new double[2];
        }

        public int WellIndex { get; private set; }

        public string DetectorName { get; private set; }

        /// <summary>
        /// Data[0] 为等位基因 1, Data[1] 为等位基因 2: Ct (0 表示没有 Ct)、荧光或熔解峰高, 由分析方式决定.
        /// </summary>
        public double[] Data { get; set; }

        public SnpGenotype Genotype { get; set; }

        /// <summary>
        /// 基因型由用户手工指定; 重新分析时保留.
        /// </summary>
        public bool IsManual { get; set; }

        public SnpWdResult DeepClone()
        {
            var result = (SnpWdResult)MemberwiseClone();
            result.Data = Data == null ? null : (double[])Data.Clone();
            return result;
        }
    }
}
