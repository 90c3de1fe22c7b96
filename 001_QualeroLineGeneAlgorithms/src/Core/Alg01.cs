/*
 * Declares the value type that FittingSCurve fills for one fitted curve. It holds the knee cycle,
 * the baseline cycle range and level, the fit coefficients, the curve type used and an efficiency
 * estimate.
 */
namespace Qualero.LineGene.Algorithms.Core
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 扩增曲线拟合的结果结构.
    /// </summary>
    public static class Alg01
    {
        /// <summary>
        /// 一条扩增曲线的拟合结果: 拐点循环、基线范围与拟合系数. 循环从 1 开始.
        /// </summary>
        public struct SCurveFittingResult
        {
            public double KneeCycle;
            public short BaselineStartCycle;
            public short BaselineEndCycle;
            public double LinregBaseline;
            /// <summary>
            /// FittingSCurve writes v0..v4 of the Richards model into Coefficient1..5. It does not
            /// set Coefficient6..8.
            /// </summary>
            public double Coefficient1;
            public double Coefficient2;
            public double Coefficient3;
            public double Coefficient4;
            public double Coefficient5;
            public double Coefficient6;
            public double Coefficient7;
            public double Coefficient8;
            public FittedCurveType UsedMethod;
            public double Efficiency;
        }
    }
}
