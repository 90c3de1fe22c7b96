/*
 * Declares what Ct algorithms see during analysis: the experiment, the current assay target, a
 * logger and fit results keyed by analyzed well. It also declares the target's settings, wells,
 * curves, per-well results and standard curve. The context creates targets and later writes them
 * back into the experiment.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System.Collections.Generic;
    using Qualero.LineGene.Algorithms.Core;
    using Qualero.LineGene.Commons.Log;
    using Qualero.LineGene.Models;

    /// <summary>
    /// Ct 分析的上下文: 实验、当前分析的检测与曲线拟合结果.
    /// </summary>
    public interface ICtAnalyzeAlgorithmContext
    {
        Experiment Exper { get; }

        ICtAnalyzedTarget CurrentTarget { get; }

        ILogger Logger { get; }

        /// <summary>
        /// CtCalcAlg and MaxSecondDerivativeCtAnalysisAlgorithm pick a target's fits by testing
        /// whether each key is in that target's Wells.
        /// </summary>
        IDictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults { get; }
    }

    /// <summary>
    /// 正在分析的检测: 设置、参与分析的孔与各孔的定量曲线.
    /// </summary>
    public interface ICtAnalyzedTarget
    {
        Assay Assay { get; }

        int ChannelIndex { get; }

        CtAssayAnalysisSetting CtSetting { get; }

        /// <summary>
        /// 定量曲线, 键为孔序号 (导入的标准品曲线的序号不小于孔数).
        /// </summary>
        IDictionary<int, double[]> QuanIntensities { get; }

        /// <summary>
        /// Contains only wells that are analyzed: non-omitted plate wells and imported standards.
        /// </summary>
        IList<AnalyzedWell> Wells { get; }

        string QuanCurveAlgorithmName { get; }

        /// <summary>
        /// 各孔的 Ct 结果.
        /// </summary>
        IDictionary<int, CtWcResult> WcResults { get; }

        /// <summary>
        /// Set by StandardCurveCalcAlg, then read by ConcentrationCalcAlg and copied to the results
        /// by AcceptAnalyzedResult.
        /// </summary>
        StdCurveResult StdCurveResult { get; set; }
    }
}
