/*
 * Holds one experiment as a single object graph: plate and wells, detectors and dyes, samples, the
 * run program, the raw fluorescence collected while running, calibration, analysis results and the
 * report. The constructor builds every sub-object except a few optional ones that stay null until
 * they are assigned. Several queries choose stage types from the program that actually ran
 * (RunInfo.Program) and fall back to the configured Program, then look for raw data recorded in
 * stages of the wanted type. Non-serialized caches are rebuilt lazily, so they come back empty
 * after deserialization or DeepClone.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// 实验: 板、检测器、样本、运行程序、原始荧光、校准、分析与报告.
    /// </summary>
    [Serializable]
    public class Experiment
    {
        /// <summary>
        /// Not serialized; TempCaches recreates it on first access, so cached values never reach a
        /// saved file or a clone.
        /// </summary>
        [NonSerialized]
        private IDictionary<string, object> tempCaches;

        /// <summary>
        /// Not serialized; the RuntimeInfo getter makes a fresh one whenever this is null.
        /// </summary>
        [NonSerialized]
        private RuntimeInfo runtimeInfo;

        public Experiment(ExperimentType experimentType, byte validChannelCount, PlateType plateType)
        {
            // Calibration is built below from this same Properties instance, so later changes here
            // are visible through that reference as well.
            Properties = new ExperimentProperty { ExperimentType = experimentType, ValidChannelCount = validChannelCount };
            Plate = new Plate(plateType);
            Detectors = new DetectorCollection();
            Dyes = new DyeCollection();
            Samples = new SampleCollection();
            Program = new RunProgram();
            RunInfo = new RunInfo();
            RawData = new RawFlrDataCollection();
            Calibration = new CalibrationInfo(Properties);
            GainSetting = new GainSetting();
            Analysis = new AnalysisInfo();
            AnalysisSetting2 = new CtAnalysisSetting();
            Report = new ExperReport();
            ViewState = new ViewState();
            // ColumnSetting, Baseline, TemplateSetting, ReferenceDyeDetector and CaliIntensities
            // are not set here and stay null until assigned.
            ScanMethod = new ScanMethod();
        }

        public ExperimentProperty Properties { get; private set; }

        public Plate Plate { get; private set; }

        public DetectorCollection Detectors { get; private set; }

        public DyeCollection Dyes { get; private set; }

        public SampleCollection Samples { get; private set; }

        /// <summary>
        /// 设置的运行程序.
        /// </summary>
        public RunProgram Program { get; set; }

        public RunInfo RunInfo { get; set; }

        public RunStatus RunState { get; set; }

        /// <summary>
        /// 运行中仪器送来的运行时信息 (不保存).
        /// </summary>
        public RuntimeInfo RuntimeInfo
        {
            get
            {
                if (runtimeInfo == null)
                    runtimeInfo = new RuntimeInfo();
                return runtimeInfo;
            }
        }

        /// <summary>
        /// 仪器采集的荧光, 按采集顺序.
        /// </summary>
        public RawFlrDataCollection RawData { get; set; }

        /// <summary>
        /// 运行中校准过的荧光 (副本).
        /// </summary>
        public IEnumerable<RawFlrData> CaliIntensities { get; set; }

        /// <summary>
        /// 分析与显示直接使用原始荧光, 不做校准.
        /// </summary>
        public bool IsUseRawData { get; set; }

        public CalibrationInfo Calibration { get; private set; }

        public GainSetting GainSetting { get; set; }

        /// <summary>
        /// 本底 (基线) 标定.
        /// </summary>
        public CaliBackground Baseline { get; set; }

        public ScanMethod ScanMethod { get; set; }

        public AnalysisInfo Analysis { get; set; }

        /// <summary>
        /// 实验自身的 Ct 设置: 缺省阈值与缺省阴性判定; 重新建立分析设置时保留.
        /// </summary>
        public CtAnalysisSetting AnalysisSetting2 { get; private set; }

        /// <summary>
        /// 从模板打开时模板的设置.
        /// </summary>
        public ExperTemplateSettingContent TemplateSetting { get; set; }

        public ExperReport Report { get; set; }

        public ColumnSetting ColumnSetting { get; set; }

        public ViewState ViewState { get; set; }

        /// <summary>
        /// 被动参考染料的检测器 (显示用).
        /// </summary>
        public Detector ReferenceDyeDetector { get; set; }

        public double[] AutoGainTargetIntensities { get; set; }

        public double[] AutoGainDefaultTargetIntensities { get; set; }

        public short[] AutoGainWellIndexes { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// 运行中荧光数据的版本 (每收到新荧光加一).
        /// </summary>
        public int RunFlrIntensityVersion { get; set; }

        /// <summary>
        /// 临时缓存, 不保存.
        /// </summary>
        public IDictionary<string, object> TempCaches
        {
            get
            {
                if (tempCaches == null)
                    tempCaches = new Dictionary<string, object>();
                return tempCaches;
            }
        }

        /// <summary>
        /// 让孔内任务的检测指向实验检测器列表中的同名检测 (导入或合并后使用).
        /// </summary>
        public static void AssociateRelatedObjects(Experiment exper)
        {
            // Rebinds each task's Assay to an instance in exper.Detectors so that shared objects
            // are used, not copies brought in by an import.
            foreach (Well well in exper.Plate.Wells)
            {
                // ToArray takes a snapshot of the matching tasks before any Assay reference is
                // reassigned.
                foreach (AssayTask task in well.FindAssayTasks(x => x.Assay != null).ToArray())
                {
                    Detector detector = exper.Detectors.FirstOrDefault(x => x.Name == task.Detector.Name);
                    if (detector == null)
                        continue;
                    // Prefers an assay with the same name and channel and otherwise takes the
                    // first on that channel. Example: a task's "FAM-1" on channel 1 with a
                    // detector holding only "FAM-2" on channel 1 is bound to "FAM-2"; with nothing
                    // on channel 1 the task is left unchanged.
                    Assay assay = detector.Assays.FirstOrDefault(x => x.Name == task.Assay.Name && x.ChannelIndex == task.Assay.ChannelIndex)
                        ?? detector.Assays.FirstOrDefault(x => x.ChannelIndex == task.Assay.ChannelIndex);
                    if (assay != null)
                        task.Assay = assay;
                }
            }
        }

        /// <summary>
        /// 完整复制 (序列化后再读回).
        /// </summary>
        public Experiment DeepClone()
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                // Every object reachable from this experiment must be marked Serializable, or
                // Serialize throws; non-serialized fields come back null and are rebuilt lazily.
                formatter.Serialize(stream, this);
                stream.Position = 0;
                return (Experiment)formatter.Deserialize(stream);
            }
        }

        public int GetWellCount()
        {
            return Plate.PlateType.WellCount;
        }

        public int GetValidChannelCount()
        {
            return Properties.ValidChannelCount;
        }

        public IEnumerable<Assay> GetPlateUsedAssays()
        {
            return Plate.GetUsedAssays();
        }

        public Dye[] GetPlateUsedDyes()
        {
            // Distinct gives one entry per Dye instance in use, ordered by channel.
            return GetPlateUsedAssays().Select(x => x.Dye).Distinct().OrderBy(x => x.Channel).ToArray();
        }

        /// <summary>
        /// 板上用到的通道 (从 1 开始).
        /// </summary>
        public IEnumerable<byte> GetPlateUsedChannels()
        {
            return GetPlateUsedDyes().Select(x => (byte)x.Channel).Distinct();
        }

        /// <summary>
        /// 运行时采样的通道 (从 1 开始): 板上用到的通道与被动参考染料的通道.
        /// </summary>
        public byte[] GetSamplingChannels()
        {
            var channels = GetPlateUsedChannels().ToList();
            // A result of 0 or less, for example when no reference dye is set, adds no channel.
            int referenceChannel = Dyes.GetChannelByDye(Properties.PassiveReferenceDyeName);
            // Example: plate channels 1 and 3 with the reference dye on 4 give [1, 3, 4]; with the
            // reference on 3 the result stays [1, 3].
            if (referenceChannel > 0 && !channels.Contains((byte)referenceChannel))
                channels.Add((byte)referenceChannel);
            return channels.OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// 可做熔解分析的阶段序号: 有采样数据的熔解阶段.
        /// </summary>
        public IEnumerable<int> GetCanAnalyzedMeltStageIndexes()
        {
            // The program is fixed when this method runs, but the filter runs lazily, so RawData
            // is checked only when the result is enumerated.
            RunProgram program = RunInfo.Program ?? Program;
            return Enumerable.Range(0, program.Stages.Count)
                .Where(i => program.Stages[i].StageType == RunStageType.Dissociation && RawData.Any(x => x.StageIndex == i));
        }

        public bool HasResult()
        {
            // Raw data from any stage counts, so this can be true when HasQuanResult and
            // HasMeltResult are both false.
            return RawData.Count > 0;
        }

        /// <summary>
        /// 是否为归档的实验 (归档时设置 "IsArchived", 普通保存时清除).
        /// </summary>
        public bool IsArchivedExperiment()
        {
            // This is a case-sensitive comparison with "True"; any other stored text, or a missing
            // entry, counts as not archived.
            return Properties.Properties.Get("IsArchived") == bool.TrueString;
        }

        /// <summary>
        /// 有没有用于定量分析的荧光 (循环阶段的扫描数据). 阶段按实际运行的程序 (没有时按设置的程序).
        /// </summary>
        public bool HasQuanResult()
        {
            RunProgram program = RunInfo.Program ?? Program;
            // The StageIndex bound check skips data from stages the chosen program does not have,
            // instead of indexing past its end.
            return RawData.Any(x => x.StageIndex < program.Stages.Count
                && program.Stages[x.StageIndex].StageType == RunStageType.SegmentExpand);
        }

        /// <summary>
        /// 有没有熔解阶段的荧光.
        /// </summary>
        public bool HasMeltResult()
        {
            RunProgram program = RunInfo.Program ?? Program;
            return RawData.Any(x => x.StageIndex < program.Stages.Count
                && program.Stages[x.StageIndex].StageType == RunStageType.Dissociation);
        }

        /// <summary>
        /// 参照样本 (相对定量).
        /// </summary>
        public string GetReferenceSampleId()
        {
            return Properties.Properties.Get("ReferenceSampleId");
        }

        public void SetReferenceSampleId(string sampleId)
        {
            Properties.Properties.Set("ReferenceSampleId", sampleId);
        }

        /// <summary>
        /// 清除运行数据与分析结果 (设置保留).
        /// </summary>
        public void ClearRunAndResult()
        {
            // Replaces collections with new ones rather than clearing them, so anyone still
            // holding the old RawData or RunInfo keeps the old data.
            RawData = new RawFlrDataCollection();
            CaliIntensities = null;
            RunInfo = new RunInfo();
            RunState = RunStatus.None;
            // Only the result and the Ct data are replaced; Analysis itself and the settings it
            // holds are kept.
            Analysis.Result = new AnalysisResult();
            Analysis.CtData = new CtData();
            Report.Items.Clear();
            Report.MeltItems.Clear();
            Report.Custom1Items.Clear();
        }
    }

    /// <summary>
    /// 实验属性.
    /// </summary>
    [Serializable]
    public class ExperimentProperty
    {
        public ExperimentProperty()
        {
            Properties = new StringProperties();
        }

        public ExperimentType ExperimentType { get; set; }

        public string Name { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// 创建实验时的界面语言.
        /// </summary>
        public string LangName { get; set; }

        /// <summary>
        /// 用途, 见 <see cref="ExperimentPurpose"/>.
        /// </summary>
        public string Purpose { get; set; }

        public string ExperID { get; set; }

        public string UserID { get; set; }

        public string CreateUserID { get; set; }

        /// <summary>
        /// 最后修改 (打开上位机实验) 的用户.
        /// </summary>
        public string UpdateUserID { get; set; }

        public string UserName { get; set; }

        public string ConcentrationUnit { get; set; }

        public byte ValidChannelCount { get; set; }

        /// <summary>
        /// 被动参考染料名称; 为空时不使用被动参考.
        /// </summary>
        public string PassiveReferenceDyeName { get; set; }

        /// <summary>
        /// 其他属性 (文件版本、归档等).
        /// </summary>
        public StringProperties Properties { get; private set; }

        public void SetTypeHRM()
        {
            ExperimentType = ExperimentType.Hrm;
        }
    }

    /// <summary>
    /// 实验模板的设置: 类别、名称、阈值与增益.
    /// </summary>
    [Serializable]
    public class ExperTemplateSettingContent
    {
        public ExperTemplateSettingContent()
        {
            AssaySettings = new CtAssayAnalysisSettingCollection();
        }

        public string TemplateCategory { get; set; }

        public string TemplateName { get; set; }

        public CtAssayAnalysisSettingCollection AssaySettings { get; set; }

        public bool IsUseTemplateGain { get; set; }

        public double XCtThreshold { get; set; }

        public double YCtThreshold { get; set; }
    }

    /// <summary>
    /// 一段荧光曲线.
    /// </summary>
    public interface IFlrCurve
    {
        int BeginX { get; }

        int Count();

        IList<IFlrCurveData> Points();
    }

    /// <summary>
    /// 荧光曲线上的一个点.
    /// </summary>
    public interface IFlrCurveData
    {
    }
}
