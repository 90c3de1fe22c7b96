/*
 * Fits y = A·x² + B·x + C by least squares to a run of points and writes the fitted values back
 * over the y array. Fitting accumulates the power sums of the normal equations and solves them by
 * Cramer's rule, using HangLieShi for each 3×3 determinant. It returns the coefficients as a
 * SecondDegreeCurveCoefficient.
 */
namespace Qualero.LineGene.Algorithms
{
    using System;

    public class SecondDegreeCurveCoefficient
    {
        /// <summary>
        /// 获取或设置 "ax²" 的系数。
        /// </summary>
        public double A { get; set; }

        /// <summary>
        /// 获取或设置 "bx" 的系数。
        /// </summary>
        public double B { get; set; }

        /// <summary>
        /// 获取或设置常数项。
        /// </summary>
        public double C { get; set; }

        /// <summary>
        /// 根据 <paramref name="x"/> 值计算出模拟的 <c>y</c> 值。
        /// </summary>
        /// <param name="x">横坐标的值</param>
        /// <returns></returns>
        public double GetY(double x) {
            return this.A * x * x + this.B * x + this.C;
        }
    }

    /// <summary>
    /// 二次函数样条曲线拟合
    /// </summary>
    public static class SecondDegreeCurveFitting
    {
        /// <summary>
        /// Fixeds the 2nd part of the curve.
        /// </summary>
        /// <param name="ptx">The Ptx.</param>
        /// <param name="pty">The Pty.</param>
        /// <param name="beginIndex">The begin index.</param>
        /// <param name="count"></param>
        public static SecondDegreeCurveCoefficient Fitting(double[] ptx, double[] pty, int beginIndex = 0, int count = 4)
        {
            // The x and y arrays must have equal length.
            if (ptx.Length != pty.Length)
                throw new ArgumentException("ptx.Length != pty.Length");


            double x, y;
            double X = 0;
            double X2, Y;
            Y = X2 = 0;
            double XY = 0;
            double X3 = 0;
            double X2Y = 0;
            double X4 = 0;

            // A count below 4 means every point from beginIndex to the end is fitted, so 10 points
            // with beginIndex 2 give 8.
            if (count < 4)
                count = ptx.Length - beginIndex;

            //求解
            for (int n = 0; n < count; n++)
            {
                x = ptx[beginIndex + n];
                y = pty[beginIndex + n];
                X += x;
                Y += y;
                X2 += x * x;
                XY += x * y;
                X3 += x * x * x;
                X2Y += x * x * y;
                X4 += x * x * x * x;
            }
            //参数的求解.运用行列式
            double[] matrix = {count,X,X2,
                    X,X2,X3,
                    X2,X3,X4};
            // Determinant of the normal-equation matrix [n, Σx, Σx²; Σx, Σx², Σx³; Σx², Σx³, Σx⁴],
            // stored row by row.
            double detawx = HangLieShi(matrix);

            // A determinant below 0.01, negative values included, ends the fit: null is returned
            // and pty is left unchanged. For x = 1..4 the determinant is 80.
            if (detawx < 0.01)
                return null;

            // Replacing the first column with [Σy, Σxy, Σx²y] gives the numerator for C; the next
            // two blocks replace the second and third columns to get B and A.
            matrix[0] = Y;
            matrix[1] = X;
            matrix[2] = X2;
            matrix[3] = XY;
            matrix[4] = X2;
            matrix[5] = X3;
            matrix[6] = X2Y;
            matrix[7] = X3;
            matrix[8] = X4;
            double detaw1 = HangLieShi(matrix);

            matrix[0] = count;
            matrix[1] = Y;
            matrix[2] = X2;
            matrix[3] = X;
            matrix[4] = XY;
            matrix[5] = X3;
            matrix[6] = X2;
            matrix[7] = X2Y;
            matrix[8] = X4;
            double detaw2 = HangLieShi(matrix);

            matrix[0] = count;
            matrix[1] = X;
            matrix[2] = Y;
            matrix[3] = X;
            matrix[4] = X2;
            matrix[5] = XY;
            matrix[6] = X2;
            matrix[7] = X3;
            matrix[8] = X2Y;
            double detaw3 = HangLieShi(matrix);


            //数据的输出.
            for (int n = 0; n < count; n++)
            {
                x = ptx[beginIndex + n];

                // Overwrites the caller's y values across the fitted range, which SmoothCurve
                // relies on.
                pty[beginIndex + n] = (detaw1 + detaw2 * x + detaw3 * x * x) / detawx;

            }

            return new SecondDegreeCurveCoefficient() {
                A = detaw3/detawx,
                B = detaw2/detawx,
                C = detaw1/detawx,
            };

        }

        /// <summary>
        /// 行列式计算
        /// </summary>
        /// <param name="matrix">矩阵</param>
        /// <returns></returns>
        private static double HangLieShi(double[] matrix)
        {
            // Rule of Sarrus applied to a row-major 3×3 matrix.
            double detaw = matrix[0] * matrix[4] * matrix[8] + matrix[1] * matrix[5] * matrix[6] + matrix[2] * matrix[3] * matrix[7] -
                matrix[2] * matrix[4] * matrix[6] - matrix[5] * matrix[7] * matrix[0] - matrix[1] * matrix[3] * matrix[8];
            return detaw;
        }


      
    }
}
