/*
 * Holds installation-wide and per-experiment settings. SystemSetting groups the interface
 * language, a ChannelSetting, a ColumnSetting and a free string table. ScanMethod decides which of
 * 16 lines get scanned, and ViewState keeps interface state as strings. GainType gives several
 * names to one numeric value, and ExperimentPurpose tests an experiment's Properties.Purpose
 * string against fixed purpose names.
 */
namespace Qualero.LineGene.Models
{
    using System;

    /// <summary>
    /// 系统设置 (安装时写入): 语言、通道、列设置与其他属性.
    /// </summary>
    [Serializable]
    public class SystemSetting
    {
        public SystemSetting()
        {
            // Every member except AppTitle starts non-null, so readers need no null checks;
            // LangName defaults to "en", and AppTitle stays null until assigned.
            LangName = "en";
            Channel = new ChannelSetting();
            ColumnSetting = new ColumnSetting();
            Properties = new StringProperties();
        }

        /// <summary>
        /// 界面语言: zh, ja, en ...
        /// </summary>
        public string LangName { get; set; }

        public string AppTitle { get; set; }

        public ChannelSetting Channel { get; set; }

        public ColumnSetting ColumnSetting { get; set; }

        public StringProperties Properties { get; private set; }
    }

    /// <summary>
    /// 通道设置.
    /// </summary>
    [Serializable]
    public class ChannelSetting
    {
        public ChannelSetting()
        {
            // The default comes from AppConsts.ChannelCount; the byte type limits the count to
            // 0–255.
            ValidChannelCount = AppConsts.ChannelCount;
        }

        /// <summary>
        /// 仪器可用的通道数.
        /// </summary>
        public byte ValidChannelCount { get; set; }
    }

    /// <summary>
    /// 扫描方式: 扫描全部, 或只扫描选中的行.
    /// </summary>
    [Serializable]
    public class ScanMethod
    {
        /// <summary>
        /// The array is fixed at 16 entries and indexed directly, so a line outside 0–15 throws
        /// IndexOutOfRangeException from SetScanLine.
        /// </summary>
        private readonly bool[] lines = new bool[16];

        public ScanMethod()
        {
            // Scanning everything is the default; all per-line flags start false and matter only
            // once IsScanAll is false.
            IsScanAll = true;
        }

        public bool IsScanAll { get; set; }

        public bool IsScanLine(int line)
        {
            return IsScanAll || lines[line];
        }

        public void SetScanLine(int line, bool isScan)
        {
            lines[line] = isScan;
        }
    }

    /// <summary>
    /// 界面状态 (保存在实验中).
    /// </summary>
    [Serializable]
    public class ViewState
    {
        public ViewState()
        {
            Settings = new StringProperties();
        }

        public StringProperties Settings { get; private set; }
    }

    /// <summary>
    /// 增益方式. 同一方式的不同名字是同一个值的别名.
    /// </summary>
    [Serializable]
    public enum GainType
    {
        /// <summary>自动确定增益.</summary>
        Automatic = 0,
        /// <summary>
        /// Aliases share one value, so converting that value back to text may give either name;
        /// compare values, not names.
        /// </summary>
        AutoDetermine = Automatic,

        /// <summary>固定增益.</summary>
        Fixed = 1,

        /// <summary>自定义增益 (模板或标定).</summary>
        Custom = 2,
        CaliCustom = Custom,

        /// <summary>各通道独立增益.</summary>
        PerChannelIndepence = 3,
        SeperatedGain = PerChannelIndepence,

        /// <summary>参考增益.</summary>
        ReferenceGain = 4,
    }

    /// <summary>
    /// 实验用途: 正常实验或各种标定实验.
    /// </summary>
    public static class ExperimentPurpose
    {
        public const string Normal = "Normal";
        public const string BaselineMeasurement = "BaselineMeasurement";
        public const string CrosstalkCorrectionParameterMeasurement = "CrosstalkCorrectionParameterMeasurement";
        public const string CrosstalkGainParameterMeasurement = "CrosstalkGainParameterMeasurement";
        public const string ReferenceGainMeasurement = "ReferenceGainMeasurement";
        public const string WellCalMeasurement = "WellCalMeasurement";

        public static bool IsNormalExperiment(Experiment exper)
        {
            // A null or empty Purpose counts as a normal experiment, so an experiment without a
            // purpose is never taken for a calibration run. The other checks are exact,
            // case-sensitive matches.
            return string.IsNullOrEmpty(exper.Properties.Purpose) || exper.Properties.Purpose == Normal;
        }

        public static bool IsBaselineMeasurement(Experiment exper)
        {
            return exper.Properties.Purpose == BaselineMeasurement;
        }

        public static bool IsCrosstalkCorrectionParameterMeasurement(Experiment exper)
        {
            return exper.Properties.Purpose == CrosstalkCorrectionParameterMeasurement;
        }

        public static bool IsCrosstalkGainParameterMeasurement(Experiment exper)
        {
            return exper.Properties.Purpose == CrosstalkGainParameterMeasurement;
        }

        public static bool IsCrosstalkMeasurement(Experiment exper)
        {
            // True for either of the two crosstalk purposes.
            return IsCrosstalkCorrectionParameterMeasurement(exper) || IsCrosstalkGainParameterMeasurement(exper);
        }

        public static bool IsReferenceGainMeasurement(Experiment exper)
        {
            return exper.Properties.Purpose == ReferenceGainMeasurement;
        }

        public static bool IsWellCalMeasurement(Experiment exper)
        {
            return exper.Properties.Purpose == WellCalMeasurement;
        }
    }
}
