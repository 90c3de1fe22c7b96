/*
 * Computes Ct values for the current target by the threshold method. First, each fitted well's
 * curve is shifted down in place by its fitted baseline. Next, the threshold is derived
 * automatically when the setting asks for it and written back to the setting. Finally, each well's
 * Ct is interpolated from the last upward crossing of that threshold. Wells without a fit, or with
 * no knee, get Ct 0.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms.Core;
    using Qualero.LineGene.Models;

    /// <summary>
    /// Ct 计算 (阈值法): 扣除基线, 确定阈值 (自动或手动), 再求曲线穿过阈值的循环数.
    /// </summary>
    public class CtCalcAlg
    {
        public void Calculate(ICtAnalyzeAlgorithmContext context)
        {
            ICtAnalyzedTarget target = context.CurrentTarget;

            // 扣除基线: 曲线拟合后基线已被拉平, 其水平为 LinregBaseline.
            var results = new Dictionary<int, Alg01.SCurveFittingResult>();
            // The subtraction changes the target's own curve arrays, which AcceptAnalyzedResult
            // later stores; calling this twice would subtract the baseline twice.
            foreach (var kv in context.SCurveResults.Where(x => target.Wells.Contains(x.Key)))
            {
                results[kv.Key.WellIndex] = kv.Value;
                double[] intensities = target.QuanIntensities[kv.Key.WellIndex];
                for (int i = 0; i < intensities.Length; i++)
                    intensities[i] -= kv.Value.LinregBaseline;
            }

            if (target.CtSetting.AutomaticThreshold)
                target.CtSetting.Threshold = Math.Round(CalculateAutoThreshold(target, results), 2);
            double threshold = target.CtSetting.Threshold;

            foreach (var kv in target.WcResults)
            {
                Alg01.SCurveFittingResult result;
                double[] intensities;
                // A well counts as amplified only when it has a fit whose KneeCycle is positive.
                bool amplified = results.TryGetValue(kv.Key, out result) && result.KneeCycle > 0;
                kv.Value.Ct = amplified && target.QuanIntensities.TryGetValue(kv.Key, out intensities)
                    ? CalculateCt(intensities, threshold)
                    : 0;
            }

            context.Logger.Info("Threshold={0}, ChannelIndex={1}", threshold, target.ChannelIndex);
        }

        /// <summary>
        /// 自动阈值. 绝对荧光: 噪声线 (基线 SD 的倍数) 限定在 [MinThreshold, MaxThreshold] 内;
        /// 相对荧光 (log2 曲线): 扩增孔平台高度中位数的 10%.
        /// </summary>
        private static double CalculateAutoThreshold(ICtAnalyzedTarget target, IDictionary<int, Alg01.SCurveFittingResult> results)
        {
            // The literal matches QuanCurveAlgorithmNames.QuanCurve.RelativeFluorescence.
            if (target.QuanCurveAlgorithmName == "Relative")
            {
                double[] plateaus = results.Where(x => x.Value.KneeCycle > 0)
                    .Select(x => target.QuanIntensities[x.Key].Max())
                    .OrderBy(x => x).ToArray();
                // Takes the upper-middle element: plateaus 2, 4, 6, 8 give index 2, so the
                // threshold is 6 × 0.1 = 0.6. With no amplified wells the threshold is 1.
                return plateaus.Length == 0 ? 1 : plateaus[plateaus.Length / 2] * 0.1;
            }

            // The absolute path clamps the SD-based value into [MinThreshold, MaxThreshold].
            double threshold = Math.Max(target.CtSetting.SDThreshold, CalculateConfig.MinThreshold);
            return Math.Min(threshold, CalculateConfig.MaxThreshold);
        }

        /// <summary>
        /// 曲线最后一次从阈值以下升到阈值以上的位置 (两点间线性插值), 以从 1 开始的循环数表示.
        /// 曲线始终在阈值以上或最后仍在阈值以下时没有 Ct (0).
        /// </summary>
        public static double CalculateCt(double[] intensities, double threshold)
        {
            int last = intensities.Length - 1;
            int below = last;
            // Scans backward from the end, skipping values at or above the threshold, to find the
            // last sub-threshold point.
            while (below >= 0 && intensities[below] >= threshold)
                below--;

            if (below < 0 || below == last)
                return 0;

            double y0 = intensities[below];
            double y1 = intensities[below + 1];
            // Example: values [0, 0.1, 0.3, 0.9, 2.0] with threshold 0.5 stop at index 2. The
            // result is 2 + (0.5 − 0.3) / 0.6 + 1 ≈ 3.33. An empty array also returns 0.
            return below + (threshold - y0) / (y1 - y0) + 1;
        }
    }
}
