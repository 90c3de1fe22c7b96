/*
 * Describes an experiment's reports: each of three reports (main, melt and Custom1) has its own
 * item list and print setting. An item ties a sample, detector and well to per-channel
 * absolute-quantification results with conclusions, plus column values keyed by column name. A
 * negative-judgement setting holds the basis and reference values used to judge conclusions, and
 * can be compared field by field. DeepClone cascades from the report through items and channel
 * results to the print settings, so a copy can be edited apart from the original.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 阴性判定依据. 同一依据的不同名字是同一个值的别名.
    /// </summary>
    [Serializable]
    public enum NegativeJudgementTargets
    {
        /// <summary>未设置 (使用默认设置).</summary>
        Unknown = 0,
        /// <summary>
        /// Aliases are equal values, so a switch can name only one of Unknown, None and Undefined;
        /// repeating one as a case label is a compile error.
        /// </summary>
        None = Unknown,
        Undefined = Unknown,

        /// <summary>按 Ct 判定.</summary>
        Ct = 1,
        CT = Ct,
        JudgeCt = Ct,

        /// <summary>按浓度 (终点荧光) 判定.</summary>
        Concentration = 2,
        JudgeConcentration = Concentration,
        EndPointRFU = Concentration,

        /// <summary>两者都用.</summary>
        All = 3,
        Both = All,
    }

    /// <summary>
    /// 绝对定量报告结论.
    /// </summary>
    [Serializable]
    public enum AqResultConclusion
    {
        None = 0,
        Positive = 1,
        Negative = 2,
    }

    /// <summary>
    /// 阴性判定设置: 判定依据与参考值.
    /// </summary>
    [Serializable]
    public class NegativeJudgementSetting
    {
        public NegativeJudgementSetting()
        {
        }

        /// <summary>
        /// This constructor always gives both reference values, while the parameterless one leaves
        /// both null.
        /// </summary>
        public NegativeJudgementSetting(double referenceConcentration, double referenceCt, NegativeJudgementTargets judgement)
        {
            ReferenceConcentration = referenceConcentration;
            ReferenceCt = referenceCt;
            Judgement = judgement;
        }

        public NegativeJudgementTargets Judgement { get; set; }

        public double? ReferenceCt { get; set; }

        public double? ReferenceConcentration { get; set; }

        /// <summary>
        /// 报告上印的参考值文本; 为空时印参考值本身.
        /// </summary>
        public string PrintReferenceValue { get; set; }

        /// <summary>
        /// 判断方式、参考值与印出的参考文本都相同 (文本 null 与空相同).
        /// </summary>
        public bool AreEqual(NegativeJudgementSetting other)
        {
            // With nullable comparison two nulls are equal, but null against 35 is not. Doubles
            // are compared exactly, so 35.0 and 35.0001 differ.
            return other != null && Judgement == other.Judgement && ReferenceCt == other.ReferenceCt
                && ReferenceConcentration == other.ReferenceConcentration
                && (PrintReferenceValue ?? string.Empty) == (other.PrintReferenceValue ?? string.Empty);
        }
    }

    /// <summary>
    /// 实验的报告: 各报告的条目与打印设置.
    /// </summary>
    [Serializable]
    public class ExperReport
    {
        public ExperReport()
        {
            // The three item lists start empty, and the print settings stay null until assigned;
            // DeepClone accepts null settings.
            Items = new ExperReportItemCollection();
            MeltItems = new ExperReportItemCollection();
            Custom1Items = new ExperReportItemCollection();
        }

        public ExperReportItemCollection Items { get; set; }

        public ExperReportItemCollection MeltItems { get; set; }

        public ExperReportItemCollection Custom1Items { get; set; }

        public ReportPrintSetting Setting { get; set; }

        public ReportPrintSetting MeltSetting { get; set; }

        public ReportPrintSetting Custom1Setting { get; set; }

        public ExperReport DeepClone()
        {
            var clone = (ExperReport)MemberwiseClone();
            // Unlike the settings, the three item lists are cloned without a null check, so they
            // must be non-null here.
            clone.Items = Items.DeepClone();
            clone.MeltItems = MeltItems.DeepClone();
            clone.Custom1Items = Custom1Items.DeepClone();
            clone.Setting = Setting == null ? null : Setting.DeepClone();
            clone.MeltSetting = MeltSetting == null ? null : MeltSetting.DeepClone();
            clone.Custom1Setting = Custom1Setting == null ? null : Custom1Setting.DeepClone();
            return clone;
        }
    }

    /// <summary>
    /// 一个样本一个检测器的报告条目.
    /// </summary>
    [Serializable]
    public class ExperReportItem
    {
        public ExperReportItem()
        {
            AqAssays = new AqReportAssayItemCollection();
            Properties = new StringProperties();
        }

        public string SampleId { get; set; }

        public string DetectorName { get; set; }

        public int WellIndex { get; set; }

        public bool? IsPrinted { get; set; }

        /// <summary>
        /// 各通道的绝对定量结果.
        /// </summary>
        public AqReportAssayItemCollection AqAssays { get; private set; }

        /// <summary>
        /// 报告列的值, 键为列名.
        /// </summary>
        public StringProperties Properties { get; private set; }

        public ExperReportItem DeepClone()
        {
            // Without rebuilding AqAssays, the clone would share the same channel-result list and
            // objects as the original.
            var clone = (ExperReportItem)MemberwiseClone();
            clone.AqAssays = new AqReportAssayItemCollection();
            foreach (var item in AqAssays)
                clone.AqAssays.Add(item.DeepClone());
            clone.Properties = Properties.DeepClone();
            return clone;
        }
    }

    [Serializable]
    public class ExperReportItemCollection : List<ExperReportItem>
    {
        public ExperReportItem Find(string sampleId, string detectorName, int wellIndex)
        {
            // All three keys must match, with exact string equality. If entries are duplicated the
            // first is returned, and null is returned when nothing matches.
            return this.FirstOrDefault(x => x.SampleId == sampleId && x.DetectorName == detectorName && x.WellIndex == wellIndex);
        }

        public ExperReportItemCollection DeepClone()
        {
            var clone = new ExperReportItemCollection();
            foreach (var item in this)
                clone.Add(item.DeepClone());
            return clone;
        }
    }

    /// <summary>
    /// 报告条目中一个通道的结果与结论.
    /// </summary>
    [Serializable]
    public class AqReportAssayItem
    {
        public byte ChannelIndex { get; set; }

        public string Title { get; set; }

        public bool IsPrinted { get; set; }

        public bool IsJudgeByCt { get; set; }

        /// <summary>
        /// 检测结果 (Ct 或浓度).
        /// </summary>
        public double DetectResult { get; set; }

        public double ReferenceValue { get; set; }

        public AqResultConclusion Conclusion { get; set; }

        public string PrintReferenceValue { get; set; }

        public AqReportAssayItem DeepClone()
        {
            // A shallow copy is enough because every member is a value type, an enum or an
            // immutable string.
            return (AqReportAssayItem)MemberwiseClone();
        }
    }

    [Serializable]
    public class AqReportAssayItemCollection : List<AqReportAssayItem>
    {
        public AqReportAssayItem Find(byte channelIndex)
        {
            // Returns the first result for that channel, or null when there is none.
            return this.FirstOrDefault(x => x.ChannelIndex == channelIndex);
        }
    }

    /// <summary>
    /// 报告打印设置.
    /// </summary>
    [Serializable]
    public class ReportPrintSetting
    {
        public ReportPrintSetting()
        {
            // A new setting prints on A4 with the default printer; PrinterName stays null until
            // set.
            PaperName = "A4";
            IsDefaultPrinterUsed = true;
            Properties = new StringProperties();
        }

        /// <summary>
        /// 纸张: A4, A5, Template (按模板) 或模板的纸张名.
        /// </summary>
        public string PaperName { get; set; }

        public bool IsDefaultPrinterUsed { get; set; }

        public string PrinterName { get; set; }

        public string DefaultTemplateName { get; set; }

        /// <summary>
        /// 曲线区分方式: "color" 或 "Style".
        /// </summary>
        public string PcrCurveDiscrimination { get; set; }

        public bool IsPrintOneAssayPerReport { get; set; }

        /// <summary>
        /// 报告设置列的值.
        /// </summary>
        public StringProperties Properties { get; private set; }

        public ReportPrintSetting DeepClone()
        {
            var clone = (ReportPrintSetting)MemberwiseClone();
            // Only Properties needs its own copy; the other members are strings and booleans.
            clone.Properties = Properties.DeepClone();
            return clone;
        }
    }
}
