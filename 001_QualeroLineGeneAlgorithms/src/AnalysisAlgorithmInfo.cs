namespace Qualero.LineGene.Algorithms
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 分析算法信息.
    /// </summary>
    public class AnalysisAlgorithmInfo
    {
        /// <summary>
        /// CT 算法信息.
        /// </summary>
        public readonly CtAnalysisAlgInfo AlgInfo;

        /// <summary>
        /// 根据 <see cref="AnalysisAlgorithmInfo.AlgInfo"/>，得到算法对象的方法.
        /// </summary>
        public readonly Func<CtAnalysisAlgInfo, IAnalysisAlgorithm> AlgorithmProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalysisAlgorithmInfo"/> class.
        /// </summary>
        /// <param name="algInfo">ct 算法信息.</param>
        /// <param name="algorithmProvider">根据算法信息创建算法对象的方法.</param>
        public AnalysisAlgorithmInfo(CtAnalysisAlgInfo algInfo, Func<CtAnalysisAlgInfo, IAnalysisAlgorithm> algorithmProvider) {
            // The algorithm object is not created here; it is built later through the provider
            // delegate.
            this.AlgInfo = algInfo;
            this.AlgorithmProvider = algorithmProvider;
        }
    }
}
