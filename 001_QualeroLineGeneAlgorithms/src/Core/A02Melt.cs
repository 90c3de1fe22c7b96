/*
 * Extracts melt peaks from one well's melt curve. A spline is fitted to fluorescence against
 * temperature, differentiated on a 0.1 ℃ grid, and smoothed. Local maxima of the smoothed
 * derivative are measured for position, height, prominence and half-width. They are then filtered
 * by noise, height and the user limits, and thinned by spacing. The derivative grid and the
 * surviving peaks are written into one caller-supplied buffer at fixed offsets.
 */
namespace Qualero.LineGene.Algorithms.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 熔解峰提取.
    /// </summary>
    public static class A02Melt
    {
        public struct ControlParams
        {
            public bool Used;
            public double MinTm;
            public double MinWidth;
            public double MaxWidth;
            public double PeakSpace;
            public double PeakCloseFactor;
            public double MinTem;
            public double MaxTem;
        }

        /// <summary>
        /// All fields are zero and Used is false, so filtering falls back to the max_b-based height
        /// and skips the temperature, width and spacing limits.
        /// </summary>
        public static readonly ControlParams EmptyControlParams = new ControlParams();

        /// <summary>
        /// 未设置峰高下限时, 取各孔峰高统计 max_b[2] 的这一比例作下限 (同调用方的默认值).
        /// </summary>
        private const double DefaultHeightProb = 0.045;

        /// <summary>
        /// 数值起伏下限: 峰的突出高度至少为导数曲线最大绝对值的这一比例.
        /// </summary>
        private const double NoiseFloorProb = 0.005;

        /// <summary>
        /// 导数平滑窗口的半宽 (℃).
        /// </summary>
        private const double SmoothHalfWidth = 1.5;

        /// <summary>
        /// 峰的突出高度至少为导数噪声 (由荧光噪声与温度步长估计) 的这一倍数.
        /// </summary>
        private const double NoiseTimes = 4;

        private class Peak
        {
            public double Temp;
            public double Derivative;
            public double Prominence;
            public double Width;
        }

        /// <summary>
        /// 熔解曲线求导与找峰.
        /// temps (递增, 前 n 个有效) 与 y 为熔解荧光; 以 fmm 三次样条求 dF/dT, 峰取 −dF/dT
        /// (CalculateConfig.IsConvexPeak 为 false 时取 +dF/dT), 在 0.1 ℃ 网格上以 ±1.5 ℃ 的局部二次 loess 轻度平滑.
        /// 输出: outBuf[k] = temps[0] + 0.1·k ℃ 处的导数, k = 0..10(n−1) (直到 10n−1, 超出末温的格点取末温处的值);
        /// 自 outBuf[10n] 起依次为 (温度, 导数) 峰对, 以 0 结束, 按导数从大到小排列.
        /// 峰的条件: 局部极大且导数 &gt; 0; 突出高度 (相对两侧谷底中较高者) 超过导数噪声的 4 倍与最大导数的 0.5%, 且 ≥ p.MinTm
        /// (p.Used 为 false 时用 max_b[2]·4.5%, max_b[2] 为各孔峰突出高度的统计);
        /// p.Used 时还须 p.MinTem ≤ 温度 ≤ p.MaxTem, 半高宽 (℃) 在 [p.MinWidth, p.MaxWidth] 内
        /// (对应值 ≤ 0 时不限); 两峰相距小于 p.PeakSpace ℃ 时, 较低峰的导数须不低于较高峰的 p.PeakCloseFactor 倍才保留.
        /// setting 为该检测的熔解设置, 调用方已把其值折入 p, 此处不再读取.
        /// </summary>
        public static void Fitting(double[] temps, double[] y, int n, ControlParams p, double[] outBuf, double[] max_b, MeltAssayAnalysisSetting setting)
        {
            // Clamping n first means peakStart and every later loop never read past temps or y.
            n = Math.Min(n, Math.Min(temps.Length, y.Length));
            int peakStart = 10 * n;
            if (n < 2)
            {
                // With fewer than two points no derivative exists; only the peak area is zeroed,
                // and the grid slots keep whatever they held.
                WritePeaks(outBuf, peakStart, new List<Peak>());
                return;
            }

            double[] b = new double[n];
            double[] c = new double[n];
            double[] d = new double[n];
            CppFunction.fmm_spline(n, temps, y, b, c, d);
            // Multiplying by −1 turns a falling melt curve into positive peaks.
            double sign = CalculateConfig.IsConvexPeak ? -1 : 1;

            // 0.1 ℃ 网格上的导数
            double t0 = temps[0];
            double tLast = temps[n - 1];
            // Example: temps from 60 to 95 ℃ give 351 grid points. The 1e-6 guards against a
            // product like 349.9999 flooring one short.
            int gridCount = (int)Math.Floor((tLast - t0) * 10 + 1e-6) + 1;
            // The cap of 10(n−1)+1 keeps the grid inside the 10n slots reserved before peakStart.
            gridCount = Math.Max(1, Math.Min(gridCount, 10 * (n - 1) + 1));
            double[] deriv = new double[gridCount];
            for (int k = 0; k < gridCount; k++)
                deriv[k] = sign * SplineDerivative(temps, n, b, c, d, t0 + 0.1 * k);
            SmoothDerivative(deriv);

            // Continuing the example with n = 71: slots 351 to 709 repeat deriv[350], and peaks
            // begin at 710.
            int fill = Math.Min(peakStart, outBuf.Length);
            for (int k = 0; k < fill; k++)
                outBuf[k] = k < gridCount ? deriv[k] : deriv[gridCount - 1];

            // 导数噪声: 荧光噪声 σ 经相邻两点差分 / 平均温度步长, 再经平滑窗口 (约 2·半宽/步长 个点) 平均.
            double step = (tLast - t0) / (n - 1);
            double[] yy = new double[n];
            // Only the first n values go to the noise estimate, in a new array, so values of y
            // beyond n are excluded.
            Array.Copy(y, yy, n);
            // Example: with a 0.5 ℃ step, the noise is scaled by √2 / 0.5 and divided by √6. A
            // zero step disables the noise floor.
            double derivNoise = step > 0
                ? NumericsMethods.RobustNoise(yy) * Math.Sqrt(2) / step / Math.Sqrt(Math.Max(1, 2 * SmoothHalfWidth / step))
                : 0;

            List<Peak> peaks = FindPeaks(deriv, t0);
            peaks = FilterPeaks(peaks, deriv, p, max_b, NoiseTimes * derivNoise);
            WritePeaks(outBuf, peakStart, peaks);
        }

        /// <summary>
        /// 导数曲线的轻度平滑: 局部二次 loess, 窗口约 ±SmoothHalfWidth ℃ (tricube 权重).
        /// 二次局部多项式基本保持峰高与峰位, 去掉逐点求导放大的噪声.
        /// </summary>
        private static void SmoothDerivative(double[] deriv)
        {
            int m = deriv.Length;
            // A half-width of 1.5 ℃ gives 15 grid points on each side, so the window is 31.
            int window = 2 * (int)Math.Round(SmoothHalfWidth * 10) + 1;
            if (m < 7 || window < 5)
                return;
            double[] x = new double[m];
            for (int k = 0; k < m; k++)
                x[k] = k * 0.1;
            // The fit reads from a copy so that already-smoothed values do not feed later points.
            double[] src = (double[])deriv.Clone();
            // The span is the window's share of all points: 31/351 ≈ 0.088 in the example. Short
            // grids use span 1, and grids under 7 points are left unsmoothed.
            double span = Math.Min(1.0, (double)window / m);
            for (int k = 0; k < m; k++)
                deriv[k] = CppFunction.LoessPoint(m, x, src, k, span, 2);
        }

        /// <summary>
        /// 样条在 t 处的一阶导数.
        /// </summary>
        private static double SplineDerivative(double[] x, int n, double[] b, double[] c, double[] d, double t)
        {
            // The result uses the coefficients of the spline piece containing t; the derivative of
            // b·dx + c·dx² + d·dx³ is taken at dx.
            int i = NumericsMethods.FindInterval(x, n, t);
            double dx = t - x[i];
            return b[i] + dx * (2 * c[i] + 3 * d[i] * dx);
        }

        /// <summary>
        /// 局部极大: 温度 (抛物线细化到 0.1 ℃ 以内)、导数、突出高度与半高宽.
        /// </summary>
        private static List<Peak> FindPeaks(double[] deriv, double t0)
        {
            List<Peak> peaks = new List<Peak>();
            int m = deriv.Length;
            // Starting at 1 and stopping before m − 1 means a maximum at either end of the grid is
            // never reported.
            int k = 1;
            while (k < m - 1)
            {
                if (deriv[k] > deriv[k - 1])
                {
                    // 允许相等的平顶, 取平顶中点
                    int e = k;
                    while (e + 1 < m && deriv[e + 1] == deriv[k])
                        e++;
                    // A flat run counts as a peak only if it rose into it and falls after it; a
                    // rise into a plateau that then keeps rising is skipped.
                    if (e + 1 < m && deriv[e + 1] < deriv[k])
                    {
                        int top = (k + e) / 2;
                        peaks.Add(MeasurePeak(deriv, top, t0));
                    }
                    k = e + 1;
                }
                else
                {
                    k++;
                }
            }
            return peaks;
        }

        private static Peak MeasurePeak(double[] deriv, int k, double t0)
        {
            int m = deriv.Length;
            double top = deriv[k];

            // 两侧谷底: 向外直到遇到更高的点或端点
            int left = k;
            double leftMin = top;
            for (int i = k - 1; i >= 0; i--)
            {
                // Each side stops at the first point higher than the peak, so the valley lies
                // between this peak and its nearest taller neighbour.
                if (deriv[i] > top)
                    break;
                if (deriv[i] < leftMin)
                {
                    leftMin = deriv[i];
                    left = i;
                }
            }
            int right = k;
            double rightMin = top;
            for (int i = k + 1; i < m; i++)
            {
                if (deriv[i] > top)
                    break;
                if (deriv[i] < rightMin)
                {
                    rightMin = deriv[i];
                    right = i;
                }
            }
            // The higher of the two valleys sets the prominence, so a shoulder on a slope rates
            // low.
            double prominence = top - Math.Max(leftMin, rightMin);

            // 半高宽 (相对突出高度的一半)
            double half = top - prominence / 2;
            double lPos = left;
            for (int i = k; i > left; i--)
            {
                if (deriv[i - 1] <= half)
                {
                    // Linear interpolation between the two grid points around the half level gives
                    // a fractional index; the right side below mirrors it.
                    lPos = (i - 1) + (half - deriv[i - 1]) / (deriv[i] - deriv[i - 1]);
                    break;
                }
            }
            double rPos = right;
            for (int i = k; i < right; i++)
            {
                if (deriv[i + 1] <= half)
                {
                    rPos = i + (deriv[i] - half) / (deriv[i] - deriv[i + 1]);
                    break;
                }
            }

            double offset = 0;
            double value = top;
            if (k > 0 && k < m - 1)
            {
                // Example: neighbours 8 and 9 around top 10 give den −3 and offset 0.5 × (−1) /
                // (−3) ≈ 0.167, so the value is 10 + 0.25 × 0.167 ≈ 10.04. A non-negative den
                // keeps the grid point.
                double den = deriv[k - 1] - 2 * top + deriv[k + 1];
                if (den < 0)
                {
                    offset = 0.5 * (deriv[k - 1] - deriv[k + 1]) / den;
                    // The offset is clamped to half a grid step either way.
                    offset = Math.Max(-0.5, Math.Min(0.5, offset));
                    value = top - 0.25 * (deriv[k - 1] - deriv[k + 1]) * offset;
                }
            }

            return new Peak
            {
                Temp = t0 + 0.1 * (k + offset),
                Derivative = value,
                Prominence = prominence,
                Width = (rPos - lPos) * 0.1,
            };
        }

        private static List<Peak> FilterPeaks(List<Peak> peaks, double[] deriv, ControlParams p, double[] max_b, double noiseFloor)
        {
            double maxAbs = 0;
            for (int i = 0; i < deriv.Length; i++)
                maxAbs = Math.Max(maxAbs, Math.Abs(deriv[i]));
            double minHeight;
            if (p.Used)
                minHeight = p.MinTm;
            else
                minHeight = (max_b != null && max_b.Length > 2 && max_b[2] > 0) ? max_b[2] * DefaultHeightProb : 0;
            // Example: max_b[2] = 2 gives 0.09, maxAbs 10 gives 0.05 and a noise floor of 0.03.
            // The largest, 0.09, is used.
            minHeight = Math.Max(minHeight, Math.Max(maxAbs * NoiseFloorProb, noiseFloor));

            List<Peak> candidates = new List<Peak>();
            foreach (Peak pk in peaks)
            {
                // Peaks below zero, or flat relative to their valleys, are always dropped.
                if (pk.Derivative <= 0 || pk.Prominence <= 0 || pk.Prominence < minHeight)
                    continue;
                if (p.Used)
                {
                    if (pk.Temp < p.MinTem || pk.Temp > p.MaxTem)
                        continue;
                    if (p.MinWidth > 0 && pk.Width < p.MinWidth)
                        continue;
                    if (p.MaxWidth > 0 && pk.Width > p.MaxWidth)
                        continue;
                }
                candidates.Add(pk);
            }

            List<Peak> accepted = new List<Peak>();
            // Processing in descending height means a close pair is judged against the taller peak
            // already accepted. Example: PeakSpace 2 and factor 0.3 drop a 2.0 peak 1 ℃ from a
            // 10.0 peak, since 2.0 < 3.0.
            foreach (Peak pk in candidates.OrderByDescending(x => x.Derivative))
            {
                bool keep = true;
                if (p.Used && p.PeakSpace > 0)
                {
                    foreach (Peak a in accepted)
                    {
                        if (Math.Abs(a.Temp - pk.Temp) < p.PeakSpace && pk.Derivative < p.PeakCloseFactor * a.Derivative)
                        {
                            keep = false;
                            break;
                        }
                    }
                }
                if (keep)
                    accepted.Add(pk);
            }
            return accepted;
        }

        /// <summary>
        /// 自 start 起写 (温度, 导数) 对并以 0 结束; 放不下的峰舍去.
        /// </summary>
        private static void WritePeaks(double[] outBuf, int start, List<Peak> peaks)
        {
            if (start >= outBuf.Length)
                return;
            // One slot is reserved for the terminating 0. Example: a 730-long buffer with start
            // 710 holds (730 − 710 − 1) / 2 = 9 pairs, taken from the tallest down.
            int capacity = (outBuf.Length - start - 1) / 2;
            int count = Math.Min(capacity, peaks.Count);
            int pos = start;
            for (int i = 0; i < count; i++)
            {
                outBuf[pos++] = peaks[i].Temp;
                outBuf[pos++] = peaks[i].Derivative;
            }
            // Zeroing everything after the last pair writes the terminator and clears older peaks
            // left in the buffer.
            for (; pos < outBuf.Length; pos++)
                outBuf[pos] = 0;
        }
    }
}
