namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 实验: 板、检测器、运行程序、原始荧光、校准与分析.
    /// </summary>
    [Serializable]
    public class Experiment
    {
        public Experiment(ExperimentType experimentType, byte validChannelCount, PlateType plateType)
        {
            Properties = new ExperimentProperties { ExperimentType = experimentType, ValidChannelCount = validChannelCount };
            Plate = new Plate(plateType);
            Detectors = new List<Detector>();
            Dyes = new DyeCollection();
            Program = new RunProgram();
            RawData = new RawFlrDataCollection();
            Calibration = new CalibrationInfo(Properties);
            GainSetting = new GainSetting();
            Analysis = new AnalysisInfo();
        }

        public ExperimentProperties Properties { get; private set; }

        public Plate Plate { get; private set; }

        public IList<Detector> Detectors { get; private set; }

        public DyeCollection Dyes { get; private set; }

        public RunProgram Program { get; set; }

        /// <summary>
        /// 仪器采集的荧光, 按采集顺序.
        /// </summary>
        public RawFlrDataCollection RawData { get; private set; }

        public CalibrationInfo Calibration { get; private set; }

        public GainSetting GainSetting { get; set; }

        public AnalysisInfo Analysis { get; set; }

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

        /// <summary>
        /// 有没有用于定量分析的荧光 (循环阶段的扫描数据).
        /// </summary>
        public bool HasQuanResult()
        {
            return RawData.Any(x => x.StageIndex < Program.Stages.Count
                && Program.Stages[x.StageIndex].StageType == RunStageType.SegmentExpand);
        }

        /// <summary>
        /// 有没有熔解阶段的荧光.
        /// </summary>
        public bool HasMeltResult()
        {
            return RawData.Any(x => x.StageIndex < Program.Stages.Count
                && Program.Stages[x.StageIndex].StageType == RunStageType.Dissociation);
        }
    }

    /// <summary>
    /// 实验属性.
    /// </summary>
    [Serializable]
    public class ExperimentProperties
    {
        public ExperimentType ExperimentType { get; set; }

        public string Name { get; set; }

        public string Comment { get; set; }

        public byte ValidChannelCount { get; set; }

        /// <summary>
        /// 被动参考染料名称; 为空时不使用被动参考.
        /// </summary>
        public string PassiveReferenceDyeName { get; set; }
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
