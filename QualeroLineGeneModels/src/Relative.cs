/*
 * Models relative quantification: the algorithm and its settings, RQ results for each sample and
 * target detector, and gene studies that combine several experiments. StudyExperiment takes a
 * snapshot of one Experiment's detectors, wells, samples, Ct results, program and settings. The
 * study's MergedStudyExperiment holds the combined data. AssociateRelatedObjects then rewires well
 * tasks so they refer to the merged list's detector with the same name.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 相对定量算法. 同一算法在各处用了不同的名字, 这些名字是同一个值的别名.
    /// </summary>
    [Serializable]
    public enum RqAnalysisAlgorithm
    {
        /// <summary>标准曲线法: 目标与内参的浓度之比.</summary>
        StandardCurve = 0,
        /// <summary>
        /// Aliases share the numeric value, so comparisons and switches must use the value. .NET
        /// does not define which name ToString returns for a value that has several names.
        /// </summary>
        Std = StandardCurve,

        /// <summary>ΔΔCt 法: RQ = 2^-ΔΔCt.</summary>
        DeltaDeltaCt = 1,
        DDCt = DeltaDeltaCt,
        DDCT = DeltaDeltaCt,
        DeltDeltCt = DeltaDeltaCt,
    }

    /// <summary>
    /// 相对定量分析设置.
    /// </summary>
    [Serializable]
    public class RqAnalysisSetting
    {
        public RqAnalysisSetting()
        {
            // Starting with an empty array makes IsEndogenousControl return false until detectors
            // are set.
            EndogenousControlDetectors = new string[0];
        }

        public RqAnalysisAlgorithm Algorithm { get; set; }

        /// <summary>
        /// 参照样本 (RQ = 1) 的样本编号.
        /// </summary>
        public string ReferenceSampleId { get; set; }

        /// <summary>
        /// 内参检测器的名称.
        /// </summary>
        public string[] EndogenousControlDetectors { get; set; }

        /// <summary>
        /// RQ 上下限的置信水平 (百分数); 大于 0 时优先于 StandardDeviations.
        /// </summary>
        public double ConfidenceLevel { get; set; }

        /// <summary>
        /// RQ 上下限取几倍标准差; 两项都为 0 时取 1 倍.
        /// </summary>
        public byte StandardDeviations { get; set; }

        public bool IsEndogenousControl(string detectorName)
        {
            // Uses the default string equality, which is exact and case-sensitive, so "gapdh" does
            // not match "GAPDH". A null array gives false.
            return EndogenousControlDetectors != null && EndogenousControlDetectors.Contains(detectorName);
        }

        public RqAnalysisSetting DeepClone()
        {
            var setting = (RqAnalysisSetting)MemberwiseClone();
            // Only the name array needs copying; every other member is a value type or an
            // immutable string.
            setting.EndogenousControlDetectors = EndogenousControlDetectors == null ? null : (string[])EndogenousControlDetectors.Clone();
            return setting;
        }
    }

    /// <summary>
    /// 相对定量结果.
    /// </summary>
    [Serializable]
    public class RqResult
    {
        public RqResult()
        {
            // Private setter: Clear and any additions act on this same list, so other holders of
            // the reference see the change.
            SdResults = new List<RqSdResult>();
        }

        /// <summary>
        /// 每个样本每个目标检测器一条结果.
        /// </summary>
        public List<RqSdResult> SdResults { get; private set; }

        public void Clear()
        {
            SdResults.Clear();
        }
    }

    /// <summary>
    /// 一个样本一个目标检测器的相对定量结果.
    /// ΔΔCt 法填 DeltaCt 各项, 标准曲线法填 NormalizedQuantity 各项; Avg/Max/Min 为 RQ 及其上下限.
    /// </summary>
    [Serializable]
    public class RqSdResult
    {
        /// <summary>
        /// Sample and detector are fixed at construction and identify which entry this is.
        /// </summary>
        public RqSdResult(string sampleId, string detectorName)
        {
            SampleId = sampleId;
            DetectorName = detectorName;
        }

        public string SampleId { get; private set; }

        public string DetectorName { get; private set; }

        /// <summary>
        /// ΔCt = Ct(目标) - Ct(内参).
        /// </summary>
        public double DeltaCtMean { get; set; }

        public double DeltaCtSD { get; set; }

        /// <summary>
        /// ΔΔCt = ΔCt - ΔCt(参照样本).
        /// </summary>
        public double DeltaDeltaCt { get; set; }

        /// <summary>
        /// 浓度(目标) / 浓度(内参), 再除以参照样本的这一比值.
        /// </summary>
        public double NormalizedQuantityMean { get; set; }

        public double NormalizedQuantityStdDev { get; set; }

        /// <summary>
        /// RQ.
        /// </summary>
        public double Avg { get; set; }

        public double Max { get; set; }

        public double Min { get; set; }
    }

    /// <summary>
    /// 基因表达研究: 合并多个相对定量实验一起分析.
    /// </summary>
    [Serializable]
    public class GeneStudyInfo
    {
        public GeneStudyInfo()
        {
            Experiments = new List<StudyExperiment>();
            Properties = new StringProperties();
        }

        public string StudyName { get; set; }

        public IList<StudyExperiment> Experiments { get; private set; }

        /// <summary>
        /// 其他属性 (保存时间等).
        /// </summary>
        public StringProperties Properties { get; private set; }

        /// <summary>
        /// 研究的相对定量设置; 新研究为 null, 分析时从第一个实验复制.
        /// </summary>
        public RqAnalysisSetting RqSetting { get; set; }

        public RqResult RqResult { get; set; }

        /// <summary>
        /// 全部实验合并后的数据, 分析时重建.
        /// </summary>
        public MergedStudyExperiment MergedExperiment { get; set; }
    }

    /// <summary>
    /// 研究中的一个实验: 从实验文件取出的板、检测器与 Ct 结果.
    /// </summary>
    [Serializable]
    public class StudyExperiment
    {
        /// <summary>
        /// The experiment's Plate, Analysis (with its Result and Setting) and RunInfo must be
        /// non-null. Detectors and Samples go into new lists holding the same objects, so adding to
        /// or removing from these lists leaves the experiment's own lists unchanged.
        /// </summary>
        public StudyExperiment(Experiment exper, string filePath)
        {
            FilePath = filePath;
            Dyes = new DyeCollection();
            Dyes.Add(exper.Dyes);
            Detectors = new List<Detector>(exper.Detectors);
            Wells = new WellCollection();
            foreach (Well well in exper.Plate.Wells)
                Wells.Add(well);
            WcResults = new CtWcResultCollection();
            WcResults.AddRange(exper.Analysis.Result.WcResults);
            // This refers to the experiment's own setting object, not a copy, so a change made
            // through either is seen by both.
            RqSetting = exper.Analysis.Setting.RqSetting;
            Samples = new List<Sample>(exper.Samples);
            // Prefers the program recorded as actually run and falls back to the experiment's
            // planned program when none was recorded.
            Program = exper.RunInfo.Program ?? exper.Program;
            CtSetting = exper.Analysis.Setting.CtSetting;
        }

        public IList<Sample> Samples { get; private set; }

        /// <summary>
        /// 实验运行的程序.
        /// </summary>
        public RunProgram Program { get; private set; }

        public CtAnalysisSetting CtSetting { get; private set; }

        public string FilePath { get; private set; }

        public DyeCollection Dyes { get; private set; }

        public IList<Detector> Detectors { get; private set; }

        public WellCollection Wells { get; private set; }

        public CtWcResultCollection WcResults { get; private set; }

        public RqAnalysisSetting RqSetting { get; set; }
    }

    /// <summary>
    /// 研究中全部实验合并成的一个实验: 孔重新编号, 同名检测器只保留第一个.
    /// </summary>
    [Serializable]
    public class MergedStudyExperiment
    {
        public MergedStudyExperiment()
        {
            Dyes = new DyeCollection();
            Detectors = new List<Detector>();
            Wells = new WellCollection();
            WcResults = new CtWcResultCollection();
            ScResults = new CtScResultCollection();
            Samples = new List<Sample>();
        }

        public IList<Sample> Samples { get; private set; }

        public DyeCollection Dyes { get; private set; }

        public IList<Detector> Detectors { get; private set; }

        public WellCollection Wells { get; private set; }

        public CtWcResultCollection WcResults { get; private set; }

        public CtScResultCollection ScResults { get; private set; }

        /// <summary>
        /// 让孔内任务指向合并后的同名检测器 (及其同名检测), 以便按检测器对象查找孔.
        /// 指向别的实验的检测器的任务换成新任务, 原实验的任务不变.
        /// </summary>
        public static void AssociateRelatedObjects(MergedStudyExperiment exper)
        {
            foreach (Well well in exper.Wells)
            {
                for (int i = 0; i < well.Tasks.Count; i++)
                {
                    DetectorTask task = well.Tasks[i];
                    // Tasks with no detector, or whose detector is already in the merged list,
                    // need no rewiring.
                    if (task.Detector == null || exper.Detectors.Contains(task.Detector))
                        continue;
                    // Matching is by exact name. The first detector with that name is used.
                    Detector detector = exper.Detectors.FirstOrDefault(x => x.Name == task.Detector.Name);
                    // With no same-named detector, or one without assays, the task is left as it
                    // is, because the fallback below needs at least one assay.
                    if (detector == null || detector.Assays.Count == 0)
                        continue;

                    DetectorTask newTask = new DetectorTask();
                    foreach (AssayTask assayTask in task.AssayTasks)
                    {
                        // Assays are matched by name, and an unmatched name falls back to the
                        // detector's first assay. Task type and known concentration carry over
                        // unchanged.
                        Assay assay = detector.Assays.FirstOrDefault(x => x.Name == assayTask.Assay.Name) ?? detector.Assays[0];
                        newTask.AddAssayTask(assay, assayTask.TaskType, assayTask.KnownConcentration);
                    }
                    // Replacing the list slot, instead of editing the task in place, leaves the
                    // original task object unmodified for anything else that holds it.
                    well.Tasks[i] = newTask;
                }
            }
        }
    }
}
