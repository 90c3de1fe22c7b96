/*
 * Runs one analysis that reads and updates an Experiment in place.
 */
namespace Qualero.LineGene.Algorithms
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 分析算法: 在实验上就地执行一次分析.
    /// </summary>
    public interface IAnalysisAlgorithm
    {
        void Execute(Experiment exper);
    }
}
