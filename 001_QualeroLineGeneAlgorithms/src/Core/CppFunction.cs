/*
 * Provides array routines for three jobs: a cubic spline that yields per-segment coefficients,
 * per-point loess smoothing done in place, and a five-parameter Richards curve fit on x = 1..n.
 * FittingSCurve and LM_cy0 both end in RichardsLevenbergMarquardt, which evaluates the model
 * through RichardsValue and RichardsWithGradient. FittingSCurve first gets start values and R²
 * from FitRichards, then reads the knee, baseline and efficiency off the fitted curve.
 * my_loess_pre calls LoessPoint once per point, which solves its weighted normal equations with
 * SolveSmall, while fmm_spline solves its second-derivative system with SolveTridiagonal. No state
 * is kept between calls; results go into caller arrays or the result struct.
 */
namespace Qualero.LineGene.Algorithms.Core
{
    using System;
    using System.Linq;
    using MathNet.Numerics.LinearAlgebra;

    /// <summary>
    /// 数值核心: 样条、局部回归与 S 曲线拟合.
    /// 原为本机数值库, 此处以托管代码按公开的数学方法重写.
    /// </summary>
    public static class CppFunction
    {
        /// <summary>
        /// Forsythe–Malcolm–Moler 三次样条. 节点 x 须严格递增.
        /// 第 i 段 (x[i] ≤ t ≤ x[i+1]) 上 S(t) = y[i] + b[i]·dx + c[i]·dx² + d[i]·dx³, dx = t − x[i];
        /// 因此 b[i] 为节点处的一阶导数, c[i] 为二阶导数的一半, d[i] 为三阶导数的六分之一.
        /// 端点条件: 两端样条的三阶导数等于过两端各 4 个点的三次多项式的三阶导数
        /// (少于 4 个点时取 0, 即 3 点时为抛物线). n = 2 时为直线. y 不变.
        /// </summary>
        public static void fmm_spline(int n, double[] x, double[] y, double[] b, double[] c, double[] d)
        {
            // b, c and d are written up to index n−1, so they must hold at least n values; for n ≤
            // 0 nothing is written.
            if (n <= 0)
                return;
            if (n == 1)
            {
                b[0] = 0;
                c[0] = 0;
                d[0] = 0;
                return;
            }
            if (n == 2)
            {
                // With two points both knots get the chord slope; e.g. x={0,2}, y={1,5} gives b=2
                // with zero c and d, a straight line.
                double slope = (y[1] - y[0]) / (x[1] - x[0]);
                b[0] = slope;
                b[1] = slope;
                c[0] = c[1] = 0;
                d[0] = d[1] = 0;
                return;
            }

            int last = n - 1;
            double[] h = new double[last];
            double[] delta = new double[last];
            for (int i = 0; i < last; i++)
            {
                // h holds knot spacings and delta the chord slopes; a repeated x makes h zero and
                // delta infinite or NaN, hence the strictly increasing knots.
                h[i] = x[i + 1] - x[i];
                delta[i] = (y[i + 1] - y[i]) / h[i];
            }

            // 三对角方程组, 未知量 M[i] = S''(x[i]).
            double[] lower = new double[n];
            double[] diag = new double[n];
            double[] upper = new double[n];
            double[] rhs = new double[n];

            // Interior rows are the continuity equations h[i−1]·M[i−1] + 2(h[i−1]+h[i])·M[i] +
            // h[i]·M[i+1] = 6(delta[i] − delta[i−1]).
            for (int i = 1; i < last; i++)
            {
                lower[i] = h[i - 1];
                diag[i] = 2 * (h[i - 1] + h[i]);
                upper[i] = h[i];
                rhs[i] = 6 * (delta[i] - delta[i - 1]);
            }

            // 端点: (M[1] − M[0]) / h[0] = S''' = 6·f[x0,x1,x2,x3]
            double third0 = 0;
            double thirdN = 0;
            // Six times a third divided difference is the third derivative of the cubic through
            // those four points; start n−4 uses the last four knots.
            if (n >= 4)
            {
                third0 = 6 * ThirdDividedDifference(x, y, 0);
                thirdN = 6 * ThirdDividedDifference(x, y, n - 4);
            }
            // Both end conditions are multiplied through by h to fit the tridiagonal shape. The
            // first row reads M[1] − M[0] = third0·h[0], and the last, after the sign flip,
            // M[last] − M[last−1] = thirdN·h[last−1].
            diag[0] = -h[0];
            upper[0] = h[0];
            rhs[0] = third0 * h[0] * h[0];
            lower[last] = h[last - 1];
            diag[last] = -h[last - 1];
            rhs[last] = -thirdN * h[last - 1] * h[last - 1];

            double[] m = SolveTridiagonal(lower, diag, upper, rhs);

            // With M known, each segment's slope, half curvature and cubic term follow from the
            // standard spline relations; b[i] is S' at the left knot.
            for (int i = 0; i < last; i++)
            {
                b[i] = delta[i] - h[i] * (2 * m[i] + m[i + 1]) / 6.0;
                c[i] = m[i] / 2.0;
                d[i] = (m[i + 1] - m[i]) / (6.0 * h[i]);
            }
            // The last knot has no segment of its own, so its slope is S' at the right end of the
            // final segment, and d is copied so evaluation past the end extends the last cubic.
            b[last] = delta[last - 1] + h[last - 1] * (m[last - 1] + 2 * m[last]) / 6.0;
            c[last] = m[last] / 2.0;
            d[last] = d[last - 1];
        }

