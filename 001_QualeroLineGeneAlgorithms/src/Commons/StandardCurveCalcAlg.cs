/*
 * Fits the target's standard curve: Ct against log10 of known concentration over standards that
 * have both a Ct and a positive concentration, then derives R² and efficiency.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System;
    using System.Drawing;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 标准曲线: 标准品的 Ct 对 lg(已知浓度) 做线性回归.
    /// </summary>
    public class StandardCurveCalcAlg
    {
        public void Calculate(ICtAnalyzedTarget target, int wellCount)
        {
            PointF[] points = target.WcResults.Values
                .Where(x => x.TaskType == AssayTaskType.Standard && x.Ct > 0 && x.KnownConcentration > 0)
                .Select(x => new PointF((float)Math.Log10(x.KnownConcentration), (float)x.Ct))
                .ToArray();

            var stdCurve = new StdCurveResult
            {
                DetectorName = target.Assay.Detector.Name,
                ChannelIndex = target.ChannelIndex,
                NumberOfValidStandard = points.Length,
            };
            // The result is attached before the early return, so a target with too few standards
            // still reports its standard count, with slope 0. ConcentrationCalcAlg treats slope 0
            // as no curve.
            target.StdCurveResult = stdCurve;

            // 至少需要两个不同浓度的标准品.
            if (points.Select(x => x.X).Distinct().Count() < 2)
                return;

            LinearLeastSquareMethodResult fit = LinearLeastSquareMethod.Fitting(points);
            stdCurve.Slope = fit.Slope;
            stdCurve.Intercept = fit.Intercept;
            stdCurve.RSquare = fit.r * fit.r;
            // Example: slope −3.32 gives 10^(1/3.32) − 1 ≈ 2.0 − 1 = 1.0.
            stdCurve.Efficiency = fit.Slope == 0 ? 0 : Math.Pow(10, -1.0 / fit.Slope) - 1;
        }
    }
}
