/*
 * Holds one experiment's analysis: its settings, its result collections and the analyzed
 * quantification curves keyed by (channel, well). AnalysisInfo's constructor creates empty
 * setting, result and curve containers, so these start non-null, while QcSetting starts null.
 * AnalysisResult gathers per-well Ct results, per-sample replicate summaries, standard curves and
 * imported-standard pseudo-well results, together with melt, SNP, RQ and HRM results. Lookups are
 * linear scans that return the first match or null.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 实验的分析: 设置、结果与分析后的定量曲线.
    /// </summary>
    [Serializable]
    public class AnalysisInfo
    {
        public AnalysisInfo()
        {
            Setting = new AnalysisSetting();
            Result = new AnalysisResult();
            CtData = new CtData();
        }

        public AnalysisSetting Setting { get; set; }

        public AnalysisResult Result { get; set; }

        public CtData CtData { get; set; }

        public bool IsNeedAnalyzeAgain { get; set; }

        /// <summary>
        /// 实验使用的质控设置; 为 null 时使用配置文件或默认设置.
        /// </summary>
        public QcSetting QcSetting { get; set; }
    }

    /// <summary>
    /// 分析后的定量曲线, 按 (通道, 孔) 保存.
    /// </summary>
    [Serializable]
    public class CtData
    {
        public CtData()
        {
            Intensities = new Dictionary<int, double[]>();
        }

        public Dictionary<int, double[]> Intensities { get; private set; }

        public static int GetKey(int channelIndex, int wellIndex)
        {
            // The channel goes in the high bits and the well in the low 16 bits. For example,
            // channel 2 and well 5 give (2 << 16) | 5 = 131077. Keys stay distinct only for wells
            // in 0..65535.
            return (channelIndex << 16) | wellIndex;
        }

        public double[] GetIntensities(int channelIndex, int wellIndex)
        {
            double[] data;
            // Returns null when nothing was stored for that pair.
            return Intensities.TryGetValue(GetKey(channelIndex, wellIndex), out data) ? data : null;
        }

        public void SetIntensities(int channelIndex, int wellIndex, double[] data)
        {
            // Replaces any existing entry and stores the caller's array itself.
            Intensities[GetKey(channelIndex, wellIndex)] = data;
        }
    }

    /// <summary>
    /// 分析结果.
    /// </summary>
    [Serializable]
    public class AnalysisResult
    {
        public AnalysisResult()
        {
            WcResults = new CtWcResultCollection();
            ScResults = new CtScResultCollection();
            StandardResults = new StdCurveResultCollection();
            ExWcResults = new CtWcResultCollection();
            MeltResult = new MeltResult();
            SnpResult = new SnpResult();
            RqResult = new RqResult();
            HRMResult = new HRMResult();
        }

        /// <summary>
        /// 每孔每通道的 Ct 结果.
        /// </summary>
        public CtWcResultCollection WcResults { get; private set; }

        /// <summary>
        /// 每个样本每个检测的汇总结果.
        /// </summary>
        public CtScResultCollection ScResults { get; private set; }

        /// <summary>
        /// 每个检测的标准曲线.
        /// </summary>
        public StdCurveResultCollection StandardResults { get; private set; }

        /// <summary>
        /// 导入的标准品曲线 (伪孔) 的结果.
        /// </summary>
        public CtWcResultCollection ExWcResults { get; private set; }

        public MeltResult MeltResult { get; set; }

        public SnpResult SnpResult { get; set; }

        public RqResult RqResult { get; set; }

        public HRMResult HRMResult { get; set; }

        public CtWcResult GetWcResult(int wellIndex, int channelIndex)
        {
            // Linear scan; if duplicates exist, the first one wins, and null is returned when
            // there is no match.
            return WcResults.FirstOrDefault(x => x.WellIndex == wellIndex && x.ChannelIndex == channelIndex);
        }

        public void ClearCtResult()
        {
            // Clears only the Ct-related collections; the melt, SNP, RQ and HRM results are kept.
            WcResults.Clear();
            ScResults.Clear();
            StandardResults.Clear();
            ExWcResults.Clear();
        }
    }

    /// <summary>
    /// 分析中的孔: 孔序号与拟合曲线.
    /// </summary>
    [Serializable]
    public class AnalyzedWell
    {
        public AnalyzedWell(int wellIndex)
        {
            WellIndex = wellIndex;
        }

        public int WellIndex { get; private set; }

        public FittedCurve FittedCurve { get; set; }
    }

    [Serializable]
    public class FittedCurve
    {
        public FittedCurveType CurveType { get; set; }

        public double Efficiency { get; set; }

        public double[] Coefficients { get; set; }
    }

    /// <summary>
    /// 一孔一通道的 Ct 结果.
    /// </summary>
    [Serializable]
    public class CtWcResult
    {
        public CtWcResult(int wellIndex, int channelIndex)
        {
            // The well index is stored as a short, so it must fit in that range. Note that the
            // parameter order here is well first, then channel.
            WellIndex = (short)wellIndex;
            ChannelIndex = channelIndex;
        }

        public short WellIndex { get; set; }

        public int ChannelIndex { get; private set; }

        public string DetectorName { get; set; }

        public string SampleId { get; set; }

        public AssayTaskType TaskType { get; set; }

        /// <summary>
        /// Ct 值; 0 表示没有 Ct.
        /// </summary>
        public double Ct { get; set; }

        public double Concentration { get; set; }

        public double KnownConcentration { get; set; }

        public FittedCurve FittedCurve { get; set; }

        public CtWcResult DeepClone()
        {
            // MemberwiseClone copies fields only, so the copy shares the same FittedCurve object
            // as the original.
            return (CtWcResult)MemberwiseClone();
        }
    }

    [Serializable]
    public class CtWcResultCollection : List<CtWcResult>
    {
    }

    /// <summary>
    /// 一个样本一个检测的复孔汇总结果.
    /// </summary>
    [Serializable]
    public class CtScResult
    {
        public CtScResult(string sampleId, Assay assay, AssayTaskType taskType)
        {
            SampleId = sampleId;
            // The assay and its Detector must be non-null. The channel is stored as a byte.
            DetectorName = assay.Detector.Name;
            AssayName = assay.Name;
            ChannelIndex = assay.ChannelIndex;
            TaskType = taskType;
        }

        public string SampleId { get; private set; }

        public string DetectorName { get; private set; }

        public string AssayName { get; private set; }

        public byte ChannelIndex { get; private set; }

        public AssayTaskType TaskType { get; private set; }

        public double CtMean { get; set; }

        public double CtSD { get; set; }

        public double ConcentrationMean { get; set; }

        public double ConcentrationSD { get; set; }

        /// <summary>
        /// 样本值 (复孔浓度的中位数).
        /// </summary>
        public double SampleValue { get; set; }
    }

    [Serializable]
    public class CtScResultCollection : List<CtScResult>
    {
        public CtScResult Find(string sampleId, AssayTask assayTask)
        {
            return Find(sampleId, assayTask.Assay, assayTask.TaskType);
        }

        public CtScResult Find(string sampleId, Assay assay, AssayTaskType taskType)
        {
            // Matches on sample, detector name, channel and task type, but not on assay name;
            // returns the first match or null.
            return this.FirstOrDefault(x => x.SampleId == sampleId && x.DetectorName == assay.Detector.Name
                && x.ChannelIndex == assay.ChannelIndex && x.TaskType == taskType);
        }
    }

    /// <summary>
    /// 一个检测的标准曲线: Ct = Slope * lg(浓度) + Intercept.
    /// </summary>
    [Serializable]
    public class StdCurveResult
    {
        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public double Slope { get; set; }

        public double Intercept { get; set; }

        public double RSquare { get; set; }

        public double Efficiency { get; set; }

        public int NumberOfValidStandard { get; set; }
    }

    [Serializable]
    public class StdCurveResultCollection : List<StdCurveResult>
    {
    }

    /// <summary>
    /// 熔解分析结果.
    /// </summary>
    [Serializable]
    public class MeltResult
    {
        public MeltResult()
        {
            AssayResults = new List<MeltAssayResult>();
        }

        public List<MeltAssayResult> AssayResults { get; private set; }
    }

    [Serializable]
    public class MeltAssayResult
    {
        public MeltAssayResult()
        {
            WcResults = new List<MeltWcResult>();
        }

        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public double PeakThreshold { get; set; }

        public List<MeltWcResult> WcResults { get; private set; }
    }

    /// <summary>
    /// 一孔的熔解结果: 平滑后的荧光、导数曲线与峰.
    /// </summary>
    [Serializable]
    public class MeltWcResult
    {
        /// <summary>
        /// Parameters are channel first, then well, which is the reverse of the CtWcResult
        /// constructor.
        /// </summary>
        public MeltWcResult(int channelIndex, short wellIndex)
        {
            ChannelIndex = channelIndex;
            WellIndex = wellIndex;
        }

        public int ChannelIndex { get; private set; }

        public short WellIndex { get; private set; }

        public double[] Intensities { get; set; }

        public double[] Derivatives { get; set; }

        public double StartTemp { get; set; }

        public double EndTemp { get; set; }

        public MeltPeakInfo[] Peaks { get; set; }

        public double ValidPeakCount { get; set; }
    }

    [Serializable]
    public class MeltPeakInfo
    {
        public double Temp { get; set; }

        public double Derivative { get; set; }
    }
}
