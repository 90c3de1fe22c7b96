namespace Qualero.LineGene.Models
{
    using System;

    /// <summary>
    /// 实验导出的项目 (可组合). 服务端与 Excel 导出用不同的名字称呼同一项目, 这些名字是同一个值的别名;
    /// 显示文本取最先声明的名字 (<see cref="I18nHelper.GetEnumText"/>).
    /// </summary>
    [Flags]
    [Serializable]
    public enum ExperExportItems
    {
        None = 0,

        /// <summary>检测器 (目标).</summary>
        Detector = 0x1,

        Sample = 0x2,

        Plate = 0x4,

        RunProgram = 0x8,

        /// <summary>定量阶段的原始荧光.</summary>
        QuanRawData = 0x10,

        /// <summary>分析后的扩增曲线 (每个染料一张表).</summary>
        QuanAmpData = 0x20,
        QuanAmpResults = QuanAmpData,
        QuanAmp = QuanAmpData,

        /// <summary>熔解阶段的原始荧光.</summary>
        MeltRawData = 0x40,

        /// <summary>Ct 与浓度结果.</summary>
        QuanResult = 0x80,

        SnpResult = 0x100,

        RelativeResult = 0x200,

        /// <summary>熔解峰.</summary>
        MeltResult = 0x400,

        MeltDetailResult = 0x800,
        MeltDetailsResult = MeltDetailResult,

        HRMRaw = 0x1000,

        HRMAligned = 0x2000,

        HRMDifference = 0x4000,

        /// <summary>终点荧光 (按阶段导出).</summary>
        EndPointResults = 0x8000,
        EndPoint = EndPointResults,

        /// <summary>Ct 结果 (按阶段导出).</summary>
        QuanCtResults = 0x10000,
        QuanCt = QuanCtResults,

        /// <summary>板上的定量结果 (按阶段导出).</summary>
        QuantPlateResults = 0x20000,
        QuanPlate = QuantPlateResults,

        QuanSummary = 0x40000,

        /// <summary>等位基因分布 (按阶段导出).</summary>
        AllelicDisResults = 0x80000,
        AllelicDiscrimination = AllelicDisResults,

        /// <summary>基因表达 (按阶段导出).</summary>
        GeneExpressionResults = 0x100000,
        GeneExpression = GeneExpressionResults,

        /// <summary>熔解曲线 (按阶段导出).</summary>
        MeltAmpResults = 0x200000,
        MeltAmp = MeltAmpResults,

        /// <summary>熔解导数曲线 (按阶段导出).</summary>
        MeltDerResults = 0x400000,
        MeltDer = MeltDerResults,

        /// <summary>熔解峰 (按阶段导出).</summary>
        MeltPeakResults = 0x800000,
        MeltingPeaks = MeltPeakResults,

        /// <summary>板上的熔解结果 (按阶段导出).</summary>
        MeltPlateResults = 0x1000000,
        MeltPlate = MeltPlateResults,

        /// <summary>熔解汇总 (按阶段导出).</summary>
        MeltSummary = 0x2000000,
        meltrpt = MeltSummary,
    }

    /// <summary>
    /// 查询条件: 列名、运算符 (=, &lt;, like ...) 与值. 值的类型决定比较方式 (整数、实数、日期或文本).
    /// </summary>
    [Serializable]
    public class QueryCond
    {
        public string Name { get; set; }

        public string Operator { get; set; }

        public object Value { get; set; }
    }
}