        /// <summary>
        /// 局部加权回归 (loess, 二次多项式, tricube 权重) 平滑 y, 结果写回 y.
        /// 第 i 点使用自己的 span[i]: 取 floor(n·span[i]) 个最近邻点作窗口; span[i] ≥ 1 时
        /// 使用全部点, 且带宽放大为最远距离的 span[i] 倍 (span 越大越平).
        /// </summary>
        public static void my_loess_pre(int n, double[] x, double[] y, double[] span)
        {
            // Fewer than three points are left unsmoothed.
            if (n < 3)
                return;
            // Each fit reads from this copy of the original values; writing into y directly would
            // let already smoothed points feed later fits.
            double[] src = new double[n];
            Array.Copy(y, src, n);
            for (int i = 0; i < n; i++)
                y[i] = LoessPoint(n, x, src, i, span[i], 2);
        }

        /// <summary>
        /// Levenberg–Marquardt 拟合 y[i−1] ≈ v0 / (1 + exp(−(i − v3)/v2))^v4 + v1, i = 1..n.
        /// v 为初值, 拟合结果写回 v. nv &lt; 5 时只拟合前 nv 个参数, 其余保持初值不变.
        /// </summary>
        public static void LM_cy0(double[] v, int nv, double[] y, int n)
        {
            if (v == null || y == null || n <= 0)
                return;
            // nv is limited to 0..5 and to v.Length, so at most five leading parameters are
            // fitted.
            nv = Math.Max(0, Math.Min(Math.Min(nv, v.Length), 5));
            if (nv == 0)
                return;

            double[] xs = new double[n];
            for (int i = 0; i < n; i++)
                xs[i] = i + 1;

            double[] p = new double[5];
            // Entries missing from a short v get start values 1, 0, 1, n/2 and 1; e.g. a v of
            // length 2 with n=40 starts v3 at 20.
            p[0] = v.Length > 0 ? v[0] : 1;
            p[1] = v.Length > 1 ? v[1] : 0;
            p[2] = v.Length > 2 ? v[2] : 1;
            p[3] = v.Length > 3 ? v[3] : n / 2.0;
            p[4] = v.Length > 4 ? v[4] : 1;
            bool[] free = new bool[5];
            for (int k = 0; k < nv; k++)
                free[k] = true;

            RichardsLevenbergMarquardt(xs, y, n, p, free);

            // Only as many values as v holds are copied back, up to five.
            for (int k = 0; k < Math.Min(v.Length, 5); k++)
                v[k] = p[k];
        }

