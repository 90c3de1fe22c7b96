/*
 * Defines an experiment's analysis settings: Ct settings with per-assay thresholds and baselines,
 * standard curves (which may be imported from another experiment), melt peaks, and SNP, RQ and HRM
 * settings. AnalysisSetting builds every sub-setting in its constructor. DeepClone copies the
 * whole object graph through BinaryFormatter, so every type reachable from it must be
 * serializable. ImportedStdCurveSetting maps imported standard curves to pseudo-well numbers and
 * back. GetExWellIndex and GetImportedStdCurve walk UsedAssays in the same order and both skip
 * entries with no valid imported assay, which keeps the two consistent.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 实验的分析设置.
    /// </summary>
    [Serializable]
    public class AnalysisSetting
    {
        public AnalysisSetting()
        {
            CtSetting = new CtAnalysisSetting();
            StdCurveSetting = new StandardCurveSetting();
            MeltSetting = new MeltAnalysisSetting();
            SnpSetting = new SnpAnalysisSetting();
            RqSetting = new RqAnalysisSetting();
            HRMSetting = new HRMAnalysisSetting();
        }

        public CtAnalysisSetting CtSetting { get; set; }

        public StandardCurveSetting StdCurveSetting { get; set; }

        public MeltAnalysisSetting MeltSetting { get; set; }

        public SnpAnalysisSetting SnpSetting { get; set; }

        public RqAnalysisSetting RqSetting { get; set; }

        public HRMAnalysisSetting HRMSetting { get; set; }

        /// <summary>
        /// 完整复制 (序列化后再读回).
        /// </summary>
        public AnalysisSetting DeepClone()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, this);
                // The stream is rewound after writing; otherwise Deserialize would start reading
                // at the end.
                stream.Position = 0;
                return (AnalysisSetting)formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// Ct 分析设置.
    /// </summary>
    [Serializable]
    public class CtAnalysisSetting
    {
        public CtAnalysisSetting()
        {
            AlgorithmName = "Linreg";
            QuanCurveAlgorithmName = "Absolute";
            IsSCurveFittingEnabled = true;
            // Starts as an empty array rather than null, so callers can enumerate it without a
            // null check.
            UsedStages = new int[0];
            AssaySettings = new CtAssayAnalysisSettingCollection();
        }

        public string AlgorithmName { get; set; }

        /// <summary>
        /// 定量曲线算法: "Absolute" 或 "Relative".
        /// </summary>
        public string QuanCurveAlgorithmName { get; set; }

        public bool IsSCurveFittingEnabled { get; set; }

        /// <summary>
        /// 参与 Ct 分析的阶段序号.
        /// </summary>
        public int[] UsedStages { get; set; }

        public CtAssayAnalysisSettingCollection AssaySettings { get; set; }

        /// <summary>
        /// 参与分析的步骤; -1 表示扫描步骤.
        /// </summary>
        public int UsedStep { get; set; }

        /// <summary>
        /// 阳性判读.
        /// </summary>
        public bool IsPCJudge { get; set; }

        /// <summary>
        /// 显示低于阈值的数据.
        /// </summary>
        public bool IsShowBelowThreshold { get; set; }

        /// <summary>
        /// 默认的阴性判定设置.
        /// </summary>
        public NegativeJudgementSetting DefaultNegativeJudgementSetting { get; set; }
    }

    /// <summary>
    /// 一个检测的 Ct 分析设置: 阈值与基线.
    /// </summary>
    [Serializable]
    public class CtAssayAnalysisSetting
    {
        public CtAssayAnalysisSetting()
        {
            // By default both the threshold and the baseline are automatic, and the baseline spans
            // cycles 3 to 15.
            AutomaticThreshold = true;
            AutomaticBaseline = true;
            BaselineStart = 3;
            BaselineEnd = 15;
            WellSettings = new List<WellBaselineSetting>();
        }

        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public string AssayName { get; set; }

        /// <summary>
        /// 设置所属的检测.
        /// </summary>
        public Assay Assay { get; set; }

        public double Threshold { get; set; }

        public bool AutomaticThreshold { get; set; }

        public bool AutomaticBaseline { get; set; }

        /// <summary>
        /// 基线起始循环 (从 1 开始).
        /// </summary>
        public int BaselineStart { get; set; }

        public int BaselineEnd { get; set; }

        /// <summary>
        /// 噪声 (SD) 阈值, 由曲线分析得出.
        /// </summary>
        public double SDThreshold { get; set; }

        /// <summary>
        /// Only the list's contents can change; the list object itself stays the one created in the
        /// constructor.
        /// </summary>
        public IList<WellBaselineSetting> WellSettings { get; private set; }
    }

    [Serializable]
    public class CtAssayAnalysisSettingCollection : List<CtAssayAnalysisSetting>
    {
    }

    /// <summary>
    /// 单孔基线设置.
    /// </summary>
    [Serializable]
    public class WellBaselineSetting
    {
        public WellBaselineSetting()
        {
            // A new well setting defers to the detector-level baseline until UseDetectorSetting is
            // cleared.
            UseDetectorSetting = true;
        }

        public int WellIndex { get; set; }

        public bool UseDetectorSetting { get; set; }

        public bool AutomaticBaseline { get; set; }

        public int BaselineStart { get; set; }

        public int BaselineEnd { get; set; }
    }

    /// <summary>
    /// 标准曲线设置 (可使用从其他实验导入的标准曲线).
    /// </summary>
    [Serializable]
    public class StandardCurveSetting
    {
        public StandardCurveSetting()
        {
            ImportedSetting = new ImportedStdCurveSetting();
        }

        public bool IsUsedImportedSetting { get; set; }

        public ImportedStdCurveSetting ImportedSetting { get; set; }

        /// <summary>
        /// 不再使用导入的标准曲线.
        /// </summary>
        public void ClearImportedSetting()
        {
            IsUsedImportedSetting = false;
            // A fresh empty object replaces the old one, so its imported assays, used assays and
            // file name are all dropped.
            ImportedSetting = new ImportedStdCurveSetting();
        }
    }

    /// <summary>
    /// 从其他实验导入的标准曲线.
    /// 用到的标准品曲线在分析时是孔之外的伪孔: 按 UsedAssays 的顺序, 每个用到的导入检测的各条曲线依次编号 (从 0 开始).
    /// </summary>
    [Serializable]
    public class ImportedStdCurveSetting
    {
        public ImportedStdCurveSetting()
        {
            ImportedAssays = new List<ImportedStdCurveAssay>();
            UsedAssays = new List<ImportedStdCurveUsedAssay>();
        }

        public string ExperimentName { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// 导入的各检测及其标准品曲线.
        /// </summary>
        public List<ImportedStdCurveAssay> ImportedAssays { get; private set; }

        /// <summary>
        /// 本实验各检测使用的导入检测.
        /// </summary>
        public List<ImportedStdCurveUsedAssay> UsedAssays { get; private set; }

        /// <summary>
        /// 使用的导入检测; 没有使用时为 null.
        /// </summary>
        public ImportedStdCurveAssay GetImportedAssay(ImportedStdCurveUsedAssay usedAssay)
        {
            int id = usedAssay.ImportedAssayId;
            // Any id outside 0..ImportedAssays.Count-1, such as -1, yields null.
            return id >= 0 && id < ImportedAssays.Count ? ImportedAssays[id] : null;
        }

        /// <summary>
        /// 一个用到的检测的一条曲线的伪孔序号.
        /// </summary>
        public int GetExWellIndex(ImportedStdCurveUsedAssay usedAssay, ImportedStdCurveItem curve)
        {
            // Suppose UsedAssays is A (3 curves), B (invalid id) and C (2 curves). Curve 1 of C
            // gets 3 + 1 = 4, because B is skipped. The curve must belong to that assay's Curves
            // list.
            int exIndex = 0;
            foreach (ImportedStdCurveUsedAssay used in UsedAssays)
            {
                ImportedStdCurveAssay assay = GetImportedAssay(used);
                if (assay == null)
                    continue;
                // This comparison uses the reference of the entry, so the argument must be the
                // same object held in UsedAssays.
                if (used == usedAssay)
                    return exIndex + assay.Curves.IndexOf(curve);
                exIndex += assay.Curves.Count;
            }
            // -1 is returned when usedAssay is not in UsedAssays or has no valid imported assay.
            return -1;
        }

        /// <summary>
        /// 伪孔序号对应的曲线 (GetExWellIndex 的逆).
        /// </summary>
        public ImportedStdCurveItem GetImportedStdCurve(int exIndex)
        {
            foreach (ImportedStdCurveUsedAssay used in UsedAssays)
            {
                ImportedStdCurveAssay assay = GetImportedAssay(used);
                if (assay == null)
                    continue;
                // Counts down through each used assay's curves. With the example above, 4 passes A
                // (4 - 3 = 1), skips B, and returns C.Curves[1].
                if (exIndex < assay.Curves.Count)
                    return assay.Curves[exIndex];
                exIndex -= assay.Curves.Count;
            }
            return null;
        }

        /// <summary>
        /// 导入曲线的采样循环数; 没有导入曲线时为 0.
        /// </summary>
        public int GetSamplingCycleCount()
        {
            // Takes the length of the first curve found in any imported assay, whether or not that
            // assay is used.
            ImportedStdCurveItem curve = ImportedAssays.SelectMany(x => x.Curves).FirstOrDefault();
            return curve == null || curve.Intensities == null ? 0 : curve.Intensities.Length;
        }
    }

    /// <summary>
    /// 导入的一个检测 (检测器与通道) 及其各标准品曲线.
    /// </summary>
    [Serializable]
    public class ImportedStdCurveAssay
    {
        public ImportedStdCurveAssay()
        {
            Curves = new List<ImportedStdCurveItem>();
        }

        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public List<ImportedStdCurveItem> Curves { get; private set; }
    }

    /// <summary>
    /// 导入的一条标准品曲线.
    /// </summary>
    [Serializable]
    public class ImportedStdCurveItem
    {
        /// <summary>
        /// 已知浓度.
        /// </summary>
        public double Concentration { get; set; }

        /// <summary>
        /// 原始荧光 (每循环一个).
        /// </summary>
        public double[] Intensities { get; set; }

        public double BaselineGradient { get; set; }
    }

    /// <summary>
    /// 本实验的一个检测使用的导入检测 (ImportedAssays 中的序号; 小于 0 为不使用).
    /// </summary>
    [Serializable]
    public class ImportedStdCurveUsedAssay
    {
        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public string AssayName { get; set; }

        public int ImportedAssayId { get; set; }
    }

    /// <summary>
    /// 熔解分析设置.
    /// </summary>
    [Serializable]
    public class MeltAnalysisSetting
    {
        public MeltAnalysisSetting()
        {
            AssaySettings = new MeltAssayAnalysisSettingCollection();
        }

        public int UsedStageIndex { get; set; }

        /// <summary>
        /// 熔解分析算法: 0 或 1 (设置界面按它显示各自的检测参数表).
        /// </summary>
        public short MeltAlgorithm { get; set; }

        public MeltAssayAnalysisSettingCollection AssaySettings { get; set; }
    }

    /// <summary>
    /// 一个检测的熔解峰设置.
    /// </summary>
    [Serializable]
    public class MeltAssayAnalysisSetting
    {
        public MeltAssayAnalysisSetting()
        {
            Used = true;
            MinTm = -1;
            MinWidth = 0;
            MaxWidth = 100;
            PeakSpace = 2;
            PeakCloseFactor = 0.5;
        }

        public string DetectorName { get; set; }

        public int ChannelIndex { get; set; }

        public string AssayName { get; set; }

        public bool Used { get; set; }

        /// <summary>
        /// 峰高下限; 小于 0 时由分析算出.
        /// </summary>
        public double MinTm { get; set; }

        public double MinWidth { get; set; }

        public double MaxWidth { get; set; }

        public double PeakSpace { get; set; }

        public double PeakCloseFactor { get; set; }

        public double MinTem { get; set; }

        public double MaxTem { get; set; }

        /// <summary>
        /// 分析使用的温度范围; 0 表示不截取.
        /// </summary>
        public double NewMinTem { get; set; }

        public double NewMaxTem { get; set; }
    }

    [Serializable]
    public class MeltAssayAnalysisSettingCollection : List<MeltAssayAnalysisSetting>
    {
        /// <summary>
        /// 按检测器名称与通道查找检测的设置; 相对定量还要求检测名称相同.
        /// </summary>
        public MeltAssayAnalysisSetting Find(Assay assay, ExperimentType experimentType)
        {
            // Matches on detector name and channel.
            var query = this.Where(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
            if (experimentType == ExperimentType.RelativeQuantification)
                return query.FirstOrDefault(x => x.AssayName == assay.Name);
            return query.FirstOrDefault();
        }
    }
}
