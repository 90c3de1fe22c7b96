/*
 * Stateless array routines for curve processing: running-lines and loess smoothing, spline and
 * monotone Hermite interpolation, baseline subtraction, S-curve replacement, post-smoothing
 * correction, spike and saturation-dip repair, and export resampling. Most routines rewrite the
 * array they are given; ChaZhi, QuanBeautify, CalcuDeriByDiff, MovingAverage and
 * CalcuDerivativesForExport build new arrays instead. Cubic segments share one layout, y[i] +
 * dx·(b[i] + dx·(c[i] + dx·d[i])) with dx measured from x[i], so fmm_spline and MonotoneHermite
 * coefficients are evaluated by the same code. LineFit, MovingAverage and RobustNoise are the
 * shared building blocks.
 */
namespace Qualero.LineGene.Algorithms.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 数值方法: 平滑、插值、基线与平台修正.
    /// 除注明返回值者外, 各方法都就地修改传入的数组. 所有方法无共享状态, 可并行调用.
    /// </summary>
    public static class NumericsMethods
    {
        /// <summary>
        /// 认为已饱和的荧光读数下限 (满量程约 10 万).
        /// </summary>
        private const double SaturationLevel = 80000;

        /// <summary>
        /// 饱和段内允许填补的最长凹坑 (读数个数).
        /// </summary>
        private const int MaxSaturationGap = 3;

        #region 平滑

        /// <summary>
        /// 超级平滑 (Friedman running-lines) 的固定跨度形式: 每点取以其为中心、左右各 round(span·n/2) 个点
        /// (至少各 1 个) 的对称窗口作最小二乘直线, 取直线在该点的值. 两端窗口向内平移. x 为序号. 结果写回 y.
        /// </summary>
        public static void SupsmoFitting(double[] y, double span)
        {
            if (y == null || y.Length < 3)
                return;
            // Example: span 0.1 with 40 points gives 0.5·0.1·40 + 0.5 = 2.5, so half is 2 and the
            // window is 5 points.
            int half = (int)(0.5 * span * y.Length + 0.5);
            RunningLines(y, Math.Max(1, half));
        }

        /// <summary>
        /// 同 SupsmoFitting, 但窗口点数不少于 n: 半宽 = max(round(span·长度/2), n/2), 窗口为 2·半宽+1 个点.
        /// 短曲线 (如 40 个循环) 用它作轻度平滑.
        /// </summary>
        public static void PointsSupsmoFitting(double[] y, double span, int n)
        {
            if (y == null || y.Length < 3)
                return;
            int half = (int)(0.5 * span * y.Length + 0.5);
            // n/2 is integer division, so n = 7 forces half ≥ 3 and a window of at least 7 points.
            half = Math.Max(half, n / 2);
            RunningLines(y, Math.Max(1, half));
        }

        /// <summary>
        /// 固定跨度的 loess 平滑 (二次局部多项式, tricube 权重), x 为横坐标 (递增), 结果写回 y.
        /// span 为窗口点数占总点数的比例; span ≥ 1 时用全部点并放大带宽.
        /// </summary>
        public static void my_loess_pre(double[] x, double[] y, double span)
        {
            if (x == null || y == null)
                return;
            int n = Math.Min(x.Length, y.Length);
            // The same span is passed for every point, as a per-point array, to
            // CppFunction.my_loess_pre.
            double[] spans = new double[n];
            for (int i = 0; i < n; i++)
                spans[i] = span;
            CppFunction.my_loess_pre(n, x, y, spans);
        }

        /// <summary>
        /// running-lines 平滑: 窗口 2·half+1 个点, 前缀和使每个窗口 O(1).
        /// </summary>
        private static void RunningLines(double[] y, int half)
        {
            int n = y.Length;
            // The window is capped at n, so a very large half gives one global line.
            int k = Math.Min(2 * half + 1, n);
            double[] sy = new double[n + 1];
            double[] sxy = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                sy[i + 1] = sy[i] + y[i];
                // These are prefix sums. A window's Σy is sy[hi+1] − sy[lo], and accumulating
                // i·y[i] gives Σxy with one subtraction, so each window costs O(1).
                sxy[i + 1] = sxy[i] + i * y[i];
            }
            double[] result = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The window is centred when possible and shifted inward near the ends, so it
                // always has exactly k points. With n = 10 and k = 5, i = 0 uses 0..4 and i = 9
                // uses 5..9.
                int lo = i - (k - 1) / 2;
                if (lo < 0)
                    lo = 0;
                int hi = lo + k - 1;
                if (hi > n - 1)
                {
                    hi = n - 1;
                    lo = hi - k + 1;
                }
                double m = hi - lo + 1;
                double sumY = sy[hi + 1] - sy[lo];
                double sumXY = sxy[hi + 1] - sxy[lo];
                double meanX = (lo + hi) / 2.0;
                double meanY = sumY / m;
                // Σ(x − x̄)² 对连续整数为 m(m² − 1)/12
                double sxx = m * (m * m - 1) / 12.0;
                // Σxy − m·x̄·ȳ equals Σ(x − x̄)(y − ȳ) over the window.
                double cov = sumXY - m * meanX * meanY;
                // sxx is 0 only for a one-point window, where the slope is taken as 0.
                double slope = sxx > 0 ? cov / sxx : 0;
                // This is the window line's value at i, which sits off-centre in the shifted end
                // windows.
                result[i] = meanY + slope * (i - meanX);
            }
            // Results are buffered so that later windows still read the unsmoothed input.
            Array.Copy(result, y, n);
        }

        #endregion

        #region 样条与插值

        /// <summary>
        /// 在 u[0..nu−1] 处计算样条值写入 v. 样条由 (x, y) 与 CppFunction.fmm_spline 给出的 b, c, d 描述.
        /// method: 1 = 周期样条 (u 折回 [x0, x_{n−1}]); 2 = 自然样条 (左端外推不含三次项); 3 = fmm.
        /// 区间外用端段三次式外推.
        /// </summary>
        public static void spline_eval_1(int method, int nu, double[] u, double[] v, int n, double[] x, double[] y, double[] b, double[] c, double[] d)
        {
            if (n <= 0)
                return;
            double period = x[n - 1] - x[0];
            for (int l = 0; l < nu; l++)
            {
                double ul = u[l];
                if (method == 1 && n > 1 && period > 0)
                {
                    // The periodic method folds u into [x0, x0 + period). C#'s % keeps the
                    // dividend's sign, so negative remainders are shifted up; for example, x0 = 0,
                    // period 10 and u = −3 give 7.
                    ul = (ul - x[0]) % period;
                    if (ul < 0)
                        ul += period;
                    ul += x[0];
                }
                // FindInterval returns 0 left of x0 and n−1 right of the last knot, so points
                // outside the range extrapolate with the end segment's cubic.
                int i = FindInterval(x, n, ul);
                double dx = ul - x[i];
                double di = (method == 2 && ul < x[0]) ? 0 : d[i];
                v[l] = y[i] + dx * (b[i] + dx * (c[i] + dx * di));
            }
        }

        /// <summary>
        /// 最大的 i 使 x[i] ≤ t (t 小于 x[0] 时为 0).
        /// </summary>
        internal static int FindInterval(double[] x, int n, double t)
        {
            if (t <= x[0])
                return 0;
            // t at or past the last knot maps to n−1, so a hit exactly on x[n−1] gives y[n−1].
            if (t >= x[n - 1])
                return n - 1;
            int lo = 0;
            int hi = n - 1;
            // Binary search keeps x[lo] ≤ t < x[hi]; this requires x to be ascending.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (x[mid] <= t)
                    lo = mid;
                else
                    hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// 插值: 以序号为横坐标作 fmm 三次样条, 返回 (长度−1)·factor+1 个点, 第 i·factor 个点即原第 i 点.
        /// </summary>
        public static double[] ChaZhi(double[] y, int factor)
        {
            int n = y.Length;
            if (n < 2 || factor <= 1)
                return y.ToArray();
            double[] x = new double[n];
            for (int i = 0; i < n; i++)
                x[i] = i;
            double[] b = new double[n];
            double[] c = new double[n];
            double[] d = new double[n];
            CppFunction.fmm_spline(n, x, y, b, c, d);

            int m = (n - 1) * factor + 1;
            double[] result = new double[m];
            for (int i = 0; i < n - 1; i++)
            {
                // Knots are copied rather than evaluated, so every factor-th point reproduces the
                // input exactly.
                result[i * factor] = y[i];
                for (int k = 1; k < factor; k++)
                {
                    // Knots are one unit apart, so dx = k/factor. With factor 100 and k = 25, this
                    // evaluates cycle i + 0.25.
                    double dx = (double)k / factor;
                    result[i * factor + k] = y[i] + dx * (b[i] + dx * (c[i] + dx * d[i]));
                }
            }
            // The last knot is set separately because the loop stops at segment n−2.
            result[m - 1] = y[n - 1];
            return result;
        }

        /// <summary>
        /// 以差分求导, 返回与 y 等长的数组, 第 i 个值对应第 i 个点.
        /// firstOrder = true: 一阶中心差分 (两端单侧差分);
        /// firstOrder = false: 二阶差分 y[i−1] − 2y[i] + y[i+1] (两端取相邻值).
        /// </summary>
        public static double[] CalcuDeriByDiff(double[] y, bool firstOrder)
        {
            int n = y.Length;
            double[] result = new double[n];
            if (n < 2)
                return result;
            if (firstOrder)
            {
                // Example: y = {0, 1, 4, 9} gives {1, 2, 4, 5} in first order.
                result[0] = y[1] - y[0];
                result[n - 1] = y[n - 1] - y[n - 2];
                for (int i = 1; i < n - 1; i++)
                    result[i] = (y[i + 1] - y[i - 1]) / 2.0;
                return result;
            }
            // Second order with only two points returns zeros.
            if (n < 3)
                return result;
            for (int i = 1; i < n - 1; i++)
                result[i] = y[i - 1] - 2 * y[i] + y[i + 1];
            // Example: y = {0, 1, 4, 9} gives inner values 2 and 2, and the ends copy them, giving
            // {2, 2, 2, 2}.
            result[0] = result[1];
            result[n - 1] = result[n - 2];
            return result;
        }

        /// <summary>
        /// Pearson 相关系数 (按两数组较短的长度). 有一方无变化时: 两者相同返回 1, 否则 0.
        /// </summary>
        public static double Corr(double[] a, double[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            if (n < 2)
                return 0;
            double ma = 0, mb = 0;
            for (int i = 0; i < n; i++)
            {
                ma += a[i];
                mb += b[i];
            }
            ma /= n;
            mb /= n;
            double sab = 0, saa = 0, sbb = 0;
            for (int i = 0; i < n; i++)
            {
                double da = a[i] - ma;
                double db = b[i] - mb;
                sab += da * db;
                saa += da * da;
                sbb += db * db;
            }
            // With zero variance the correlation is undefined, so identical arrays count as 1 and
            // any other pair as 0.
            if (saa <= 0 || sbb <= 0)
            {
                for (int i = 0; i < n; i++)
                    if (a[i] != b[i])
                        return 0;
                return 1;
            }
            return sab / Math.Sqrt(saa * sbb);
        }

        #endregion

        #region 基线、S 曲线与平台

        /// <summary>
        /// 基线拟合: 用 0..ep 的点 (基线够长时跳过前两个循环) 拟合基线 (点数 ≥ 6 时为最小二乘直线, 否则为均值),
        /// 从整条曲线中扣除, 并把 0..ep 拉平为 0. ep = 长度−1 时整条曲线成为 0 线.
        /// </summary>
        public static void EpFitting(double[] y, int ep)
        {
            int n = y.Length;
            if (n == 0)
                return;
            if (ep < 0)
                ep = 0;
            if (ep > n - 1)
                ep = n - 1;

            // The first two cycles are skipped only once at least 7 points remain. For example, ep
            // = 10 fits 2..10, while ep = 7 fits 0..7.
            int start = ep >= 2 + 6 ? 2 : 0;
            int m = ep - start + 1;
            double a;
            double b = 0;
            // Six or more points give a line; fewer give a mean, so ep = 3 averages 0..3 and
            // leaves no slope.
            if (m >= 6)
            {
                LineFit(y, start, ep, out a, out b);
            }
            else
            {
                a = 0;
                for (int i = start; i <= ep; i++)
                    a += y[i];
                a /= m;
            }
            for (int i = 0; i < n; i++)
                y[i] -= a + b * i;
            for (int i = 0; i <= ep; i++)
                y[i] = 0;
        }

        /// <summary>
        /// 对整条曲线作 5 参数 S 曲线 (Richards: v0/(1+exp(−(x−v3)/v2))^v4 + v1) 拟合, 拟合良好 (R² ≥ 0.9) 时以拟合值写回.
        /// </summary>
        public static void _Cy0Fitting(double[] y)
        {
            if (y.Length < 7)
                return;
            double[] p;
            double r2;
            if (CppFunction.FitRichards(y, -1, out p, out r2) && r2 >= 0.9 && p[0] > 0)
            {
                for (int i = 0; i < y.Length; i++)
                    y[i] = CppFunction.RichardsValue(p, i + 1);
            }
        }

        /// <summary>
        /// 以拐点 (0 起始序号) 为参考作 5 参数 S 曲线拟合并写回扣除基线后的结果:
        /// 0..baselineEnd 为 0, 其后为拟合曲线减去其基线 v1. 拟合不可靠 (R² &lt; 0.99 或残差超过幅度的 8%) 时
        /// 保留原曲线, 只扣除 0..baselineEnd 的均值并将其拉平为 0.
        /// </summary>
        public static void Cy0Fitting1(double[] y, int kneeIndex, int baselineEnd)
        {
            int n = y.Length;
            if (n == 0)
                return;
            // baselineEnd is clamped into 0..n−1, so a negative value still zeros index 0.
            int be = Math.Max(0, Math.Min(baselineEnd, n - 1));

            double[] p = null;
            double r2 = 0;
            bool ok = n >= 7 && CppFunction.FitRichards(y, kneeIndex, out p, out r2);
            if (ok)
            {
                // The residual limit is relative to the data range; for example, amp 1000 allows a
                // largest residual of 80.
                double amp = y.Max() - y.Min();
                double maxRes = 0;
                for (int i = 0; i < n; i++)
                    maxRes = Math.Max(maxRes, Math.Abs(y[i] - CppFunction.RichardsValue(p, i + 1)));
                ok = r2 >= 0.99 && p[0] > 0 && amp > 0 && maxRes <= 0.08 * amp
                    && p[3] > 0 && p[3] < n + 5 * p[2];
            }

            if (ok)
            {
                for (int i = 0; i < n; i++)
                    y[i] = i <= be ? 0 : CppFunction.RichardsValue(p, i + 1) - p[1];
            }
            else
            {
                double mean = 0;
                for (int i = 0; i <= be; i++)
                    mean += y[i];
                // The fallback baseline is the mean of points 0..be, which is be+1 values.
                mean /= be + 1;
                for (int i = 0; i < n; i++)
                    y[i] = i <= be ? 0 : y[i] - mean;
            }
        }

        /// <summary>
        /// 平滑后的修正 (original 为平滑前的曲线, y 为平滑后的曲线, 就地修改 y):
        /// 1) 以最小二乘直线拟合 original − y 并加回 y, 消除平滑/积分带来的整体偏移与漂移;
        /// 2) 残差 original − y 经 n 点滑动平均后, 明显超出其噪声 (2~4 倍) 的部分加回 y (超出越多加回越多),
        ///    使平滑在起跳拐角与平台肩部造成的系统偏差回到原曲线, 而基线噪声不回来;
        /// 3) noDropAfterSteepest = true 时, 最陡上升处以后不再下降.
        /// </summary>
        public static void PlatformOptimization(double[] original, double[] y, int n, bool noDropAfterSteepest)
        {
            int len = Math.Min(original.Length, y.Length);
            if (len < 4)
                return;
            // The averaging window is clamped into 3..len.
            n = Math.Max(3, Math.Min(n, len));

            // 1) 漂移
            double[] res = new double[len];
            for (int i = 0; i < len; i++)
                res[i] = original[i] - y[i];
            double a, b;
            // A line fit of the difference captures the constant offset and linear drift left by
            // smoothing. Adding it to y also removes it from res.
            LineFit(res, 0, len - 1, out a, out b);
            for (int i = 0; i < len; i++)
            {
                y[i] += a + b * i;
                res[i] -= a + b * i;
            }

            // 2) 系统偏差
            double[] rs = MovingAverage(res, n);
            double[] dev = new double[len];
            for (int i = 0; i < len; i++)
                dev[i] = Math.Abs(res[i] - rs[i]);
            Array.Sort(dev);
            // The median absolute deviation from rs, divided by 0.6745, estimates the point noise
            // σ. σ/√n is then the expected spread of an n-point mean.
            double sigma = dev[len / 2] / 0.6745;
            double sigmaMean = sigma / Math.Sqrt(n);
            for (int i = 0; i < len; i++)
            {
                double w;
                if (sigmaMean <= 0)
                    w = 1;
                else
                    w = (Math.Abs(rs[i]) - 2 * sigmaMean) / (2 * sigmaMean);
                if (w <= 0)
                    continue;
                if (w > 1)
                    w = 1;
                y[i] += w * rs[i];
            }

            // 3) 单调
            if (noDropAfterSteepest)
            {
                // steep is the start of the largest single-step rise in the original curve. From
                // the next point on, each value is raised to its predecessor, making y
                // non-decreasing.
                int steep = 0;
                double maxStep = double.MinValue;
                for (int i = 0; i < len - 1; i++)
                {
                    double step = original[i + 1] - original[i];
                    if (step > maxStep)
                    {
                        maxStep = step;
                        steep = i;
                    }
                }
                for (int i = steep + 1; i < len; i++)
                    if (y[i] < y[i - 1])
                        y[i] = y[i - 1];
            }
        }

        /// <summary>
        /// 最小值补齐: 最小值低于 min 时整条曲线上移, 使最小值等于 min.
        /// </summary>
        public static void MinIntenPad(double[] y, double min)
        {
            if (y == null || y.Length == 0)
                return;
            double cur = y.Min();
            // Example: with min 100 and a curve minimum of 40, every point gains 60. A curve
            // already at or above min is unchanged.
            if (cur < min)
            {
                double pad = min - cur;
                for (int i = 0; i < y.Length; i++)
                    y[i] += pad;
            }
        }

        /// <summary>
        /// 突跳修补:
        /// 1) CalculateConfig.IsBumpsPadding 打开时, 饱和段 (读数 ≥ 8 万) 中不超过 3 个读数的凹坑按两侧饱和读数线性补齐;
        ///    "Quan" 时扩增末端 (信号随循环上升) 饱和后的凹坑也补齐, "Melt" 时起始端 (信号随温度下降) 饱和前的凹坑也补齐;
        /// 2) 单点突跳 (比两侧都高或都低, 偏离超过 10 倍噪声且远大于两侧之差) 以两侧均值代替, 端点以线性外推代替.
        /// </summary>
        public static void AnalysisBumpsPadding(double[] y, string mode)
        {
            if (y == null || y.Length < 3)
                return;
            // Any mode other than a case-insensitive "Melt", including null, takes the
            // rising-signal path.
            bool isMelt = string.Equals(mode, "Melt", StringComparison.OrdinalIgnoreCase);

            if (CalculateConfig.IsBumpsPadding)
                FillSaturationDips(y, isMelt);

            // Spike removal runs after dip filling, so its noise estimate and neighbour tests see
            // the filled curve.
            RemoveSpikes(y);
        }

        /// <summary>
        /// Walks the readings that are at or above SaturationLevel, with prevSat holding the
        /// previous one. A run of 1 to 3 lower readings between two saturated ones is linearly
        /// interpolated. In Melt mode, a short run before the first saturated reading is set to
        /// that reading. Otherwise, a short run after the last saturated reading is held at it.
        /// </summary>
        private static void FillSaturationDips(double[] y, bool isMelt)
        {
            int n = y.Length;
            int prevSat = -1;
            for (int i = 0; i < n; i++)
            {
                if (y[i] < SaturationLevel)
                    continue;
                // Before the first saturated reading, gap equals i, the count of readings ahead of
                // it. Example: saturated at 10 and 13 gives gap 2, so points 11 and 12 move 1/3
                // and 2/3 of the way from y[10] to y[13].
                int gap = i - prevSat - 1;
                if (prevSat >= 0 && gap > 0 && gap <= MaxSaturationGap)
                {
                    for (int j = prevSat + 1; j < i; j++)
                        y[j] = y[prevSat] + (y[i] - y[prevSat]) * (j - prevSat) / (double)(i - prevSat);
                }
                else if (prevSat < 0 && isMelt && gap > 0 && gap <= MaxSaturationGap)
                {
                    for (int j = 0; j < i; j++)
                        y[j] = y[i];
                }
                prevSat = i;
            }
            if (!isMelt && prevSat >= 0)
            {
                int tail = n - 1 - prevSat;
                if (tail > 0 && tail <= MaxSaturationGap)
                {
                    for (int j = prevSat + 1; j < n; j++)
                        y[j] = y[prevSat];
                }
            }
        }

        /// <summary>
        /// Replaces an isolated one-point peak or dip with its neighbours' mean, and each end point
        /// with the linear extrapolation from its two inner neighbours when it strays too far.
        /// </summary>
        private static void RemoveSpikes(double[] y)
        {
            int n = y.Length;
            // Noise is estimated once, before any replacement.
            double sigma = RobustNoise(y);
            double limit = 10 * sigma;
            // Replacements are written in place, so the y[i−1] seen at i may already be corrected.
            for (int i = 1; i < n - 1; i++)
            {
                bool peak = y[i] > y[i - 1] && y[i] > y[i + 1];
                bool dip = y[i] < y[i - 1] && y[i] < y[i + 1];
                if (!peak && !dip)
                    continue;
                double nb = (y[i - 1] + y[i + 1]) / 2;
                double dev = Math.Abs(y[i] - nb);
                // The second test protects steep slopes: on a ramp the neighbour difference is
                // large, so the deviation must exceed twice it. Example: neighbours 100 and 110
                // with y[i] = 200 give nb 105 and dev 95, which exceeds 20.
                if (dev > limit && dev > 2 * Math.Abs(y[i + 1] - y[i - 1]))
                    y[i] = nb;
            }
            if (n >= 4)
            {
                double pred0 = 2 * y[1] - y[2];
                double dev0 = Math.Abs(y[0] - pred0);
                // End tests add limit to the slope term, a stricter threshold than the interior
                // test.
                if (dev0 > limit && dev0 > 2 * Math.Abs(y[2] - y[1]) + limit)
                    y[0] = pred0;
                double predN = 2 * y[n - 2] - y[n - 3];
                double devN = Math.Abs(y[n - 1] - predN);
                if (devN > limit && devN > 2 * Math.Abs(y[n - 2] - y[n - 3]) + limit)
                    y[n - 1] = predN;
            }
        }

        #endregion

        #region 显示与导出

        /// <summary>
        /// 曲线美化: 返回每循环 10 个点 (共 长度·10 个, 第 k 个点在 k·0.1 循环处) 的平滑插值曲线.
        /// monotone = true 时用保单调的分段三次 Hermite 插值 (不产生过冲), 否则用 fmm 三次样条.
        /// 最后一个循环之后的点保持末值.
        /// </summary>
        public static double[] QuanBeautify(double[] y, bool monotone)
        {
            if (y == null)
                return new double[0];
            int n = y.Length;
            // Example: 40 cycles give 400 points at 0.0..39.9, and every point from 39.0 on equals
            // the last reading.
            double[] result = new double[n * 10];
            if (n == 0)
                return result;
            if (n == 1)
            {
                for (int k = 0; k < result.Length; k++)
                    result[k] = y[0];
                return result;
            }

            double[] x = new double[n];
            for (int i = 0; i < n; i++)
                x[i] = i;
            double[] b = new double[n];
            double[] c = new double[n];
            double[] d = new double[n];
            if (monotone)
                MonotoneHermite(y, b, c, d);
            else
                CppFunction.fmm_spline(n, x, y, b, c, d);

            for (int k = 0; k < result.Length; k++)
            {
                double t = k / 10.0;
                if (t >= n - 1)
                {
                    result[k] = y[n - 1];
                    continue;
                }
                int i = (int)Math.Floor(t);
                // Points exactly on a knot copy y directly.
                if (k % 10 == 0)
                {
                    result[k] = y[i];
                    continue;
                }
                double dx = t - i;
                result[k] = y[i] + dx * (b[i] + dx * (c[i] + dx * d[i]));
            }
            return result;
        }

        /// <summary>
        /// 熔解导数导出: derivs0p1 为 startTemp 起每 0.1 ℃ 一个值的导数曲线 (至 endTemp),
        /// 对每个原始温度线性插值得到一个值; 原始温度在 [startTemp, endTemp] 之外时为 0.
        /// </summary>
        public static double[] CalcuDerivativesForExport(double[] derivs0p1, double[] temps, double startTemp, double endTemp)
        {
            if (temps == null)
                return new double[0];
            double[] result = new double[temps.Length];
            if (derivs0p1 == null || derivs0p1.Length == 0)
                return result;

            // dir lets startTemp exceed endTemp; positions are measured from startTemp in the
            // direction of the sweep.
            double dir = endTemp >= startTemp ? 1 : -1;
            // The count of 0.1 °C steps plus one, with 1e-6 slack against floating error; 60 to 95
            // gives 351, capped at the array length.
            int valid = (int)Math.Floor(Math.Abs(endTemp - startTemp) * 10 + 1e-6) + 1;
            valid = Math.Min(valid, derivs0p1.Length);
            // Temperatures outside the range by more than 1e-6 stay 0.
            double lo = Math.Min(startTemp, endTemp) - 1e-6;
            double hi = Math.Max(startTemp, endTemp) + 1e-6;

            for (int i = 0; i < temps.Length; i++)
            {
                double t = temps[i];
                if (t < lo || t > hi)
                    continue;
                // Example: start 60 and t = 72.34 give pos 123.4, so the result is derivs[123] +
                // 0.4·(derivs[124] − derivs[123]).
                double pos = (t - startTemp) * dir * 10;
                if (pos < 0)
                    pos = 0;
                if (pos > valid - 1)
                    pos = valid - 1;
                int k = (int)Math.Floor(pos);
                // The last valid index has no right neighbour, so its value is taken as is.
                if (k >= valid - 1)
                {
                    result[i] = derivs0p1[valid - 1];
                    continue;
                }
                double f = pos - k;
                result[i] = derivs0p1[k] + (derivs0p1[k + 1] - derivs0p1[k]) * f;
            }
            return result;
        }

        #endregion

        #region 内部工具

        /// <summary>
        /// y[start..end] 对序号的最小二乘直线 a + b·i.
        /// </summary>
        internal static void LineFit(double[] y, int start, int end, out double a, out double b)
        {
            int m = end - start + 1;
            // An empty or reversed range gives a = b = 0.
            if (m <= 0)
            {
                a = 0;
                b = 0;
                return;
            }
            double mx = 0, my = 0;
            for (int i = start; i <= end; i++)
            {
                mx += i;
                my += y[i];
            }
            mx /= m;
            my /= m;
            double sxx = 0, sxy = 0;
            for (int i = start; i <= end; i++)
            {
                sxx += (i - mx) * (i - mx);
                sxy += (i - mx) * (y[i] - my);
            }
            b = sxx > 0 ? sxy / sxx : 0;
            // a is the intercept at index 0, not at start, so callers evaluate a + b·i with
            // absolute indices.
            a = my - b * mx;
        }

        /// <summary>
        /// 居中的 k 点滑动平均 (两端窗口截短).
        /// </summary>
        internal static double[] MovingAverage(double[] y, int k)
        {
            int n = y.Length;
            double[] r = new double[n];
            // Even k acts like k+1, so k = 4 averages 5 points. At the ends the window shrinks; k
            // = 5 at i = 0 averages 0..2.
            int half = k / 2;
            for (int i = 0; i < n; i++)
            {
                int lo = Math.Max(0, i - half);
                int hi = Math.Min(n - 1, i + half);
                double s = 0;
                for (int j = lo; j <= hi; j++)
                    s += y[j];
                r[i] = s / (hi - lo + 1);
            }
            return r;
        }

        /// <summary>
        /// 稳健噪声标准差: 二阶差分绝对值的中位数 / (0.6745·√6). 无变化时取极小的正数.
        /// </summary>
        internal static double RobustNoise(double[] y)
        {
            int n = y.Length;
            double scale = 0;
            for (int i = 0; i < n; i++)
                scale = Math.Max(scale, Math.Abs(y[i]));
            // The floor is 1e-9 of the largest magnitude, and at least 1e-9, so the result is
            // always positive and safe as a divisor.
            double floor = Math.Max(scale, 1) * 1e-9;
            if (n < 3)
                return floor;
            double[] d2 = new double[n - 2];
            for (int i = 1; i < n - 1; i++)
                d2[i - 1] = Math.Abs(y[i - 1] - 2 * y[i] + y[i + 1]);
            Array.Sort(d2);
            int m = d2.Length;
            double median = m % 2 == 1 ? d2[m / 2] : (d2[m / 2 - 1] + d2[m / 2]) / 2;
            // The second difference of independent noise has variance 6σ², and median/0.6745
            // estimates its σ; for example, a median of 3.3 gives about 2.0.
            return Math.Max(median / (0.6745 * Math.Sqrt(6.0)), floor);
        }

        /// <summary>
        /// 保单调的分段三次 Hermite 插值 (Fritsch–Carlson), x = 0..n−1, 系数格式同 fmm_spline.
        /// </summary>
        private static void MonotoneHermite(double[] y, double[] b, double[] c, double[] d)
        {
            int n = y.Length;
            // Needs at least two points; QuanBeautify only calls this for n ≥ 2.
            double[] delta = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
                delta[i] = y[i + 1] - y[i];
            double[] m = new double[n];
            m[0] = delta[0];
            m[n - 1] = delta[n - 2];
            for (int i = 1; i < n - 1; i++)
                m[i] = delta[i - 1] * delta[i] <= 0 ? 0 : (delta[i - 1] + delta[i]) / 2;
            for (int i = 0; i < n - 1; i++)
            {
                if (delta[i] == 0)
                {
                    m[i] = 0;
                    m[i + 1] = 0;
                    continue;
                }
                double al = m[i] / delta[i];
                double be = m[i + 1] / delta[i];
                double s = al * al + be * be;
                // When (α, β) lies outside the circle of radius 3, both are scaled back onto it,
                // which keeps each segment monotone.
                if (s > 9)
                {
                    double t = 3 / Math.Sqrt(s);
                    m[i] = t * al * delta[i];
                    m[i + 1] = t * be * delta[i];
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                b[i] = m[i];
                // These are the cubic's coefficients on a unit interval with end values y[i],
                // y[i+1] and slopes m[i], m[i+1], in the same layout as fmm_spline.
                c[i] = 3 * delta[i] - 2 * m[i] - m[i + 1];
                d[i] = m[i] + m[i + 1] - 2 * delta[i];
            }
            b[n - 1] = m[n - 1];
            c[n - 1] = 0;
            d[n - 1] = 0;
        }

        #endregion
    }
}