        /// <summary>
        /// 对一条扩增曲线作 5 参数 S 曲线拟合, 填写拟合结果: 系数 1..5 = v0..v4 (模型同 LM_cy0),
        /// 拐点循环 KneeCycle 为拟合曲线二阶导数最大处 (1 起始, 0.01 循环精度), 基线为 3..拐点前 3 个循环,
        /// LinregBaseline = v1, Efficiency 为拐点处相邻循环的扩增倍数减 1.
        /// isRelative ≠ 0 时先把曲线移到最小值 2 并取以首点为基准的 log2 (相对定量数据), 再拟合.
        /// 拟合失败 (无上升) 时 KneeCycle = 0, UsedMethod = None.
        /// </summary>
        public static void FittingSCurve(double[] y, int n, ref Alg01.SCurveFittingResult result, int isRelative)
        {
            // Works on a copy of at most n values, so y is not modified and n cannot exceed
            // y.Length.
            n = Math.Min(n, y.Length);
            double[] data = new double[n];
            Array.Copy(y, data, n);
            if (isRelative != 0 && n > 0)
            {
                double min = data.Min();
                double shift = min < 2 ? 2 - min : 0;
                double first = data[0] + shift;
                for (int i = 0; i < n; i++)
                    data[i] = Math.Log((data[i] + shift) / first, 2);
            }

            // These defaults describe a failed fit; the coefficients and LinregBaseline keep
            // whatever the caller passed until set below.
            result.KneeCycle = 0;
            result.BaselineStartCycle = 1;
            result.BaselineEndCycle = (short)Math.Max(n, 1);
            result.UsedMethod = Qualero.LineGene.Models.FittedCurveType.None;
            result.Efficiency = 0;
            // Curves shorter than seven points return with only these defaults.
            if (n < 7)
                return;

            double[] p;
            double r2;
            // The fit is rejected when FitRichards fails, R² is below 0.9, or the amplitude v0 is
            // not positive (a falling curve); the baseline level then becomes the mean of the
            // first five points or fewer.
            if (!FitRichards(data, -1, out p, out r2) || r2 < 0.9 || p[0] <= 0)
            {
                result.LinregBaseline = data.Take(Math.Min(n, 5)).Average();
                return;
            }

            // 在 0.01 循环网格上找拟合曲线二阶导数的最大处.
            double bestX = 1;
            double bestD2 = double.MinValue;
            double step = 0.01;
            // Grid points run from 1.01 to n−0.01 so both neighbours stay inside 1..n; e.g. n=40
            // gives count=3900 and 3899 evaluations.
            int count = (int)Math.Round((n - 1) / step);
            for (int k = 1; k < count; k++)
            {
                double t = 1 + k * step;
                double d2 = RichardsValue(p, t - step) + RichardsValue(p, t + step) - 2 * RichardsValue(p, t);
                if (d2 > bestD2)
                {
                    bestD2 = d2;
                    bestX = t;
                }
            }

            result.Coefficient1 = p[0];
            result.Coefficient2 = p[1];
            result.Coefficient3 = p[2];
            result.Coefficient4 = p[3];
            result.Coefficient5 = p[4];
            result.KneeCycle = Math.Round(bestX, 2);
            result.LinregBaseline = p[1];
            // The baseline ends three whole cycles before the knee and starts at cycle 3 when
            // there is room. A knee of 22.37 gives 3..19, 5.50 gives 1..2, and any knee below 5
            // gives 1..1.
            int baselineEnd = Math.Max(1, (int)Math.Floor(bestX) - 3);
            result.BaselineEndCycle = (short)baselineEnd;
            result.BaselineStartCycle = (short)(baselineEnd > 3 ? 3 : 1);
            result.UsedMethod = Qualero.LineGene.Models.FittedCurveType.SCurve;

            // Efficiency compares fitted values above the v1 baseline one cycle apart; f0=10 and
            // f1=19 give 0.9, and a non-positive f0 leaves 0.
            double f0 = RichardsValue(p, bestX) - p[1];
            double f1 = RichardsValue(p, bestX + 1) - p[1];
            result.Efficiency = f0 > 0 ? f1 / f0 - 1 : 0;
        }

        #region 内部计算

        /// <summary>
        /// f[x_s, x_s+1, x_s+2, x_s+3] 三阶差商.
        /// </summary>
        private static double ThirdDividedDifference(double[] x, double[] y, int s)
        {
            double f01 = (y[s + 1] - y[s]) / (x[s + 1] - x[s]);
            double f12 = (y[s + 2] - y[s + 1]) / (x[s + 2] - x[s + 1]);
            double f23 = (y[s + 3] - y[s + 2]) / (x[s + 3] - x[s + 2]);
            double f012 = (f12 - f01) / (x[s + 2] - x[s]);
            double f123 = (f23 - f12) / (x[s + 3] - x[s + 1]);
            return (f123 - f012) / (x[s + 3] - x[s]);
        }

