/*
 * Declares the enumerations for experiment kinds, run-program stages, per-well assay roles, curve
 * fitting, fluorescence calibration and crosstalk correction. Many members are aliases that share
 * a numeric value, so parsing any alias yields the same value, and comparisons between aliases are
 * equal. Because aliases share values, Enum.ToString on such a value returns one of its names, and
 * which one is not specified, so code should compare values rather than names. The numbers are not
 * in declaration order, so the written number, not the position, defines each member.
 */
namespace Qualero.LineGene.Models
{
    using System;

    /// <summary>
    /// 实验类型. 同一种实验在各处用了不同的名字, 这些名字是同一个值的别名.
    /// </summary>
    [Serializable]
    public enum ExperimentType
    {
        /// <summary>绝对定量</summary>
        Absolute = 0,
        /// <summary>
        /// Every alias here is equal to Absolute (0), so a switch can list only one of them per
        /// case.
        /// </summary>
        AbsoluteQuan = Absolute,
        AbsoluteQuantization = Absolute,
        AbsoluteQuantitation = Absolute,
        AbsoluteQuantification = Absolute,
        AbsoluteQuantify = Absolute,
        Standard = Absolute,
        GeneQuantFit = Absolute,
        GeneQuantum = Absolute,
        GeneCommon = Absolute,
        Profile = Absolute,

        /// <summary>绝对定量 (混合样本)</summary>
        AbsoluteQuanPooled = 5,

        /// <summary>定性检测</summary>
        Qualitative = 6,
        SmallScreen = Qualitative,

        /// <summary>相对定量</summary>
        Relative = 1,
        RelativeQuan = Relative,
        RelativeQuantization = Relative,
        RelativeQuantitation = Relative,
        RelativeQuantification = Relative,
        RelativeQuantitative = Relative,
        RelativeQuantitativeExperiment = Relative,
        GeneExpression = Relative,
        ComparativeCT = Relative,
        RQ = Relative,
        Rq = Relative,
        RqAnalysis = Relative,

        /// <summary>SNP 基因分型</summary>
        Snp = 2,
        /// <summary>
        /// SNP and Snp differ only in case but share the value 2, so case-insensitive parsing of
        /// either gives the same result.
        /// </summary>
        SNP = Snp,
        SnpGeno = Snp,
        SnpAssay = Snp,
        SnpTest = Snp,
        SnpTyping = Snp,
        SNPTyping = Snp,
        SnpTypingQuant = Snp,
        SnpGenotyping = Snp,
        SnpGeneotyping = Snp,
        SnpDetection = Snp,
        Genotype = Snp,
        Genotyping = Snp,
        AbsoluonOrRelativeSnpGenoTyping = Snp,
        Lgsnp = Snp,

        /// <summary>高分辨率熔解</summary>
        Hrm = 3,
        HRM = Hrm,
        HRMTest = Hrm,
        HighResolutionMelting = Hrm,
        HighResolution = Hrm,

        /// <summary>熔解曲线</summary>
        Melt = 4,
        MeltCurveAssay = Melt,
        Gen9660_Melt = Melt,

        /// <summary>显示、开发与扩增实验: 运行时区分的类型, 本程序不新建.</summary>
        normalDisplay = 7,
        nDevelopment = 8,
        nAmplification = 9,

        /// <summary>光谱校准实验 (靶标编辑时不可增删通道); 本程序不新建.</summary>
        SpectralCalibration = 10,
    }

    /// <summary>
    /// 运行阶段类型.
    /// </summary>
    [Serializable]
    public enum RunStageType
    {
        None = 0,

        /// <summary>普通阶段 (预变性)</summary>
        SegmentNormal = 1,
        PreDenaturation = SegmentNormal,
        HoldOn = SegmentNormal,
        Begining = SegmentNormal,

        /// <summary>循环扩增阶段</summary>
        SegmentExpand = 2,
        ThermalCycling = SegmentExpand,
        Cycling = SegmentExpand,
        Cycle = SegmentExpand,
        AmThermalCycling = SegmentExpand,
        Quantification = SegmentExpand,
        Amplification = SegmentExpand,
        AmplificationCurve = SegmentExpand,
        FQPCR = SegmentExpand,

        /// <summary>熔解阶段</summary>
        Dissociation = 3,
        Melt = Dissociation,
        Melting = Dissociation,
        MeltCurve = Dissociation,
        MeltingCurve = Dissociation,
        Curve = Dissociation,
        /// <summary>
        /// Holding is an alias of Dissociation (3), while Hold below is an alias of CoolDown (4);
        /// the two similar names map to different stages.
        /// </summary>
        Holding = Dissociation,
        SolubilityCurving = Dissociation,

        /// <summary>降温保持 (无限时间)</summary>
        CoolDown = 4,
        Infinite = CoolDown,
        Hold = CoolDown,
        TemperatureKeep = CoolDown,

        /// <summary>不可中断的阶段.</summary>
        Uninterruptable = 5,

        /// <summary>可中断的阶段.</summary>
        Interruptable = 6,

        /// <summary>识别阶段.</summary>
        Recognition = 7,

        /// <summary>光谱扫描阶段.</summary>
        Spectra = 8,
    }

    /// <summary>
    /// 孔内检测任务类型.
    /// </summary>
    [Serializable]
    public enum AssayTaskType
    {
        None = 0,
        /// <summary>
        /// Unused equals None (0), the default for an uninitialised field of this type.
        /// </summary>
        Unused = None,

        Unknown = 1,
        /// <summary>
        /// Unkonw is spelled this way as an alias of Unknown (1); both parse to the same value.
        /// </summary>
        Unkonw = Unknown,
        Normal = Unknown,
        Detecting = Unknown,

        Standard = 2,
        AS = Standard,
        CF = Standard,

        Negative = 3,

        Positive = 4,

        /// <summary>SNP 标准: 等位基因 1.</summary>
        StdAllele1 = 5,

        /// <summary>SNP 标准: 杂合 (等位基因 1 与 2).</summary>
        StdHeterozygote = 6,

        /// <summary>SNP 标准: 等位基因 2.</summary>
        StdAllele2 = 7,

        Water = 8,
        /// <summary>
        /// H2O is an alias of Water (8).
        /// </summary>
        H2O = Water,

        /// <summary>相对定量的标准比较 (参照样本).</summary>
        StdRQ = 9,

        /// <summary>外侧冗余孔.</summary>
        RedundancyOutside = 10,

        /// <summary>内侧冗余孔.</summary>
        RedundancyInside = 11,
    }

    /// <summary>
    /// 拟合曲线类型.
    /// </summary>
    [Serializable]
    public enum FittedCurveType
    {
        None = 0,
        SimulatedLine = 1,
        SCurve = 2,
    }

    /// <summary>
    /// 荧光校准的数据类型.
    /// </summary>
    [Serializable]
    public enum CalibrationDataType
    {
        /// <summary>按当前增益校准荧光值</summary>
        Intensity = 0,

        /// <summary>全部数据换算到高增益, 不扣除各通道的弱光本底</summary>
        AllDataToHighWithoutSubeachWeakLight = 1,
    }

    /// <summary>
    /// 串扰校正方式.
    /// </summary>
    [Serializable]
    public enum CrosstalkCoe
    {
        Normal = 0,

        /// <summary>自动选择一个增益, 通道 1 与 2 之间不做串扰校正</summary>
        oneCrosstalk = 1,
    }
}
