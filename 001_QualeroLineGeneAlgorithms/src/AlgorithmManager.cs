/*
 * Holds two process-wide algorithm objects behind static properties: the analysis manager and the
 * run algorithm. The analysis manager keeps an ordered table of six named entries, four Ct
 * algorithms followed by two quantification-curve names, and each entry has an optional factory.
 * GetCtAlgorithmInfos returns the table's info in that order. GetCtAlgorithm finds an entry by
 * exact name that has a factory and builds a new algorithm from it, falling back to the Linreg
 * entry otherwise. GetAlgorithm ignores the table and returns a new controller for the given
 * reason.
 */
namespace Qualero.LineGene.Algorithms
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms.Commons;

    /// <summary>
    /// 算法入口: 分析算法与运行时算法.
    /// </summary>
    public static class AlgorithmManager
    {
        /// <summary>
        /// Both instances are created once, when the type is first used, and every caller shares
        /// them.
        /// </summary>
        private static readonly IAnalysisAlgorithmManager analysis = new AnalysisAlgorithmManager();
        private static readonly IRunAlgorithm runAlgorithm = new RunAlgorithm();

        public static IAnalysisAlgorithmManager Analysis
        {
            get { return analysis; }
        }

        public static IRunAlgorithm RunAlgorithm
        {
            get { return runAlgorithm; }
        }
    }

    /// <summary>
    /// 分析算法管理.
    /// </summary>
    public interface IAnalysisAlgorithmManager
    {
        /// <summary>
        /// 按分析原因得到分析算法.
        /// </summary>
        IAnalysisAlgorithm GetAlgorithm(AnalysisReason reason);

        /// <summary>
        /// 全部算法信息: 前四个是 Ct 算法, 后两个是定量曲线算法.
        /// </summary>
        CtAnalysisAlgInfo[] GetCtAlgorithmInfos();
    }

    /// <summary>
    /// The Analysis property is typed as the base interface, so callers must cast to reach
    /// GetCtAlgorithm.
    /// </summary>
    public interface IAnalysisAlgorithmManagerEx : IAnalysisAlgorithmManager
    {
        /// <summary>
        /// 按名称得到 Ct 算法; 名称未知时使用 Linreg.
        /// </summary>
        IAnalysisAlgorithm GetCtAlgorithm(string algorithmName);
    }

    /// <summary>
    /// 算法名称.
    /// </summary>
    public static class AlgorithmNames
    {
        /// <summary>
        /// These strings are matched with ordinal, case-sensitive equality in GetCtAlgorithm, so a
        /// stored name must match exactly.
        /// </summary>
        public static class Ct
        {
            public const string Default = "Default";
            public const string HighSensitivity = "high_sensitivity";
            public const string Linreg = "Linreg";
            public const string MaxSecondDerivative = "MaxSecondDerivative";
        }
    }

    /// <summary>
    /// 定量曲线算法名称.
    /// </summary>
    public static class QuanCurveAlgorithmNames
    {
        public static class QuanCurve
        {
            public const string AbsoluteFluorescence = "Absolute";
            public const string RelativeFluorescence = "Relative";
        }
    }

    internal class AnalysisAlgorithmManager : IAnalysisAlgorithmManagerEx
    {
        /// <summary>
        /// The order is the contract behind GetCtAlgorithmInfos (Ct entries first, curve entries
        /// last). The two curve entries have no factory, so they can be listed but never built.
        /// Default, HighSensitivity and Linreg all build the same CtAnalysisAlgorithm type.
        /// </summary>
        private readonly List<AnalysisAlgorithmInfo> _algorithms = new List<AnalysisAlgorithmInfo>
        {
            new AnalysisAlgorithmInfo(new CtAnalysisAlgInfo(AlgorithmNames.Ct.Default, true, true), info => new CtAnalysisAlgorithm()),
            new AnalysisAlgorithmInfo(new CtAnalysisAlgInfo(AlgorithmNames.Ct.HighSensitivity, true, true), info => new CtAnalysisAlgorithm()),
            new AnalysisAlgorithmInfo(new CtAnalysisAlgInfo(AlgorithmNames.Ct.Linreg, true, true), info => new CtAnalysisAlgorithm()),
            new AnalysisAlgorithmInfo(new CtAnalysisAlgInfo(AlgorithmNames.Ct.MaxSecondDerivative, false, false), info => new MaxSecondDerivativeCtAnalysisAlgorithm()),
            new AnalysisAlgorithmInfo(new CtAnalysisAlgInfo(QuanCurveAlgorithmNames.QuanCurve.AbsoluteFluorescence, true, true), null),
            new AnalysisAlgorithmInfo(new CtAnalysisAlgInfo(QuanCurveAlgorithmNames.QuanCurve.RelativeFluorescence, true, true), null),
        };

        /// <summary>
        /// A new controller is made on every call; only the reason reaches it.
        /// </summary>
        public IAnalysisAlgorithm GetAlgorithm(AnalysisReason reason)
        {
            return new AnalysisAlgorithmController(reason);
        }

        /// <summary>
        /// Builds a new array on every call, in table order.
        /// </summary>
        public CtAnalysisAlgInfo[] GetCtAlgorithmInfos()
        {
            return _algorithms.Select(x => x.AlgInfo).ToArray();
        }

        public IAnalysisAlgorithm GetCtAlgorithm(string algorithmName)
        {
            // Example: "Absolute" matches an entry whose factory is null, so it resolves to
            // Linreg, as do null and unknown names. First cannot fail here because the table
            // always contains Linreg.
            AnalysisAlgorithmInfo info = _algorithms.FirstOrDefault(x => x.AlgInfo.Name == algorithmName && x.AlgorithmProvider != null)
                ?? _algorithms.First(x => x.AlgInfo.Name == AlgorithmNames.Ct.Linreg);
            // The factory receives its own entry's info; the factories shown ignore it and return
            // a fresh instance each time.
            return info.AlgorithmProvider(info.AlgInfo);
        }
    }
}