        /// <summary>
        /// Thomas 算法解三对角方程组.
        /// </summary>
        private static double[] SolveTridiagonal(double[] lower, double[] diag, double[] upper, double[] rhs)
        {
            int n = diag.Length;
            double[] cp = new double[n];
            double[] dp = new double[n];
            // Elimination divides by each pivot without row swaps, so a zero diagonal or den gives
            // infinite or NaN results.
            cp[0] = upper[0] / diag[0];
            dp[0] = rhs[0] / diag[0];
            for (int i = 1; i < n; i++)
            {
                double den = diag[i] - lower[i] * cp[i - 1];
                // The last row has no super-diagonal, so its cp is 0 and back substitution starts
                // from dp alone.
                cp[i] = i < n - 1 ? upper[i] / den : 0;
                dp[i] = (rhs[i] - lower[i] * dp[i - 1]) / den;
            }
            double[] m = new double[n];
            m[n - 1] = dp[n - 1];
            for (int i = n - 2; i >= 0; i--)
                m[i] = dp[i] - cp[i] * m[i + 1];
            return m;
        }

        /// <summary>
        /// 单点 loess: 以 x[i] 为中心, 最近的 q 个点, tricube 权重, degree 次多项式加权最小二乘, 返回 x[i] 处的值.
        /// </summary>
        internal static double LoessPoint(int n, double[] x, double[] y, int i, double span, int degree)
        {
            double x0 = x[i];
            // The window size is floor(n·span), at least degree+2 and at most n; e.g. n=40 with
            // degree 2 gives 8 points for span 0.2 and 4 for span 0.05.
            int q = (int)Math.Floor(n * span);
            q = Math.Max(q, degree + 2);
            q = Math.Min(q, n);

            // 最近的 q 个点: 从 i 向两侧扩展.
            int lo = i;
            int hi = i;
            // The window grows one point at a time toward the nearer neighbour, ties going left,
            // and only rightward once the left end is reached; since q ≤ n it never passes either
            // end.
            while (hi - lo + 1 < q)
            {
                if (lo == 0)
                    hi++;
                else if (hi == n - 1)
                    lo--;
                else if (x0 - x[lo - 1] <= x[hi + 1] - x0)
                    lo--;
                else
                    hi++;
            }
            // The bandwidth is the distance to the farthest window point, widened by span when
            // span exceeds 1 so even the farthest points keep weight.
            double h = Math.Max(x0 - x[lo], x[hi] - x0);
            if (span > 1)
                h *= span;
            // A zero bandwidth means every window point shares x[i]; the value is returned
            // unsmoothed.
            if (h <= 0)
                return y[i];
            // 稍放大带宽, 避免最远点权重恰为 0 而使有效点数不足.
            h *= 1.0 + 1e-6;

            // 加权最小二乘: 以 (x − x0)/h 为变量, 结果即截距.
            int dim = degree + 1;
            double[,] a = new double[dim, dim];
            double[] rhs = new double[dim];
            double[] pw = new double[2 * dim - 1];
            double[] sy = new double[dim];
            // Points at or beyond the bandwidth get no weight, the rest tricube weight (1 −
            // |u|³)³. pw[k] sums w·u^k up to power 2·degree, and sy[k] sums w·u^k·y.
            for (int j = lo; j <= hi; j++)
            {
                double u = (x[j] - x0) / h;
                double au = Math.Abs(u);
                if (au >= 1)
                    continue;
                double t = 1 - au * au * au;
                double w = t * t * t;
                double powv = w;
                for (int k = 0; k < 2 * dim - 1; k++)
                {
                    pw[k] += powv;
                    if (k < dim)
                        sy[k] += powv * y[j];
                    powv *= u;
                }
            }
            // The normal matrix is a[r,c] = Σw·u^(r+c); because u is 0 at x[i], the constant term
            // sol[0] is the fitted value there.
            for (int r = 0; r < dim; r++)
            {
                for (int c = 0; c < dim; c++)
                    a[r, c] = pw[r + c];
                rhs[r] = sy[r];
            }

            double[] sol;
            if (SolveSmall(a, rhs, dim, out sol))
                return sol[0];
            // A singular system lowers the degree by one; at degree 1 the fallback is the weighted
            // mean, or the raw value if no point has weight.
            if (degree > 1)
                return LoessPoint(n, x, y, i, span, degree - 1);
            return pw[0] > 0 ? sy[0] / pw[0] : y[i];
        }

