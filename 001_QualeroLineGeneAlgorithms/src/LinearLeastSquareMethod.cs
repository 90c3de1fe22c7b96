/*
 * Fits a straight line y = Slope·x + Intercept to points by ordinary least squares and reports r
 * alongside it. Fitting centres the points on their means, accumulates the cross and squared
 * deviations, and returns a LinearLeastSquareMethodResult whose GetY evaluates the line.
 */
namespace Qualero.LineGene.Algorithms
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    #region LinearLeastSquareMethodResult

    /// <summary>
    /// 斜率和截距及决定系数的数量关系以及意义：<br />
    /// 先来说下不加权值的最小二乘法：<br />
    /// 斜率与截距都有了，可以称为拟合方程 y=kx+b；再根据方程即可预测x对应的y；<br />
    /// 决定系数就住了一个主要作用，判断这个拟合方程是否靠谱.<br />
    /// 一般来说决定系数在0.60以上，就认为这个方程可以用来预测。<br />
    /// ( 但是有一点，斜率越大原始数据的离散程度将直接造成决定系数的降低，<br />
    /// 这也是斜率大而决定系数低的主要原因；<br />
    /// 如果是线性拟合，可以进行对数线性转换来调整使决定系数变得更高 )
    /// </summary>
    public class LinearLeastSquareMethodResult {
        /// <summary>
        /// 斜率
        /// </summary>
        public readonly float Slope;
        /// <summary>
        /// 截距
        /// </summary>
        public readonly float Intercept;
        /// <summary>
        /// 决定系数
        /// </summary>
        public readonly float r;

        /// <summary>
        /// 初始化 <see cref="LinearLeastSquareMethodResult"/> 类的新实例。
        /// </summary>
        /// <param name="slope">斜率</param>
        /// <param name="intercept">截距</param>
        /// <param name="r">决定系数</param>
        public LinearLeastSquareMethodResult(float slope, float intercept, float r) {
            this.Slope = slope;
            this.Intercept = intercept;
            this.r = r;
        }

        /// <summary>
        /// 根据 <paramref name="x"/> 值计算出模拟的 <c>y</c> 值。
        /// </summary>
        /// <param name="x">横坐标的值</param>
        public float GetY(float x) {
            return this.Intercept + this.Slope * x;
        }
    }

    #endregion

    #region LinearLeastSquareMethod

    /// <summary>
    /// 线性最小二乘法线性拟合（LinearLeastSquareMethod）
    /// </summary>
    public static class LinearLeastSquareMethod {
        /// <summary>
        /// 线性最小二乘法线性拟合（LinearLeastSquareMethod）
        /// </summary>
        public static LinearLeastSquareMethodResult Fitting(IEnumerable<PointF> points) {
            // With zero or one point there is no line, so slope, intercept and r are all 0.
            if (points.Count() <= 1)
                return new LinearLeastSquareMethodResult(0f, 0f, 0f);

            float tmp_num0 = 0f, tmp_num1 = 0f, tmp_num2 = 0f;
            float x_avg = points.Average(pt => pt.X);
            float y_avg = points.Average(pt => pt.Y);
            foreach (var pt in points) {
                tmp_num1 += (pt.X - x_avg) * (pt.Y - y_avg);
                tmp_num0 += (pt.X - x_avg) * (pt.X - x_avg);
                tmp_num2 += (pt.Y - y_avg) * (pt.Y - y_avg);
            }

            // When every X is equal the line is vertical: slope and intercept are reported as
            // float.MaxValue and r as 0.
            if (tmp_num0 == 0) {
                return new LinearLeastSquareMethodResult(float.MaxValue, float.MaxValue, 0f);
            }

            float slope = tmp_num1 / tmp_num0;
            // r is the signed correlation coefficient in [-1, 1], not its square. For (1,2),
            // (2,4), (3,6) the sums are 4, 2 and 8, giving slope 2, r = 4/√16 = 1 and intercept 0.
            // If every Y is equal, r is 0/0 and comes out NaN.
            float r = tmp_num1 / (float)Math.Sqrt(tmp_num0 * tmp_num2);
            float intercept = y_avg - x_avg * slope;
            return new LinearLeastSquareMethodResult(slope, intercept, r);
        }

    }

    #endregion
}
