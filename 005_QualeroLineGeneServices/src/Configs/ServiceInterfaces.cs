/*
 * Declares service contracts for analysis, experiment templates and instrument calibration lookup.
 * It also declares two flag enums saying which parts of an experiment a template save or a file
 * import carries. Both enums give several names to the same bit, so alternative names can be mixed
 * in one mask and test the same bit.
 */
namespace Qualero.LineGene.Services
{
    using System;
    using System.Collections.Generic;
    using Qualero.LineGene.Algorithms;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 分析服务.
    /// </summary>
    public interface IAnalysisService
    {
        /// <summary>
        /// 用默认分析设置分析.
        /// </summary>
        void AutoAnalyze(Experiment exper);

        void Analyze(Experiment exper);

        CtAnalysisAlgInfo[] GetCtAlgorithmInfos(Experiment exper);

        void ExcuteForSnpCycleChanged(Experiment exper, int cycleIndex);

        void ExcuteForSnpSettingChanged(Experiment exper);

        void ExcuteForMeltThresholdChanged(Experiment exper);

        void ExcuteForPrePostMeltRegionChanged(Experiment exper);
    }

    /// <summary>
    /// 实验模板服务.
    /// </summary>
    public interface IExperimentTemplateService
    {
        string[] GetTemplateCategries();

        IList<KeyValuePair<string, string>> GetAllTemplates();

        IEnumerable<RecentOpenExperItem> GetAllTemplates(int wellCount);

        IEnumerable<RecentOpenExperItem> GetAllTemplatesOnline();

        Experiment Open(string category, string name);

        void Save(string category, string name, Experiment exper, ExperTemplateContents contents);
    }

    /// <summary>
    /// 仪器标定参数查询.
    /// </summary>
    public interface IInstrumentCalibrationConfigService
    {
        string[] GetSerialNos();

        IEnumerable<KeyValuePair<string, string>> GetConfigInfos(string serialNo);
    }

    /// <summary>
    /// 模板中保存的内容.
    /// </summary>
    [Flags]
    public enum ExperTemplateContents
    {
        None = 0,

        /// <summary>检测器与检测.</summary>
        Target = 1,
        /// <summary>
        /// Aliases share their bit value, so Target | Model is still 1, and a HasFlag test on
        /// either name gives the same result.
        /// </summary>
        Model = Target,

        Sample = 2,

        /// <summary>板设置.</summary>
        Plate = 4,
        PlateSetting = Plate,

        /// <summary>运行程序.</summary>
        Program = 8,
        RunMethod = Program,

        /// <summary>阈值与基线 (主窗口打开模板时以 ChannelGainSetting 读它).</summary>
        ThresholdAndBaseline = 16,
        BaseLineAndThreshold = ThresholdAndBaseline,
        /// <summary>
        /// ChannelGainSetting is 16, the threshold-and-baseline bit, not the Gain bit 32, so a test
        /// under this name checks threshold and baseline.
        /// </summary>
        ChannelGainSetting = ThresholdAndBaseline,

        /// <summary>通道增益.</summary>
        Gain = 32,
        GainParam = Gain,
        /// <summary>
        /// ReferenceChannelGain and GainParam both equal the Gain bit, 32.
        /// </summary>
        ReferenceChannelGain = Gain,

        /// <summary>SNP 的 X/Y 阈值.</summary>
        XYThreshold = 64,
        XYManualThreshold = XYThreshold,
        SnpSetting = XYThreshold,

        /// <summary>
        /// All is 127, the bits 1 through 64 combined; aliases add nothing because they reuse those
        /// bits.
        /// </summary>
        All = Target | Sample | Plate | Program | ThresholdAndBaseline | Gain | XYThreshold,
    }

    /// <summary>
    /// 界面主题名称.
    /// </summary>
    public interface IThemeNamable
    {
        string GetThemeName();
    }

    /// <summary>
    /// 从其他实验导入的设置.
    /// </summary>
    [Flags]
    public enum ImportFileSetupOptions
    {
        /// <summary>
        /// The bit layout differs from ExperTemplateContents: here Plate is 1 and Target is 2,
        /// while there Target is 1 and Plate is 4, so a value cannot be cast from one enum to the
        /// other. There is no All member.
        /// </summary>
        None = 0,
        Plate = 1,
        ImportRow = Plate,
        Target = 2,
        ImportTarget = Target,
        Sample = 4,
        ImportSample = Sample,
        Program = 8,
        ImportRunmethod = Program,
    }
}
