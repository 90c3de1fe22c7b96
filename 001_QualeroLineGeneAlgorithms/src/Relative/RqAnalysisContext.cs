/*
 * Collects the relative-quantification inputs and the result object from either a gene study or a
 * single experiment, so the algorithm reads one shape. Both constructors create an RqResult if it
 * is missing and expose that same instance as Result, so the analysis writes land in the study or
 * the experiment.
 */
namespace Qualero.LineGene.Algorithms.Relative
{
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 相对定量分析的输入与输出: 设置、检测器、复孔汇总结果和要填写的 RqResult.
    /// </summary>
    public class RqAnalysisContext
    {
        /// <summary>
        /// 基因表达研究: 使用合并后的实验与研究的设置, 结果写入研究的 RqResult.
        /// </summary>
        public RqAnalysisContext(GeneStudyInfo studyInfo)
        {
            if (studyInfo.RqResult == null)
                studyInfo.RqResult = new RqResult();

            Setting = studyInfo.RqSetting;
            Result = studyInfo.RqResult;
            // Without a merged experiment, the detector and summary lists are empty. The analysis
            // then finds no controls and writes no rows.
            if (studyInfo.MergedExperiment != null)
            {
                Detectors = studyInfo.MergedExperiment.Detectors;
                ScResults = studyInfo.MergedExperiment.ScResults;
            }
            else
            {
                Detectors = new List<Detector>();
                ScResults = new List<CtScResult>();
            }
        }

        /// <summary>
        /// 单个实验: 使用实验的设置与 Ct 分析结果, 结果写入实验的 RqResult.
        /// </summary>
        public RqAnalysisContext(Experiment exper)
        {
            AnalysisResult result = exper.Analysis.Result;
            if (result.RqResult == null)
                result.RqResult = new RqResult();

            // Setting may be null. Execute then returns after clearing the result.
            Setting = exper.Analysis.Setting.RqSetting;
            Result = result.RqResult;
            Detectors = exper.Detectors;
            ScResults = result.ScResults;
        }

        public RqAnalysisSetting Setting { get; private set; }

        public RqResult Result { get; private set; }

        public IList<Detector> Detectors { get; private set; }

        /// <summary>
        /// 每个样本每个检测的复孔汇总 (CtMean, CtSD, ConcentrationMean, ConcentrationSD).
        /// </summary>
        public IList<CtScResult> ScResults { get; private set; }
    }
}
