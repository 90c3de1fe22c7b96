/*
 * Estimates a peak height by fitting ln y = A·d² + B with ordinary least squares, where d is the
 * distance from the middle index count/2, and returns e^B, the fitted value at the middle.
 */
namespace Qualero.LineGene.Algorithms
{
    using System.Linq;
    using System;

    /// <summary>
    /// 指数拟合最高点（熔解峰）
    /// </summary>
    public static class ExponentialFittingPeak
    {
        /// <summary>
        /// 拟合最高值
        /// </summary>
        public static double Fitting(double[] values)
        {
            int count = values.Length;
            double oriPeak = values[count / 2];

            double[] x = new double[count];
            double[] y = new double[count];
            for (int i = 0; i < count; i++)
            {
                x[i] = (double)(i - count / 2) * (i - count / 2);
                y[i] = values[i];
                // If any value is below 1 the fit is skipped and the raw middle value is returned.
                // For count 5 the squared offsets are 4, 1, 0, 1, 4.
                if (y[i] < 1) return oriPeak;
                y[i] = Math.Log(y[i]);
            }

            double x_avg = x.Sum() / count;
            double y_avg = y.Sum() / count;

            double tmpA = 0.0;
            double tmpB = 0.0;
            for (int i = 0; i < count; i++)
            {
                tmpA += (x[i] - x_avg) * (y[i] - y_avg);
                tmpB += (x[i] - x_avg) * (x[i] - x_avg);
            }

            double A = tmpA / tmpB;
            double B = y_avg - A * x_avg;
             

            return Math.Exp(x[count / 2] * A + B);

        }

        

    }
}
