/*
 * Decides whether an amplification curve indexed by cycle really rises, and finds the cycle where
 * the rise starts (the knee). CalculateKneeCycle interpolates the curve onto a fine grid and
 * smooths its second difference. It then tests the local maxima from strongest to weakest through
 * IsValidKnee. IsLine scores how far the curve departs from a straight, flat line using LineScore.
 * Both public paths also require HasAmplification, which asks a five-parameter S-curve fit to beat
 * a quadratic fit by a wide margin.
 */
namespace Qualero.LineGene.Algorithms.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 扩增曲线的拐点与直线判断.
    /// </summary>
    public static class FixedMoreAmp
    {
        /// <summary>
        /// 判断为"无扩增"所用的噪声倍数.
        /// </summary>
        private const double FlatNoiseTimes = 5;

        /// <summary>
        /// 插值倍数: 在每循环 100 个点的网格上求二阶差分.
        /// </summary>
        private const int Factor = 100;

        /// <summary>
        /// 拐点 (二阶导数最大处, SDM) 的循环序号 (0 起始).
        /// 曲线经 fmm 三次样条插值到每循环 100 个点, 求二阶差分, 以 10% 跨度的 running-lines 平滑,
        /// 在 2..n−3 循环内按平滑二阶差分的局部极大从高到低逐个检验, 返回第一个有效者 (四舍五入到整循环).
        /// 有效: 其后确有扩增 (见 IsValidKnee). 整条曲线不呈 S 形扩增 (见 HasAmplification) 或没有有效拐点时返回 0.
        /// </summary>
        public static int CalculateKneeCycle(double[] y)
        {
            int n = y.Length;
            // Below seven cycles there is no room for the 2..n−3 search range plus a baseline, so
            // 0 is returned.
            if (n < 7)
                return 0;

            // fine holds (n−1)·100+1 points, and fine[t] lies at cycle t/100; for example, 40
            // cycles give 3901 points.
            double[] fine = NumericsMethods.ChaZhi(y, Factor);
            // fd[t] is centred on fine[t+1], so it lags the grid by 0.01 cycle, which rounding to
            // whole cycles absorbs.
            double[] fd = new double[fine.Length - 2];
            for (int t = 0; t < fd.Length; t++)
                fd[t] = fine[t] + fine[t + 2] - 2 * fine[t + 1];
            // The half-window is round(0.1·len/2); for 40 cycles len = 3899, giving half 195,
            // about ±2 cycles around each point.
            NumericsMethods.SupsmoFitting(fd, 0.1);

            // 端点处样条由外推条件决定, 不可靠: 只在 2..n−3 循环中找.
            int from = 2 * Factor;
            // This bound keeps t+1 inside fd for the right-neighbour comparison.
            int to = Math.Min(fd.Length - 2, (n - 3) * Factor);
            List<int> candidates = new List<int>();
            for (int t = from; t <= to; t++)
            {
                // A candidate must be a positive maximum. Using ≥ on the left lets the first point
                // of a flat top qualify, and > on the right stops the rest of that top from
                // qualifying again.
                if (fd[t] > 0 && fd[t] >= fd[t - 1] && fd[t] > fd[t + 1])
                    candidates.Add(t);
            }
            if (candidates.Count == 0)
                return 0;
            if (!HasAmplification(y))
                return 0;

            double noise = NumericsMethods.RobustNoise(y);
            // Candidates are tried from the strongest smoothed curvature down, so a weaker peak is
            // used only when every stronger one fails the knee test.
            foreach (int t in candidates.OrderByDescending(x => fd[x]))
            {
                // For example, t = 2349 rounds to cycle 23.
                int knee = (int)Math.Round((double)t / Factor);
                if (knee >= 2 && knee <= n - 3 && IsValidKnee(y, knee, noise))
                    return knee;
            }
            return 0;
        }

        /// <summary>
        /// 拐点检验: 以 0..knee−3 (至少 0..2) 为基线 (点数 ≥ 5 时为直线, 否则为均值), 拐点后相对基线外推的最大升幅
        /// 须超过基线残差极差的 3 倍与噪声的 5 倍, 拐点后 5 个循环内的升幅须达到最大升幅的 30%, 且末端高于拐点.
        /// </summary>
        private static bool IsValidKnee(double[] y, int knee, double noise)
        {
            int n = y.Length;
            // The baseline ends three cycles before the knee so that the early rise does not tilt
            // it; knee 15 uses points 0..12.
            int baseEnd = Math.Max(knee - 3, 2);
            double a0, a1;
            // baseEnd ≥ 4 means at least five points, which is enough for a line fit; fewer points
            // give a flat mean.
            if (baseEnd >= 4)
            {
                NumericsMethods.LineFit(y, 0, baseEnd, out a0, out a1);
            }
            else
            {
                a0 = y.Take(baseEnd + 1).Average();
                a1 = 0;
            }
            double rMin = double.MaxValue;
            double rMax = double.MinValue;
            double ss = 0;
            for (int i = 0; i <= baseEnd; i++)
            {
                double r = y[i] - (a0 + a1 * i);
                rMin = Math.Min(rMin, r);
                rMax = Math.Max(rMax, r);
                ss += r * r;
            }
            double range = rMax - rMin;
            // Noise is raised to the baseline RMS residual, dividing by baseEnd, which is the
            // point count minus one.
            noise = Math.Max(noise, Math.Sqrt(ss / Math.Max(1, baseEnd)));

            double rise = double.MinValue;
            for (int i = knee; i < n; i++)
                rise = Math.Max(rise, y[i] - (a0 + a1 * i));
            // This is the point five cycles after the knee, clamped to the last cycle.
            int near = Math.Min(knee + 5, n - 1);
            double riseNear = y[near] - (a0 + a1 * near);

            // Example: with range 10 and noise 4, rise must exceed 30 and 20. With rise 100,
            // riseNear must reach 30.
            return rise > 3 * range && rise > FlatNoiseTimes * noise && riseNear >= 0.3 * rise && y[n - 1] > y[knee];
        }

        /// <summary>
        /// 整条曲线是否呈 S 形扩增: 5 参数 S 曲线拟合的升幅 (首末循环处拟合值之差) 为正且超过噪声的 8 倍,
        /// 并且二次多项式拟合的残差平方和至少是 S 曲线的 4 倍 (直线、弯曲漂移与衰减用二次式就能描述, 扩增不能).
        /// 噪声取二阶差分估计与 S 曲线拟合残差中较大者.
        /// </summary>
        private static bool HasAmplification(double[] y)
        {
            int n = y.Length;
            if (n < 7)
                return false;
            double[] p;
            double r2;
            // By the Richards form given in NumericsMethods._Cy0Fitting, p[0] is the amplitude; it
            // must be positive, so the fitted curve rises.
            if (!CppFunction.FitRichards(y, -1, out p, out r2) || p[0] <= 0)
                return false;

            double sseS = 0;
            for (int i = 0; i < n; i++)
            {
                // The fit is evaluated at 1-based cycle i+1.
                double r = y[i] - CppFunction.RichardsValue(p, i + 1);
                sseS += r * r;
            }
            double riseFit = CppFunction.RichardsValue(p, n) - CppFunction.RichardsValue(p, 1);
            // Five parameters are fitted, leaving n−5 degrees of freedom; n ≥ 7 keeps the divisor
            // at 2 or more.
            double noise = Math.Max(NumericsMethods.RobustNoise(y), Math.Sqrt(sseS / (n - 5)));
            if (riseFit <= 8 * noise)
                return false;

            double sseQ = QuadraticSse(y);
            // Example: sseS = 50 requires sseQ ≥ 200. An unsolvable quadratic gives sseQ = 0,
            // which passes only if sseS is also 0.
            return sseQ >= 4 * sseS;
        }

        /// <summary>
        /// y 对序号的二次多项式最小二乘拟合的残差平方和.
        /// </summary>
        private static double QuadraticSse(double[] y)
        {
            int n = y.Length;
            double mx = (n - 1) / 2.0;
            double[,] a = new double[3, 3];
            double[] rhs = new double[3];
            for (int i = 0; i < n; i++)
            {
                // The index is centred and scaled into [−1, 1] so the normal equations stay well
                // conditioned; Max(mx, 1) avoids dividing by 0 for n = 1.
                double u = (i - mx) / Math.Max(mx, 1);
                double[] f = new double[] { 1, u, u * u };
                for (int r = 0; r < 3; r++)
                {
                    rhs[r] += f[r] * y[i];
                    for (int c = 0; c < 3; c++)
                        a[r, c] += f[r] * f[c];
                }
            }
            double[] coef;
            if (!CppFunction.SolveSmall(a, rhs, 3, out coef))
                return 0;
            double sse = 0;
            for (int i = 0; i < n; i++)
            {
                double u = (i - mx) / Math.Max(mx, 1);
                double r = y[i] - (coef[0] + coef[1] * u + coef[2] * u * u);
                sse += r * r;
            }
            return sse;
        }

        /// <summary>
        /// 前 n 个点对其序号 (0..n−1) 的线性关系:
        /// [0] = Pearson 相关系数 r (无变化时为 0); [1] = 最小二乘斜率的绝对值 (越小越平).
        /// </summary>
        public static double[] Corr_Deter(double[] y, int n)
        {
            double[] result = new double[2];
            n = Math.Min(n, y.Length);
            if (n < 2)
                return result;
            double mx = (n - 1) / 2.0;
            double my = 0;
            for (int i = 0; i < n; i++)
                my += y[i];
            my /= n;
            double sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = i - mx;
                double dy = y[i] - my;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }
            result[0] = syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0;
            // sxx is positive because n ≥ 2 distinct indices are used.
            result[1] = Math.Abs(sxy / sxx);
            return result;
        }

        /// <summary>
        /// 直线 (无扩增) 判断: 返回 0 表示平直/无扩增, 否则返回 长度−1.
        /// 以二阶差分估计噪声 σ; 曲线扣除最小二乘直线后 (5 点滑动平均) 的非线性幅度不超过 5σ,
        /// 或末端 (最后 3 点均值) 相对前段最低处 (3 点滑动均值的最小值) 的升幅不超过 5σ 时为直线.
        /// 在 5σ~10σ 之间的边缘情况, 若原始信号 raw (与 y 等长且非全零) 本身为直线, 也判为直线.
        /// 不呈 S 形扩增 (弯曲漂移、衰减等, 见 HasAmplification) 的曲线同样返回 0.
        /// </summary>
        public static int IsLine(double[] y, double[] raw)
        {
            int n = y.Length;
            if (n < 7)
                return 0;

            double score = LineScore(y);
            // A score at or below 5 noise units means flat.
            if (score <= FlatNoiseTimes)
                return 0;
            // In the 5–10 unit band, a straight raw signal overrides the processed y.
            if (score <= 2 * FlatNoiseTimes && raw != null && raw.Length == n && raw.Any(v => v != 0))
            {
                if (LineScore(raw) <= FlatNoiseTimes)
                    return 0;
            }
            if (!HasAmplification(y))
                return 0;
            // A curve that is not flat returns its last index, for example 39 for 40 cycles.
            return n - 1;
        }

        /// <summary>
        /// 曲线偏离直线/有无上升的程度, 以噪声 σ 为单位 (取两项中较小者).
        /// </summary>
        private static double LineScore(double[] y)
        {
            int n = y.Length;
            double sigma = NumericsMethods.RobustNoise(y);
            double level = 0;
            for (int i = 0; i < n; i++)
                level = Math.Max(level, Math.Abs(y[i]));
            // 噪声下限: 平均量级的 0.05%, 避免过于平滑的数据把微小起伏当作扩增.
            sigma = Math.Max(sigma, level * 0.0005);
            if (sigma <= 0)
                return 0;

            // 非线性幅度
            double a, b;
            NumericsMethods.LineFit(y, 0, n - 1, out a, out b);
            double[] res = new double[n];
            for (int i = 0; i < n; i++)
                res[i] = y[i] - (a + b * i);
            double[] sm = NumericsMethods.MovingAverage(res, 5);
            // The 5-point average of the residual keeps single-sample noise from counting as
            // curvature.
            double nonLinear = sm.Max() - sm.Min();

            // 末端升幅
            double[] sm3 = NumericsMethods.MovingAverage(y, 3);
            double tail = (y[n - 1] + y[n - 2] + y[n - 3]) / 3.0;
            double low = double.MaxValue;
            // low is taken over sm3[0..n−4].
            for (int i = 0; i < n - 3; i++)
                low = Math.Min(low, sm3[i]);
            double rise = tail - low;

            // Using the smaller of the two terms means a curve must be both non-linear and risen
            // above its early minimum to score high.
            return Math.Min(nonLinear, rise) / sigma;
        }
    }
}