        /// <summary>
        /// 小型线性方程组, 部分主元高斯消去; 奇异时返回 false.
        /// </summary>
        internal static bool SolveSmall(double[,] a0, double[] b0, int dim, out double[] x)
        {
            // Works on clones, so the caller's matrix and vector are unchanged.
            double[,] a = (double[,])a0.Clone();
            double[] b = (double[])b0.Clone();
            x = new double[dim];
            double scale = 0;
            for (int r = 0; r < dim; r++)
                for (int c = 0; c < dim; c++)
                    scale = Math.Max(scale, Math.Abs(a[r, c]));
            if (scale <= 0)
                return false;

            for (int col = 0; col < dim; col++)
            {
                int piv = col;
                for (int r = col + 1; r < dim; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col]))
                        piv = r;
                // A pivot below 1e-12 of the largest entry counts as singular, so near-singular
                // systems also return false, with x left all zero.
                if (Math.Abs(a[piv, col]) <= scale * 1e-12)
                    return false;
                if (piv != col)
                {
                    for (int c = 0; c < dim; c++)
                    {
                        double tmp = a[col, c];
                        a[col, c] = a[piv, c];
                        a[piv, c] = tmp;
                    }
                    double tb = b[col];
                    b[col] = b[piv];
                    b[piv] = tb;
                }
                for (int r = col + 1; r < dim; r++)
                {
                    double f = a[r, col] / a[col, col];
                    if (f == 0)
                        continue;
                    for (int c = col; c < dim; c++)
                        a[r, c] -= f * a[col, c];
                    b[r] -= f * b[col];
                }
            }
            for (int r = dim - 1; r >= 0; r--)
            {
                double s = b[r];
                for (int c = r + 1; c < dim; c++)
                    s -= a[r, c] * x[c];
                x[r] = s / a[r, r];
            }
            return true;
        }

        /// <summary>
        /// Richards (5 参数) 模型值: v0 / (1 + exp(−(t − v3)/v2))^v4 + v1.
        /// </summary>
        internal static double RichardsValue(double[] v, double t)
        {
            // The power is formed as exp(−v4·ln(1+e^z)) so a large e^z never overflows; e.g.
            // v={10,1,2,20,1} at t=20 gives z=0, ln 2, and 10·0.5 + 1 = 6.
            double z = -(t - v[3]) / v[2];
            double lnOnePlusU = Log1pExp(z);
            return v[0] * Math.Exp(-v[4] * lnOnePlusU) + v[1];
        }

        /// <summary>
        /// ln(1 + e^z), 数值稳定.
        /// </summary>
        private static double Log1pExp(double z)
        {
            // Beyond ±35 the dropped term is below double precision relative to the result, so z
            // or e^z is returned directly.
            if (z > 35)
                return z;
            if (z < -35)
                return Math.Exp(z);
            return Math.Log(1 + Math.Exp(z));
        }

        /// <summary>
        /// 模型值与对 5 个参数的偏导数.
        /// </summary>
        private static double RichardsWithGradient(double[] v, double t, double[] grad)
        {
            double z = -(t - v[3]) / v[2];
            double lnOnePlusU = Log1pExp(z);
            double g = Math.Exp(-v[4] * lnOnePlusU);
            // u/(1+u), u = e^z
            double sig = 1.0 / (1.0 + Math.Exp(-Math.Max(Math.Min(z, 700), -700)));
            grad[0] = g;
            grad[1] = 1;
            // ∂f/∂z = −v0·v4·g·sig; ∂z/∂v2 = (t − v3)/v2²; ∂z/∂v3 = 1/v2
            double dfdz = -v[0] * v[4] * g * sig;
            grad[2] = dfdz * (t - v[3]) / (v[2] * v[2]);
            grad[3] = dfdz / v[2];
            // This uses ∂g/∂v4 = −g·ln(1+e^z).
            grad[4] = -v[0] * g * lnOnePlusU;
            return v[0] * g + v[1];
        }

        /// <summary>
        /// Levenberg–Marquardt 主循环 (解析雅可比). free 标出参与拟合的参数; v2 保持为正, v4 限于 [0.05, 50].
        /// 返回最终的残差平方和.
        /// </summary>
        internal static double RichardsLevenbergMarquardt(double[] xs, double[] y, int n, double[] v, bool[] free)
        {
            // idx maps each free parameter to its column in the reduced Jacobian, so fixed
            // parameters never move; with none free only the SSE is returned.
            int[] idx = Enumerable.Range(0, 5).Where(k => free[k]).ToArray();
            int m = idx.Length;
            if (m == 0)
                return SumSquares(xs, y, n, v);

            // Start values are clamped first so v2, which the model divides by, is not near zero.
            ClampParams(v);
            double lambda = 1e-3;
            double sse = SumSquares(xs, y, n, v);
            double[] grad = new double[5];
            double[] trial = new double[5];

            // There are at most 300 outer iterations, each rebuilding JᵀJ and Jᵀr at the current
            // v; with r = y − f the solved step lowers the linearised SSE.
            for (int iter = 0; iter < 300; iter++)
            {
                // J^T J 与 J^T r
                Matrix<double> jtj = Matrix<double>.Build.Dense(m, m);
                Vector<double> jtr = Vector<double>.Build.Dense(m);
                for (int i = 0; i < n; i++)
                {
                    double f = RichardsWithGradient(v, xs[i], grad);
                    double r = y[i] - f;
                    for (int a = 0; a < m; a++)
                    {
                        double ga = grad[idx[a]];
                        jtr[a] += ga * r;
                        // Only the lower triangle is summed; the loop after it mirrors it into the
                        // upper half.
                        for (int b = 0; b <= a; b++)
                            jtj[a, b] += ga * grad[idx[b]];
                    }
                }
                for (int a = 0; a < m; a++)
                    for (int b = 0; b < a; b++)
                        jtj[b, a] = jtj[a, b];

                bool improved = false;
                for (int tries = 0; tries < 12; tries++)
                {
                    Matrix<double> damped = jtj.Clone();
                    for (int a = 0; a < m; a++)
                        damped[a, a] += lambda * Math.Max(jtj[a, a], 1e-12);
                    Vector<double> step;
                    // A failed solve or a non-finite step counts as a rejected try and raises
                    // lambda tenfold.
                    try
                    {
                        step = damped.Solve(jtr);
                    }
                    catch (Exception)
                    {
                        lambda *= 10;
                        continue;
                    }
                    bool finite = true;
                    for (int a = 0; a < m; a++)
                        if (double.IsNaN(step[a]) || double.IsInfinity(step[a]))
                            finite = false;
                    if (!finite)
                    {
                        lambda *= 10;
                        continue;
                    }

                    Array.Copy(v, trial, 5);
                    for (int a = 0; a < m; a++)
                        trial[idx[a]] += step[a];
                    // A clamped trial is kept only when its SSE is strictly lower, so v and sse
                    // always match, and NaN trials, scored as double.MaxValue, are never accepted.
                    ClampParams(trial);
                    double sseTrial = SumSquares(xs, y, n, trial);
                    if (sseTrial < sse)
                    {
                        double rel = (sse - sseTrial) / Math.Max(sse, 1e-300);
                        Array.Copy(trial, v, 5);
                        sse = sseTrial;
                        lambda = Math.Max(lambda / 10, 1e-12);
                        improved = true;
                        // A relative gain under 1e-10 ends the fit; otherwise lambda is cut
                        // tenfold, floored at 1e-12, and a new iteration starts.
                        if (rel < 1e-10)
                            return sse;
                        break;
                    }
                    lambda *= 10;
                }
                // After twelve rejected tries in one iteration the fit stops at the last accepted
                // v.
                if (!improved)
                    break;
            }
            return sse;
        }

        private static void ClampParams(double[] v)
        {
            // v2 is kept at least 0.02 in size and made positive, with NaN becoming 0.02; e.g.
            // −0.01 becomes 0.02 and −5 becomes 5. v4 is held in [0.05, 50], with NaN becoming
            // 0.05.
            if (double.IsNaN(v[2]) || Math.Abs(v[2]) < 0.02)
                v[2] = v[2] < 0 ? -0.02 : 0.02;
            if (v[2] < 0)
                v[2] = -v[2];
            if (double.IsNaN(v[4]) || v[4] < 0.05)
                v[4] = 0.05;
            if (v[4] > 50)
                v[4] = 50;
        }

        private static double SumSquares(double[] xs, double[] y, int n, double[] v)
        {
            double s = 0;
            for (int i = 0; i < n; i++)
            {
                double r = y[i] - RichardsValue(v, xs[i]);
                s += r * r;
            }
            // A NaN sum is reported as double.MaxValue so such parameters lose every comparison in
            // the fit.
            return double.IsNaN(s) ? double.MaxValue : s;
        }

        /// <summary>
        /// 以数据估计初值后作 5 参数拟合 (x = 1..n). kneeIndex ≥ 0 时以其 (0 起始) 作拐点位置的参考.
        /// 输出参数与决定系数 R²; 数据无起伏时返回 false.
        /// </summary>
        internal static bool FitRichards(double[] y, int kneeIndex, out double[] v, out double r2)
        {
            int n = y.Length;
            v = new double[5];
            r2 = 0;
            // Fewer than five points, or data whose range is zero or NaN, give no fit.
            if (n < 5)
                return false;

            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                min = Math.Min(min, y[i]);
                max = Math.Max(max, y[i]);
            }
            double amp = max - min;
            if (!(amp > 0))
                return false;

            // 基线取前段中位附近, 平台取后段
            double baseLevel = y.Take(Math.Max(3, n / 5)).Min();
            double top = y.Skip(n - Math.Max(3, n / 8)).Max();
            double span = Math.Max(top - baseLevel, amp * 0.5);

            // 10% 与 90% 上升位置估计斜率尺度 (x 以 1 起始)
            double t10 = -1, t50 = -1, t90 = -1;
            // t10, t50 and t90 are the first 1-based cycles reaching 10%, 50% and 90% of the rise,
            // with −1 meaning never reached.
            for (int i = 0; i < n; i++)
            {
                double frac = (y[i] - baseLevel) / span;
                if (t10 < 0 && frac >= 0.1) t10 = i + 1;
                if (t50 < 0 && frac >= 0.5) t50 = i + 1;
                if (t90 < 0 && frac >= 0.9) t90 = i + 1;
            }
            // For a logistic the 10%–90% rise spans 2·ln 9 ≈ 4.39 scale units, so (t90−t10)/4.39
            // estimates v2, with 1.5 as the fallback. The result is held to [0.3, n/4].
            double scale = (t10 > 0 && t90 > t10) ? (t90 - t10) / 4.39 : 1.5;
            scale = Math.Max(0.3, Math.Min(scale, n / 4.0));
            double mid = t50 > 0 ? t50 : n / 2.0;
            // Only a positive kneeIndex is used. A logistic's second derivative peaks ln(2+√3) ≈
            // 1.317 scales before the midpoint, so the knee implies a midpoint that replaces t50
            // only when they differ by more than three scales.
            if (kneeIndex > 0)
            {
                // 二阶导数最大处在中点前约 1.32 个尺度
                double fromKnee = kneeIndex + 1 + 1.317 * scale;
                if (Math.Abs(fromKnee - mid) > 3 * scale)
                    mid = fromKnee;
            }

            double[] xs = new double[n];
            for (int i = 0; i < n; i++)
                xs[i] = i + 1;

            double[] best = null;
            double bestSse = double.MaxValue;
            // Three fits share every start value but the slope scale; the lowest SSE wins, and
            // best stays null only if every run scores double.MaxValue.
            double[] startScales = new double[] { scale, scale * 2, Math.Max(0.3, scale * 0.5) };
            foreach (double s0 in startScales)
            {
                double[] p = new double[] { span, baseLevel, s0, mid, 1.0 };
                bool[] free = new bool[] { true, true, true, true, true };
                double sse = RichardsLevenbergMarquardt(xs, y, n, p, free);
                if (sse < bestSse)
                {
                    bestSse = sse;
                    best = p;
                }
            }
            if (best == null)
                return false;
            v = best;

            double mean = y.Average();
            double sst = 0;
            for (int i = 0; i < n; i++)
                sst += (y[i] - mean) * (y[i] - mean);
            // R² = 1 − SSE/SST, measured on the same 1..n points.
            r2 = sst > 0 ? 1 - bestSse / sst : 0;
            return true;
        }

        #endregion
    }
}
