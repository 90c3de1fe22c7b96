/*
 * Sets every well's concentration from its Ct and the target's standard curve, and gives 0 when
 * there is no curve, the slope is 0, or the well has no Ct.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 由标准曲线与 Ct 计算浓度: 浓度 = 10^((Ct - 截距) / 斜率).
    /// </summary>
    public class ConcentrationCalcAlg
    {
        public void Calculate(ICtAnalyzedTarget target)
        {
            StdCurveResult stdCurve = target.StdCurveResult;
            bool hasStdCurve = stdCurve != null && stdCurve.Slope != 0;

            foreach (CtWcResult wcResult in target.WcResults.Values)
            {
                // Example: with slope −3.3, intercept 38 and Ct 28.1, the exponent is (28.1 − 38)
                // / −3.3 = 3, which gives a concentration of 1000.
                wcResult.Concentration = hasStdCurve && wcResult.Ct > 0
                    ? Math.Pow(10, (wcResult.Ct - stdCurve.Intercept) / stdCurve.Slope)
                    : 0;
            }
        }
    }
}
