/*
 * Re-sorts each well's melt peaks by derivative, highest first, and counts those at or above the
 * assay's peak threshold. Execute only forwards to the internal static routine.
 */
namespace Qualero.LineGene.Algorithms.Melt
{
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 熔解峰计数: 峰阈值改变后, 重新统计每孔高于阈值的峰.
    /// </summary>
    public class MeltPeakCountAlgorithm : IAnalysisAlgorithm
    {
        public void Execute(Experiment exper)
        {
            CountValidPeaks(exper);
        }

        /// <summary>
        /// 峰按导数 (峰高) 从大到小排列, 有效峰 (导数不小于该检测的峰阈值) 在前,
        /// <see cref="MeltWcResult.ValidPeakCount"/> 为有效峰个数.
        /// </summary>
        internal static void CountValidPeaks(Experiment exper)
        {
            foreach (MeltAssayResult assayResult in exper.Analysis.Result.MeltResult.AssayResults)
            {
                foreach (MeltWcResult wcResult in assayResult.WcResults)
                {
                    // A well with no peaks array gets a count of zero, and Peaks stays null.
                    if (wcResult.Peaks == null)
                    {
                        wcResult.ValidPeakCount = 0;
                        continue;
                    }
                    // Sorting first makes the first ValidPeakCount entries the valid ones.
                    // Example: derivatives 0.2, 0.9, 0.5 with threshold 0.4 become 0.9, 0.5, 0.2
                    // and a count of 2.
                    wcResult.Peaks = wcResult.Peaks.OrderByDescending(x => x.Derivative).ToArray();
                    wcResult.ValidPeakCount = wcResult.Peaks.Count(x => x.Derivative >= assayResult.PeakThreshold);
                }
            }
        }
    }
}
