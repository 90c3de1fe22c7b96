namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// HRM 分析设置: 各检测的预熔解/后熔解区域、做 HRM 分析的熔解阶段与差异曲线的参考孔.
    /// </summary>
    [Serializable]
    public class HRMAnalysisSetting
    {
        public HRMAnalysisSetting()
        {
            HRMAssaySettings = new HRMAssayAnalysisSettingCollection();
            HRMUsedStageIndex = -1;
            ReferenceWellIndex = -1;
        }

        public HRMAssayAnalysisSettingCollection HRMAssaySettings { get; set; }

        /// <summary>
        /// 做 HRM 分析的阶段序号; 不是熔解阶段时 (如 -1) 用熔解分析的阶段或第一个熔解阶段.
        /// </summary>
        public int HRMUsedStageIndex { get; set; }

        /// <summary>
        /// 差异曲线的参考孔序号; 小于 0 或该孔在检测中没有熔解信号时, 由分析选最常见基因型中的一孔.
        /// </summary>
        public int ReferenceWellIndex { get; set; }
    }

    /// <summary>
    /// 一个检测的 HRM 设置: 预熔解与后熔解区域 (温度, °C).
    /// 区域的起止都为 0 时表示未设置, 分析时取温度范围的前、后 10 % 并写回.
    /// </summary>
    [Serializable]
    public class HRMAssayAnalysisSetting
    {
        public string DetectorName { get; set; }

        /// <summary>
        /// 通道序号, 从 0 开始.
        /// </summary>
        public int ChannelIndex { get; set; }

        public string AssayName { get; set; }

        public Assay Assay { get; set; }

        /// <summary>
        /// 当前区域已用于 HRM 结果. 用户拖动区域边界时置为 false, 分析按新区域重算后置为 true.
        /// </summary>
        public bool Used { get; set; }

        public double PreMeltStart { get; set; }

        public double PreMeltStop { get; set; }

        public double PostMeltStart { get; set; }

        public double PostMeltStop { get; set; }
    }

    [Serializable]
    public class HRMAssayAnalysisSettingCollection : List<HRMAssayAnalysisSetting>
    {
    }

    /// <summary>
    /// HRM 分析结果.
    /// </summary>
    [Serializable]
    public class HRMResult
    {
        public HRMResult()
        {
            AssayResults = new HRMAssayResultCollection();
        }

        public HRMAssayResultCollection AssayResults { get; private set; }
    }

    [Serializable]
    public class HRMAssayResultCollection : List<HRMAssayResult>
    {
        /// <summary>
        /// 按检测器名称与通道 (从 0 开始) 查找; 找不到时为 null.
        /// </summary>
        public HRMAssayResult Find(string detectorName, int channelIndex)
        {
            return this.FirstOrDefault(x => x.DetectorName == detectorName && x.ChannelIndex == channelIndex);
        }
    }

    /// <summary>
    /// 一个检测的 HRM 结果: 用到该检测的每孔一项.
    /// </summary>
    [Serializable]
    public class HRMAssayResult
    {
        public HRMAssayResult()
        {
            HRMWcResults = new List<HRMWcResult>();
        }

        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public List<HRMWcResult> HRMWcResults { get; private set; }
    }

    /// <summary>
    /// 一孔一通道的 HRM 结果. 三条曲线按温度升序, 长度相同.
    /// </summary>
    [Serializable]
    public class HRMWcResult
    {
        public HRMWcResult(int channelIndex, short wellIndex)
        {
            ChannelIndex = channelIndex;
            WellIndex = wellIndex;
        }

        public int ChannelIndex { get; private set; }

        public short WellIndex { get; private set; }

        /// <summary>
        /// 温度 (°C), 升序.
        /// </summary>
        public double[] TempData { get; set; }

        /// <summary>
        /// 归一化荧光: 预熔解区域的均值为 100, 后熔解区域的均值为 0; 没有熔解信号的孔全为 0.
        /// </summary>
        public double[] AlignedData { get; set; }

        /// <summary>
        /// 与参考孔归一化荧光之差; 没有熔解信号或没有参考孔时为 null.
        /// </summary>
        public double[] DifferenceData { get; set; }

        public SnpGenotype Genotype { get; set; }
    }
}
