/*
 * Presents one row of the relative quantification table. The id, ΔCt and RQ columns are read from
 * the standard deviation result on each access, and the sample name comes from the sample passed
 * in. A RelativeQuanResult is built once from the same numbers for the bar chart.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;

    /// <summary>
    /// 相对定量结果表的一行: 一个样本一个目标检测器的 ΔCt、ΔΔCt 与 RQ (及上下限).
    /// </summary>
    public class RqAnalysisResultTableViewModel : ViewModelBase
    {
        public RqAnalysisResultTableViewModel(RqSdResult sdResult, Sample sample, Detector detector)
        {
            this.SdResult = sdResult;
            // Avg, Max and Min are copied as numbers at construction. The chart object keeps these
            // values even if the result changes later, while the table getters read the result
            // each time.
            this.RqResult = new RelativeQuanResult
            {
                Sample = sample,
                Detector = detector,
                Avg = sdResult.Avg,
                Max = sdResult.Max,
                Min = sdResult.Min,
            };
        }

        public RqSdResult SdResult { get; private set; }

        /// <summary>
        /// 样本、检测器与 RQ (平均值、上限、下限), 画柱状图用.
        /// </summary>
        public RelativeQuanResult RqResult { get; private set; }

        public string SampleId
        {
            // SampleId and DetectorName come from the result, not from the sample and detector
            // passed in. They match the result even when those objects were newly built from its
            // ids.
            get { return this.SdResult.SampleId; }
        }

        public string SampleName
        {
            // This is the only column read from the Sample passed in.
            get { return this.RqResult.Sample.SampleName; }
        }

        public string DetectorName
        {
            get { return this.SdResult.DetectorName; }
        }

        public double DeltaCtMean
        {
            get { return this.SdResult.DeltaCtMean; }
        }

        public double DeltaCtSD
        {
            get { return this.SdResult.DeltaCtSD; }
        }

        public double DeltaDeltaCt
        {
            get { return this.SdResult.DeltaDeltaCt; }
        }

        public double RQ
        {
            // The RQ columns expose the result's Avg, Min and Max under table names.
            get { return this.SdResult.Avg; }
        }

        public double RQMin
        {
            get { return this.SdResult.Min; }
        }

        public double RQMax
        {
            get { return this.SdResult.Max; }
        }
    }
}
