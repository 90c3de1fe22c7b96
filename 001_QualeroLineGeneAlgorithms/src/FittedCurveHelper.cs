namespace Qualero.LineGene.Algorithms
{
    using System;
    using Models;

    /// <summary>
    /// 拟合曲线辅助类
    /// </summary>
    internal static class FittedCurveHelper
    {
        /// <summary>
        /// 获取拐点 CT 值
        /// </summary>
        /// <returns>The knee C.</returns>
        public static double GetKneeCycle(FittedCurve curve) {
            // Only simulated-line fits are supported; with the coefficient layout used here, index
            // 0 is the knee cycle.
            if(curve.CurveType == FittedCurveType.SimulatedLine) {
                // 目前仍使用此方法计算。
                return curve.Coefficients[0];
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// 获取指标的背景荧光
        /// </summary>
        /// <returns>The background intensity.</returns>
        public static double GetBackgroundIntensity(FittedCurve curve) {
            // For simulated-line fits, index 2 holds the background; any other curve type throws.
            if (curve.CurveType == FittedCurveType.SimulatedLine) {
                // 目前仍使用此方法计算。
                return curve.Coefficients[2];
            }

            throw new NotSupportedException();
        }
    }
}
