/*
 * Turns paired X and Y samples into a smoothed, resampled negative-derivative curve and a list of
 * MeltPeak entries, each with position Tm, height above a local baseline Rm, curve value YValue
 * and PeakWidth. MeltAnalysis is the entry point. BuildPeakCurves chains the generic helpers
 * (five-point smoothing, windowed quadratic least-squares filtering, three-point quadratic
 * resampling, five-point differentiation) into a 0.5-step curve and a 0.1-step curve.
 * FindMeltPeaks takes a Savitzky–Golay second derivative and pairs its minima with the two
 * bracketing maxima to measure each peak. Depending on CalculateConfig, peaks then go through
 * plain top-N selection, or through a long pruning pass (NegtivePeakIndex and its helpers) with
 * re-smoothing and a second peak search. Several helpers edit the Curve or List they receive in
 * place, so call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Algorithms.Core;


namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// Static helpers only, with no fields: every value passes through arguments, returned tuples
    /// or the Curve and List objects that some methods edit in place (Filter, MeltAnalysis,
    /// NoisePeakAnalysis1, BefPeaksHandle, EndNoisePeaks), and FindMeltPeaks writes back into
    /// MeltParamInfo.
    /// </summary>
    internal class Common
    {
        #region 插值系列方法
        /// <summary>
        /// Returns a new curve with the same X values and each Y replaced by a weighted sum of five
        /// neighbouring Y values divided by 35. Curves with fewer than 10 points are returned as
        /// the same object, unchanged.
        /// </summary>
        internal static Curve Smooth5Point(Curve curve)
        {
            // Each row sums to 35, so a constant curve stays constant: a flat Y of 2 gives 2*35/35
            // = 2. The middle row serves interior points; the first two and last two rows weight a
            // window that is shifted to stay inside the list at the ends.
            double[] kernel0 = new double[5] { 31, 9, -3, -5, 3 };
            double[] kernel1 = new double[5] { 9, 13, 12, 6, -5 };
            double[] kernel2 = new double[5] { -3, 12, 17, 12, -3 };
            double[] kernel3 = new double[5] { -5, 6, 12, 13, 9 };
            double[] kernel4 = new double[5] { 3, -5, -3, 9, 31 };

            var windowOffset = 2;//中心方向5点平滑从开始向后数第三个点开始，卷积方向：-2,-1,0,1,2
            var N = curve.CurvePoint.Count;
            if (N < 10)
                return curve;
            Curve normal_curve = new Curve();
            double[] co = null;
            for (int i = 0; i < N; i++)
            {
                Dot dot = new Dot
                {
                    X = curve.CurvePoint[i].X,
                    Y = 0
                };

                // windowOffset is how far the five-point window starts to the left of i. It is 0
                // and 1 for the first two points, 3 and 4 for the last two, and 2 everywhere else.
                // With the matching rows, every point gets a full five-sample window.
                switch (i)
                {
                    case 0:
                        co = kernel0;
                        windowOffset = 0;
                        break;
                    case 1:
                        co = kernel1;
                        windowOffset = 1;
                        break;
                    default:
                        if (i == N - 2)
                        {
                            co = kernel3;
                            windowOffset = 3;
                        }
                        else if (i == N - 1)
                        {
                            co = kernel4;
                            windowOffset = 4;
                        }
                        else
                        {
                            co = kernel2;
                            windowOffset = 2;
                        }
                        break;
                }
                for (int j = 0; j < 5; j++)
                {
                    // Window start is i - windowOffset, so at i = 0 the offset 0 reads points 0..4, and
                    // at i = N-1 the offset 4 reads N-5..N-1; indexes never leave the list.
                    dot.Y += curve.CurvePoint[i - windowOffset + j].Y * co[j];
                }
                // Dividing by the row sum of 35 turns the integer weights into an average, keeping
                // the output on the same scale as the input.
                dot.Y /= 35;
                normal_curve.CurvePoint.Add(dot);
            }
            return normal_curve;
        }

        /// <summary>
        /// Resamples the curve onto the grid begin, begin+interval, ... up to end. Each new Y comes
        /// from the parabola through three consecutive source points. The X values must ascend and
        /// interval must be positive, because the scan index j only moves forward and begin only
        /// grows. Points outside the source range are extrapolated from the first or last three
        /// points. Curves with fewer than 6 points come back unchanged as the same object.
        /// </summary>
        public static Curve CurveInsert(Curve curve, double begin, double end, double interval)
        {
            int N = curve.CurvePoint.Count;

            if (N < 6)
                return curve;

            Curve insert_curve = new Curve();
            int k = 0;
            int j = 0;
            //归一带插值到曲线上
            double[] x = new double[N];
            double[] y = new double[N];
            for (int i = 0; i < N; i++)
            {
                x[i] = curve.CurvePoint[i].X;
                y[i] = curve.CurvePoint[i].Y;
            }
            // The 0.0001 slack keeps the last grid point despite floating-point drift in repeated
            // additions. For example, 60 to 61 in steps of 0.5 yields 60, 60.5 and 61 even if the
            // running sum ends slightly above 61.
            while (begin <= end + 0.0001)
            {
                // j becomes the first source index whose X is above begin, or N-1 when begin is at
                // or past the last X. Because j carries over between grid points, the whole pass
                // is linear in N.
                while (j != N - 1 && begin >= x[j])
                    j++;
                // The parabola uses points k, k+1 and k+2, which normally means two points at or
                // below begin and one above. With X = 0,1,2,3,4,... and begin 3.5, j stops at 4,
                // so k = 2 and X 2, 3, 4 are used. Near the start, k is clamped to 0.
                if (j <= 2)
                    k = 0;
                else
                    k = j - 2;
                Dot dot = new Dot
                {
                    X = begin,
                    Y = QuadraticInterpolate(x[k], x[k + 1], x[k + 2], y[k], y[k + 1], y[k + 2], begin)
                };
                insert_curve.CurvePoint.Add(dot);
                begin += interval;
            }
            return insert_curve;
        }

        /// <summary>
        /// Evaluates at x the unique parabola through (x0,y0), (x1,y1) and (x2,y2), written in
        /// Lagrange form with the common factor (x-x0)(x-x1)(x-x2) pulled out. For (0,0), (1,1),
        /// (2,4) at x = 1.5 it returns 2.25. The three X values must be distinct.
        /// </summary>
        internal static double QuadraticInterpolate(double x0, double x1, double x2, double y0, double y1, double y2, double x)
        {
            // The factored form divides by (x - xi), so an x equal to a node would give 0/0. These
            // early exits return the node value directly.
            if (x == x0)
                return y0;
            if (x == x1)
                return y1;
            if (x == x2)
                return y2;
            return (x - x0) * (x - x1) * (x - x2) *
                    (y0 / ((x0 - x1) * (x0 - x2) * (x - x0)) + y1 / ((x1 - x0) * (x1 - x2) * (x - x1)) + y2 / ((x2 - x0) * (x2 - x1) * (x - x2)));
        }
        #endregion

        #region 滤波系列方法
        /// <summary>
        /// Replaces each Y in place with a least-squares quadratic fitted over 2*halfWidth+1 neighbours;
        /// the windows near the ends are clamped so they keep full width. The input curve is
        /// mutated and also returned. Curves shorter than the window are left untouched.
        /// </summary>
        public static Curve Filter(Curve curve, int halfWidth)
        {
            double[] ret = new double[3];
            int N = curve.CurvePoint.Count;
            if (N >= (2 * halfWidth + 1))
            {
                double[] m_X = new double[2 * halfWidth + 1];
                double[] m_Y = new double[2 * halfWidth + 1];
                // Y is copied before any point is replaced, so every window fit uses the original
                // values and not values that were already smoothed earlier in the loop.
                double[] x = new double[N];
                double[] y = new double[N];
                for (int i = 0; i < N; i++)
                {
                    x[i] = curve.CurvePoint[i].X;
                    y[i] = curve.CurvePoint[i].Y;
                }
                for (int i = 0; i < N; i++)
                {
                    // Near either end the window is pinned to the first or last 2*halfWidth+1
                    // points instead of shrinking. With halfWidth 15, points 0..14 all use the fit
                    // over points 0..30. Each fit is still evaluated at the point's own x[i].
                    if (i < halfWidth)
                    {
                        for (int j = 0; j < (2 * halfWidth + 1); j++)
                        {
                            m_X[j] = x[j];
                            m_Y[j] = y[j];
                        }
                    }
                    else if (i >= halfWidth && i < (N - halfWidth))
                    {
                        for (int j = 0; j < (2 * halfWidth + 1); j++)
                        {
                            m_X[j] = x[i - halfWidth + j];
                            m_Y[j] = y[i - halfWidth + j];
                        }
                    }
                    else
                    {
                        for (int j = 0; j < (2 * halfWidth + 1); j++)
                        {
                            m_X[j] = x[N - 2 * halfWidth - 1 + j];
                            m_Y[j] = y[N - 2 * halfWidth - 1 + j];
                        }
                    }
                    // ret holds the constant, linear and quadratic coefficients, in that order, as
                    // produced by FitQuadraticLeastSquares.
                    ret = FitQuadraticLeastSquares(m_X, m_Y, 2 * halfWidth + 1);
                    curve.CurvePoint[i].Y = ret[0] + ret[1] * x[i] + ret[2] * x[i] * x[i];
                }
            }
            return curve;
        }

        /// <summary>
        /// Fits y = ret[0] + ret[1]*x + ret[2]*x^2 to the first count points by least squares. It
        /// builds the power sums of the normal equations and solves them by elimination instead of
        /// a matrix routine. When all x are equal, the denominators become zero and the double
        /// arithmetic yields non-finite values.
        /// </summary>
        internal static double[] FitQuadraticLeastSquares(double[] x, double[] y, int count)
        {
            double[] ret = new double[3];
            double R = 0.0;
            double A = 0.0;
            double B = 0.0;
            double C = 0.0;
            double D = 0.0;
            double E = 0.0;
            double F = 0.0;
            double G = 0.0;
            // R counts the points. A to D are the sums of x to the powers 1–4, and E to G are the
            // sums of y, x*y and x^2*y. These are the nine entries of the 3x3 normal equations.
            for (int i = 0; i < count; i++)
            {
                R++;
                A += x[i];
                B += x[i] * x[i];
                C += x[i] * x[i] * x[i];
                D += x[i] * x[i] * x[i] * x[i];
                E += y[i];
                F += x[i] * y[i];
                G += x[i] * x[i] * y[i];
            }
            // Scaling and subtracting pairs of normal equations removes the constant term. This
            // leaves a*c1 + b*c2 = m and c*c1 + d*c2 = n, so c2 follows by Cramer's rule, then c1
            // and c0 by back-substitution.
            double a = A * A - R * B;
            double b = A * B - R * C;
            double c = B * B - A * C;
            double d = B * C - A * D;
            double m = A * E - R * F;
            double n = B * F - A * G;
            ret[2] = (c * m - a * n) / (b * c - a * d);
            ret[1] = (m - b * ret[2]) / a;
            ret[0] = (E - A * ret[1] - B * ret[2]) / R;
            return ret;
        }

        #endregion

        #region 求导系列方法

        /// <summary>
        /// Returns a new curve with the same X values whose Y is minus the first derivative of the
        /// input, estimated with five-point finite differences. Peaks in the result therefore mark
        /// where the input falls most steeply. Curves with fewer than 10 points come back unchanged
        /// as the same object, not as a derivative.
        /// </summary>
        internal static Curve NegatedFirstDerivative5Point(Curve curve)
        {
            // Each row sums to 0, so a flat input gives a zero derivative. The middle row is the
            // central difference (f-2 - 8f-1 + 8f1 - f2)/12h. The end rows are one-sided formulas
            // on the same kind of shifted window used by Smooth5Point.
            double[] kernel0 = new double[5] { -25, 48, -36, 16, -3 };
            double[] kernel1 = new double[5] { -3, -10, 18, -6, 1 };
            double[] kernel2 = new double[5] { 1, -8, 0, 8, -1 };
            double[] kernel3 = new double[5] { -1, 6, -18, 10, 3 };
            double[] kernel4 = new double[5] { 3, -16, 36, -48, 25 };

            var windowOffset = 2;//中心方向5点平滑从开始向后数第三个点开始，卷积方向：-2,-1,0,1,2

            var N = curve.CurvePoint.Count;

            if (N < 10)
                return curve;

            // The step h is taken as the average spacing (lastX - firstX)/(N-1), so the result
            // assumes the points are evenly spaced.
            var dotDist = (curve.CurvePoint[curve.CurvePoint.Count - 1].X - curve.CurvePoint[0].X) / (curve.CurvePoint.Count - 1);

            Curve normal_curve = new Curve();
            double[] co = null;
            for (int i = 0; i < N; i++)
            {
                Dot dot = new Dot
                {
                    X = curve.CurvePoint[i].X,
                    Y = 0
                };

                switch (i)
                {
                    case 0:
                        co = kernel0;
                        windowOffset = 0;
                        break;
                    case 1:
                        co = kernel1;
                        windowOffset = 1;
                        break;
                    default:
                        if (i == N - 2)
                        {
                            co = kernel3;
                            windowOffset = 3;
                        }
                        else if (i == N - 1)
                        {
                            co =  kernel4;
                            windowOffset = 4;
                        }
                        else
                        {
                            co = kernel2;
                            windowOffset = 2;
                        }
                        break;
                }
                for (int j = 0; j < 5; j++)
                {
                    dot.Y += curve.CurvePoint[i - windowOffset + j].Y * co[j];
                }
                // Example: for Y = 2X with spacing 0.4, the middle row sums to 9.6. Dividing by
                // 12*0.4 = 4.8 gives a slope of 2, which negation turns into -2.
                dot.Y = -dot.Y / (12 * dotDist);
                normal_curve.CurvePoint.Add(dot);
            }
            return normal_curve;
        }

        /// <summary>
        /// Applies a Savitzky–Golay quadratic second-derivative filter of width dotNum to the Y
        /// values. It returns a new curve that covers only indexes m..N-m-1, where m is the
        /// half-width, so the output is 2m points shorter. Inputs with fewer than dotNum points
        /// come back unchanged as the same object.
        /// </summary>
        internal static Curve SavitzkyGolaySecondDerivative(Curve curve, int dotNum)
        {
            int m;
            // Each table holds dotNum convolution weights followed by one extra entry, the
            // normaliser read as co[dotNum]. The 5-point table is (2,-1,-2,-1,2)/7.
            double[] kernel5 = new double[6] { 2, -1, -2, -1, 2, 7 };
            double[] kernel7 = new double[8] { 5, 0, -3, -4, -3, 0, 5, 42 };
            double[] kernel9 = new double[10] { 28, 7, -8, -17, -20, -17, -8, 7, 28, 462 };
            double[] kernel11 = new double[12] { 15, 6, -1, -6, -9, -10, -9, -6, -1, 6, 15, 429 };
            double[] kernel13 = new double[14] { 22, 11, 2, -5, -10, -13, -14, -13, -10, -5, 2, 11, 22, 1001 };
            double[] kernel15 = new double[16] { 91, 52, 19, -8, -29, -48, -53, -56, -53, -48, -29, -8, 19, 52, 91, 6188 };
            double[] kernel17 = new double[18] { 40, 25, 12, 1, -8, -15, -20, -23, -24, -23, -20, -15, -8, 1, 12, 25, 40, 3976 };

            var N = curve.CurvePoint.Count;
            if (N < dotNum)
                return curve;

            var dotDist = (curve.CurvePoint[curve.CurvePoint.Count - 1].X - curve.CurvePoint[0].X) / (curve.CurvePoint.Count - 1);

            Curve normal_curve = new Curve();
            double[] co;
            // The odd widths 5 to 15 select their own table and half-width m. Any other dotNum
            // value falls through to the 17-point table with m = 8.
            switch (dotNum)
            {
                case 5:
                    co = kernel5;
                    m = 2;
                    break;
                case 7:
                    co = kernel7;
                    m = 3;
                    break;
                case 9:
                    co = kernel9;
                    m = 4;
                    break;
                case 11:
                    co = kernel11;
                    m = 5;
                    break;
                case 13:
                    co = kernel13;
                    m = 6;
                    break;
                case 15:
                    co = kernel15;
                    m = 7;
                    break;
                default:
                    co = kernel17;
                    m = 8;
                    break;
            }
            // Only centres with a full window are computed, so output point 0 corresponds to input
            // point m. FindMeltPeaks relies on this offset when it maps back to the parent curve.
            for (int i = m; i < N - m; i++)
            {
                Dot dot = new Dot
                {
                    X = curve.CurvePoint[i].X,
                    Y = 0
                };
                for (int j = 0; j < dotNum; j++)
                {
                    dot.Y += curve.CurvePoint[i - m + j].Y * co[j];
                }
                // Dividing by the normaliser and by h^2 gives d2Y/dX2 per unit X. Example: Y = X^2
                // sampled at spacing 1 gives 4,1,0,1,4 around 0; the sum is 14, and 14/7 = 2.
                dot.Y /= (co[dotNum] * dotDist * dotDist);
                normal_curve.CurvePoint.Add(dot);
            }
            return normal_curve;
        }

        #endregion

        #region 峰值搜寻系列方法

        /// <summary>
        /// True when no point within about range X-units of index i has a strictly larger Y, so
        /// ties still count as a maximum. The first and last points are never maxima, and they are
        /// also skipped as competitors.
        /// </summary>
        internal static bool IsLocalMaximum(Curve curve, int i, double range)
        {
            if (i == 0 || i == curve.CurvePoint.Count - 1)
                return false;
            // On short curves (45 points or fewer), index 1 is accepted outright without any
            // comparison.
            if (curve.CurvePoint.Count <= 45 && i == 1)
            {
                return true;
            }
            // range is turned into a point count using the average spacing. Example: range 0.5
            // with a spacing of 0.5 gives 1 neighbour on each side; with a spacing of 0.1 it gives
            // 5. A result of 0 is raised to 1, so at least the immediate neighbours are compared.
            int halfRange = (int)Math.Round(range / ((curve.CurvePoint[curve.CurvePoint.Count - 1].X - curve.CurvePoint[0].X) / (curve.CurvePoint.Count - 1)));
            if (halfRange == 0)
            {
                halfRange = 1;
            }
            for (int j = i - halfRange; j <= i + halfRange; ++j)
            {
                if (j > 0 && j < curve.CurvePoint.Count - 1)
                {
                    if (j != i && curve.CurvePoint[j].Y > curve.CurvePoint[i].Y)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scans the parabola through points i-1, i and i+1 at 0.01 steps and returns the X of its
        /// highest sample. If no sample beats Y[i], it returns X[i]. The index i must have a
        /// neighbour on each side.
        /// </summary>
        internal static double RefineMaximumX(Curve curve, int i)
        {
            double Maxx = curve.CurvePoint[i].X;
            double Maxy = curve.CurvePoint[i].Y;
            // Number of 0.01 steps spanning X[i-1]..X[i+1], both ends included. Example: 70.0 to
            // 71.0 gives 101 samples, at 70.00, 70.01, ..., 71.00.
            int N = (int)Math.Round((curve.CurvePoint[i + 1].X - curve.CurvePoint[i - 1].X) / 0.01 + 1);
            for (int j = 0; j < N; j++)
            {
                double x = curve.CurvePoint[i - 1].X + j * 0.01;
                double y = QuadraticInterpolate(curve.CurvePoint[i - 1].X, curve.CurvePoint[i].X, curve.CurvePoint[i + 1].X,
                     curve.CurvePoint[i - 1].Y, curve.CurvePoint[i].Y, curve.CurvePoint[i + 1].Y, x);
                if (y > Maxy)
                {
                    Maxx = x;
                    Maxy = y;
                }
            }
            return Maxx;
        }

        /// <summary>
        /// Evaluates the same three-point parabola at an arbitrary x. FindMeltPeaks uses it to read
        /// the parent curve's value at a position found on the derivative curve.
        /// </summary>
        internal static double EvaluateQuadraticAt(Curve curve, int i, double x)
        {
            return QuadraticInterpolate(curve.CurvePoint[i - 1].X, curve.CurvePoint[i].X, curve.CurvePoint[i + 1].X,
                        curve.CurvePoint[i - 1].Y, curve.CurvePoint[i].Y, curve.CurvePoint[i + 1].Y, x);
        }

        /// <summary>
        /// Mirror of RefineMaximumX. It returns the X of the lowest 0.01-step sample of the local
        /// parabola, or X[i] if none is lower than Y[i].
        /// </summary>
        internal static double RefineMinimumX(Curve curve, int i)
        {
            double Minx = curve.CurvePoint[i].X;
            double Miny = curve.CurvePoint[i].Y;
            int N = (int)Math.Round((curve.CurvePoint[i + 1].X - curve.CurvePoint[i - 1].X) / 0.01 + 1);
            for (int j = 0; j < N; j++)
            {
                double x = curve.CurvePoint[i - 1].X + j * 0.01;
                double y = QuadraticInterpolate(curve.CurvePoint[i - 1].X, curve.CurvePoint[i].X, curve.CurvePoint[i + 1].X,
                     curve.CurvePoint[i - 1].Y, curve.CurvePoint[i].Y, curve.CurvePoint[i + 1].Y, x);
                if (y < Miny)
                {
                    Minx = x;
                    Miny = y;
                }
            }
            return Minx;
        }

        /// <summary>
        /// True when no point within about range X-units of i has a strictly smaller Y. Unlike
        /// IsLocalMaximum, the first and last points do take part as competitors, and there is no
        /// short-curve shortcut.
        /// </summary>
        internal static bool IsLocalMinimum(Curve curve, int i, double range)
        {
            if (i == 0 || i == curve.CurvePoint.Count - 1)
                return false;
            int halfRange = (int)Math.Round(range / ((curve.CurvePoint[curve.CurvePoint.Count - 1].X - curve.CurvePoint[0].X) / (curve.CurvePoint.Count - 1)));
            if (halfRange == 0)
            {
                halfRange = 1;
            }
            for (int j = i - halfRange; j <= i + halfRange; ++j)
            {
                if (j >= 0 && j < curve.CurvePoint.Count)
                {
                    if (j != i && curve.CurvePoint[j].Y < curve.CurvePoint[i].Y)
                        return false;
                }
            }
            return true;
        }

        #endregion

        #region 这里是要提取出来的方法
        internal static (Curve, Curve) BuildPeakCurves(Curve RawMeltingCurve, MeltParamInfo MeltParamInfo)
        {
            // Read from the inside out: smooth the raw curve, resample at 0.1, fit quadratics over
            // 31-point windows, and resample at 0.4. Then take the negated derivative, smooth
            // again, resample at 0.1, filter again, and finally resample at 0.5. Filter edits its
            // argument, but here it always receives a curve returned by CurveInsert.
            var PeakCurve = CurveInsert(Filter(CurveInsert(Smooth5Point(NegatedFirstDerivative5Point(CurveInsert(Filter(CurveInsert(Smooth5Point(RawMeltingCurve), MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.1), 15),
                MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.4))), MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.1), 15), MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.5);
            // The same peak curve on a finer 0.1 grid. Later code converts temperatures to indexes
            // into it with (T - firstX)/0.1.
            var PeakCurve0pt1 = CurveInsert(PeakCurve, MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.1);
            return (PeakCurve, PeakCurve0pt1);
        }

        internal static Curve ResamplePeakCurveHalfDegree(Curve PeakCurve0pt1, MeltParamInfo MeltParamInfo)
        {
           // Thin wrapper kept separate so MeltAnalysis can resample its edited 0.1 curve back to
           // the 0.5 grid.
           return CurveInsert(PeakCurve0pt1, MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.5);
        }

        /// <summary>
        /// Expresses each peak Y as a percentage of the last raw Y. Example: last raw Y 2000 and
        /// peak Y 50 give 2.5. An empty raw curve returns PeakCurve itself.
        /// </summary>
        internal static Curve ScaleToLastRawPercent(Curve RawCurve, Curve PeakCurve, MeltParamInfo MeltParamInfo)
        {
            var Raw_cout = RawCurve.CurvePoint.Count();
            if (Raw_cout == 0)
            {
                return PeakCurve;
            }

            Curve NormalPeakCurve = new Curve();
            var high = RawCurve.CurvePoint[Raw_cout - 1].Y;
            // Clamping the divisor to at least 1 avoids dividing by zero or by a small or negative
            // last value.
            high = high < 1 ? 1 : high;
            var curve_cout = PeakCurve.CurvePoint.Count;
            for (int i = 0; i < curve_cout; i++)
            {
                Dot dot = new Dot
                {
                    X = PeakCurve.CurvePoint[i].X,
                    Y = 100 * (PeakCurve.CurvePoint[i].Y) / high
                };
                NormalPeakCurve.CurvePoint.Add(dot);
            }
            return NormalPeakCurve;
        }

        /// <summary>
        /// Finds peaks on PeakCurve through its second derivative. Maxima of the second derivative
        /// mark the troughs and shoulders between peaks; minima mark peak tops. Each top is
        /// measured against the straight line joining the two bracketing maxima. th selects the
        /// variant: 1 applies the optional temperature window and NoiseThreshold, 3 reads heights
        /// from PeakCurve0pt1 where possible, and other values apply neither. It returns the
        /// derivative curve and the peaks in the order they were found.
        /// </summary>
        internal static (Curve, List<MeltPeak>) FindMeltPeaks(Curve PeakCurve, Curve PeakCurve0pt1, MeltParamInfo MeltParamInfo,int th)
        {
            List<MeltPeak> PeakValues = new List<MeltPeak>();
            // Curves with 51 points or fewer use the 7-point derivative window, and longer ones
            // the 9-point window. halfRange must equal the m chosen inside
            // SavitzkyGolaySecondDerivative for the index mapping below to line up.
            int range = 9;
            if (PeakCurve.CurvePoint.Count <= 51)
                range = 7;
            // (range-1)/2 is integer division, giving 4 or 3.
            int halfRange = (range - 1) / 2;
            // This edits the caller's MeltParamInfo, so later code sees MaxTemperature capped at
            // EndTemp.
            if (MeltParamInfo.MaxTemperature > MeltParamInfo.EndTemp)
            {
                MeltParamInfo.MaxTemperature = MeltParamInfo.EndTemp;
            }
            var derivativeCurve = SavitzkyGolaySecondDerivative(PeakCurve, range);
            var parentCurve = PeakCurve;
            double halfDeviation = 0.5;
            List<Dot> dots = new List<Dot>();

            for (int i = 0; i < derivativeCurve.CurvePoint.Count; i++)
            {
                // The derivative index i maps to parent index i + halfRange, because SavitzkyGolaySecondDerivative drops
                // halfRange points at the start; the bounds check keeps the three-point quadratic
                // inside the parent curve.
                if (IsLocalMaximum(derivativeCurve, i, halfDeviation) && i + halfRange - 1 >= 0 && i + halfRange + 1 < parentCurve.CurvePoint.Count)
                {
                    // The X comes from the derivative's local parabola. The height comes from the
                    // parent curve's parabola at the matching shifted index and is evaluated at
                    // that same X.
                    var Marjincx = RefineMaximumX(derivativeCurve, i);
                    var Marjincy = EvaluateQuadraticAt(parentCurve, i + halfRange, Marjincx);
                    // In mode 3 the height is taken from linear interpolation on the 0.1 curve
                    // when CalcuPoint covers that X; otherwise the parabola value is kept.
                    if (th == 3)
                    {
                        var temCuvPot = CalcuPoint(PeakCurve0pt1, Marjincx);
                        Marjincy = temCuvPot ?? Marjincy;
                    }

                    var dot = new Dot
                    {
                        X = Marjincx,
                        Y = Marjincy
                    };
                    dots.Add(dot);
                }
            }

            for (int i = 0; i < derivativeCurve.CurvePoint.Count; ++i)
            {
                // In mode 1, when CalculateConfig.IsNewMeltTempFitting is set, only derivative
                // points inside MinTemperature..MaxTemperature are considered.
                if (th == 1 && CalculateConfig.IsNewMeltTempFitting)
                {
                    if (derivativeCurve.CurvePoint[i].X < MeltParamInfo.MinTemperature
                                || derivativeCurve.CurvePoint[i].X > MeltParamInfo.MaxTemperature)
                        continue;
                }

                // A candidate must lie at least halfDeviation (0.5) beyond the last accepted Tm.
                // This stops one broad minimum from producing several peaks a few points apart.
                var pv_cout = PeakValues.Count;
                if ((pv_cout > 0) && (derivativeCurve.CurvePoint[i].X < PeakValues[pv_cout - 1].Tm + halfDeviation))
                    continue;

                if (IsLocalMinimum(derivativeCurve, i, halfDeviation))
                {
                    var convaveValy = RefineMinimumX(derivativeCurve, i);
                    var nn = -1;
                    var inter = -1.0;

                    // Finds the first pair of consecutive maxima that strictly brackets this
                    // minimum. A minimum with no maximum on both sides is dropped, so edge peaks
                    // without a trough beyond them are never reported.
                    for (int ind = 0; ind < dots.Count - 1; ind++)
                    {
                        if (convaveValy > dots[ind].X && convaveValy < dots[ind + 1].X)
                        {
                            nn = ind;
                            inter = dots[ind + 1].X - dots[ind].X;
                            break;
                        }
                    }
                    if (nn != -1)
                    {
                        var ith_Marjincy = EvaluateQuadraticAt(parentCurve, i + halfRange, convaveValy);
                        if (th == 3)
                        {
                            var temCuvPot = CalcuPoint(PeakCurve0pt1, convaveValy);
                            ith_Marjincy = temCuvPot ?? ith_Marjincy;
                        }

                        // tt is the peak's height above the straight line joining the two
                        // bracketing maxima at X = convaveValy. Example: maxima (70,10) and
                        // (74,20), minimum at 72 with height 30. The line gives 15 there, so tt =
                        // (70*(20-30) + 72*(10-20) + 74*(30-10))/4 = 15.
                        double tt = (dots[nn].X * (dots[nn + 1].Y - ith_Marjincy) + convaveValy * (dots[nn].Y - dots[nn + 1].Y) + dots[nn + 1].X * (ith_Marjincy - dots[nn].Y))
                             / (dots[nn + 1].X - dots[nn].X);
                        // Only mode 1 rejects peaks whose chord height is below NoiseThreshold.
                        // Modes 2 and 3 keep every bracketed minimum and leave pruning to later
                        // stages.
                        if (th == 1 ? tt >= MeltParamInfo.NoiseThreshold : true)
                        {
                            // Rm stores the unrounded chord height. YValue and PeakWidth, the
                            // distance between the bracketing maxima, are rounded to 2 decimals.
                            MeltPeak pVal = new MeltPeak
                            {
                                Tm = convaveValy,
                                Rm = tt,
                                YValue = Math.Round(ith_Marjincy, 2),
                                PeakWidth = Math.Round(inter, 2)
                            };
                            PeakValues.Add(pVal);
                        }
                    }
                }
            }
            return (derivativeCurve, PeakValues);
        }

        /// <summary>
        /// Returns count evenly spaced values start, start+interval, .... A count of 0 gives an
        /// empty array, and a negative count throws when the array is allocated.
        /// </summary>
        internal static double[] Range(double start, int count, double interval)
        {
            double[] rg = new double[count];
            for (int i = 0; i < count; ++i)
            {
                rg[i] = start + interval * i;
            }
            return rg;
        }
        /// <summary>
        /// Splits a curve into parallel X and Y lists in point order.
        /// </summary>
        internal static (List<double>, List<double>) CurveToArray(Curve curve)
        {
            List<double> X = new List<double>();
            List<double> Y = new List<double>();
            foreach (var dot in curve.CurvePoint)
            {
                X.Add(dot.X);
                Y.Add(dot.Y);
            }
            return (X, Y);
        }

        #endregion

        #region MeltAnalysis



        #region 190426 phe + e 负峰性
        /// <summary>
        /// Entry point. Builds a curve from Temp[i] and rawMelt[i] (Temp needs at least as many
        /// entries as rawMelt), derives the peak curves, and finds peaks by one of two routes
        /// chosen by CalculateConfig.IsMeltNewFiltering. It returns the 0.5-step peak curve, the
        /// 0.1-step peak curve, the second-derivative curve, and the peaks.
        /// </summary>
        internal static (Curve, Curve, Curve, List<MeltPeak>) MeltAnalysis(double[] Temp, double[] rawMelt, MeltParamInfo MeltParamInfo)
        {
            int RawCount = rawMelt.Length;
            Curve RawMeltingCurve = new Curve();
            for (int i = 0; i < RawCount; ++i)
            {
                Dot dot = new Dot
                {
                    X = Temp[i],
                    Y = rawMelt[i]
                };

                RawMeltingCurve.CurvePoint.Add(dot);
            }

            (Curve PeakCurve, Curve PeakCurve0pt1) = BuildPeakCurves(RawMeltingCurve, MeltParamInfo);

            

            // Route taken when IsMeltNewFiltering is false: extra SupsmoFitting passes on the 0.1
            // curve, one mode-1 peak search, and a top-N cut by height.
            if (!CalculateConfig.IsMeltNewFiltering)
            {
                var NormalizationPeakCurveInsert = CurveInsert(PeakCurve, MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.1);
                var normalYs = NormalizationPeakCurveInsert.CurvePoint.Select(x => x.Y).ToArray();
                int numberOfSupsmoParam = CalculateConfig.NewMeltSupsmoParam;
                // The number of extra 0.1 passes comes from CalculateConfig and is clamped to
                // 0..3. One final pass with 0.05 always follows.
                numberOfSupsmoParam = numberOfSupsmoParam < 0 ? 0 : numberOfSupsmoParam;
                numberOfSupsmoParam = numberOfSupsmoParam > 3 ? 3 : numberOfSupsmoParam;
                for (int i = 0; i < numberOfSupsmoParam; i++)
                {
                    NumericsMethods.SupsmoFitting(normalYs, 0.1);
                }
                NumericsMethods.SupsmoFitting(normalYs, 0.05);
                // Whatever normalYs holds after the fitting calls is copied back into the 0.1
                // curve point by point. The array was built from that same curve, so the lengths
                // match.
                for (int i = 0; i < normalYs.Length; i++)
                    NormalizationPeakCurveInsert.CurvePoint[i].Y = normalYs[i];
                var PeakCurve_0pt5 = CurveInsert(NormalizationPeakCurveInsert, MeltParamInfo.StartTemp, MeltParamInfo.EndTemp, 0.5);

                (Curve derivativeCurve, List<MeltPeak> ValuesPairs) = FindMeltPeaks(PeakCurve_0pt5, NormalizationPeakCurveInsert, MeltParamInfo, 1);
                var derivativeMelt = derivativeCurve;
                var FinalMelt = PeakCurve_0pt5;
                var FinalMelt0pt1 = NormalizationPeakCurveInsert;
                // Keeps the highest CalculateConfig.MaxTmCount peaks by Rm; ties at the cut-off
                // can keep more.
                var PeakValues = FilterPeakValuesByHeights(ValuesPairs);
                return (FinalMelt, FinalMelt0pt1, derivativeMelt, PeakValues);
            }
            else
            {
                (Curve derivativeCurve, List<MeltPeak> ValuesPairs) = FindMeltPeaks(PeakCurve, PeakCurve0pt1, MeltParamInfo, 2);
                {

                    bool isNeg = false;
                    // NoisePeakAnalysis returns new Y values for the 0.1 curve. It also sets isNeg
                    // when no peak survives its validity checks, and in that case no second peak
                    // search runs.
                    var smoothed = NoisePeakAnalysis(ValuesPairs, PeakCurve0pt1, MeltParamInfo, ref isNeg);

                    // The 0.1 curve is overwritten in place and then resampled to 0.5. The curves
                    // returned to the caller therefore both come from the re-smoothed data.
                    for (int i = 0; i < smoothed.Length; ++i)
                    {
                        PeakCurve0pt1.CurvePoint[i].Y = smoothed[i];
                    }
                    PeakCurve = ResamplePeakCurveHalfDegree(PeakCurve0pt1, MeltParamInfo);
                    // The mode-2 peaks are discarded. When isNeg is set, the result carries an
                    // empty peak list together with the derivative curve from the first search.
                    ValuesPairs = new List<MeltPeak>();
                    if (!isNeg)
                    {
                        (derivativeCurve, ValuesPairs) = FindMeltPeaks(PeakCurve, PeakCurve0pt1, MeltParamInfo, 3);
                        // The mode-3 peaks are pruned in place by NoisePeakAnalysis1 and then cut
                        // to the highest MaxTmCount by FilterPeakValuesByHeights.
                        NoisePeakAnalysis1(ValuesPairs, PeakCurve0pt1, MeltParamInfo);
                        ValuesPairs = FilterPeakValuesByHeights(ValuesPairs);
                    }
                }

                var FinalMelt = PeakCurve;
                var FinalMelt0pt1 = PeakCurve0pt1;
                var derivativeMelt = derivativeCurve;
                var PeakValues = ValuesPairs;
                return (FinalMelt, FinalMelt0pt1, derivativeMelt, PeakValues);
            }
        }

        /// <summary>
        /// Linearly interpolates the 0.1 curve at x. It assumes the points start at the minimum X
        /// and are spaced exactly 0.1 apart, so the index is computed directly instead of searched.
        /// Returns null when x is outside the covered range.
        /// </summary>
        private static Double? CalcuPoint(Curve PeakCurve0pt1, double x)
        {
            double? temY = null;
            var PeakCurve0pt1_X = PeakCurve0pt1.CurvePoint.Select(t => t.X).ToArray();
            var PeakCurve0pt1_Y = PeakCurve0pt1.CurvePoint.Select(t => t.Y).ToArray();
            var minX = PeakCurve0pt1_X.Min();
            // The upper bound stops 0.2 short of the last X, which keeps positionNum + 1 inside
            // the array even after rounding in (x - minX)*10.
            if (x >= minX && x <= PeakCurve0pt1_X.Max() - 0.2)
            {
                // Example: minX 60 and x 62.37 give _x = 23.7, so positionNum is 23 and the
                // fraction is 0.7. The result is Y23 + 0.7*(Y24 - Y23).
                var _x = (x - minX) * 10;
                int positionNum = (int)Math.Floor(_x);
                var setPoint = _x - positionNum;
                temY = PeakCurve0pt1_Y[positionNum] + (PeakCurve0pt1_Y[positionNum + 1] - PeakCurve0pt1_Y[positionNum]) * setPoint;
            }
            return temY;
        }

        /// <summary>
        /// Builds a per-point weight array k from the validated peaks and passes it, with the 0.1
        /// curve's X and Y, to CppFunction.my_loess_pre. It then returns the Y array smo. Points
        /// away from the accepted peaks get larger k values. When no peak is valid, k is set to 4
        /// everywhere, isNeg is set, and PointFitting is skipped.
        /// </summary>
        private static double[] NoisePeakAnalysis(List<MeltPeak> PeakValues, Curve PeakCurve0pt1, MeltParamInfo MeltParamInfo, ref bool isNeg)
        {
            int n = PeakCurve0pt1.CurvePoint.Count;
            double defaultdelta = 0.3;
            // Every weight starts at 0.3. CalcuK reads k[0] as this default, so this
            // initialisation must come before any call to it.
            double[] k = new double[n];
            for (int i = 0; i < n; i++)
            {
                k[i] = defaultdelta;
            }
            double maxk = 2;
            int coefficient = 2;
            double kchange = 0.03;
            int maxTm = CalculateConfig.MaxTmCount;
            int Tm_cnt = PeakValues.Count;
            double[] x = PeakCurve0pt1.CurvePoint.Select(t => t.X).ToArray();
            double[] smo = PeakCurve0pt1.CurvePoint.Select(t => t.Y).ToArray();
            var peak_valid_point = NegtivePeakIndex(PeakValues, PeakCurve0pt1, MeltParamInfo, true);
            int cnt_valid = peak_valid_point.Count;
            if (cnt_valid == 0)
            {
                for (int i = 0; i < n; i++)
                {
                    // No validated peak: the uniform weight is maxk*coefficient = 4.
                    k[i] = maxk * coefficient;

                }
            }
            else
            {
                //确定Melt Rm，并计算k
                int[] Tms = new int[Tm_cnt];
                for (int i = 0; i < Tm_cnt; i++)
                {
                    // Peak positions become indexes on the 0.1 grid by truncation. Example: Tm
                    // 72.36 with x[0] = 60 gives 123.6, so index 123.
                    Tms[i] = (int)((PeakValues[i].Tm - x[0]) / 0.1);
                }
                int[] peak_valid_point_arr = peak_valid_point.ToArray();
                // When there are no more valid peaks than CalculateConfig.MaxTmCount, all of them
                // shape k.
                if (cnt_valid > 0 && cnt_valid <= maxTm)
                {
                    CalcuK(n, kchange, cnt_valid, peak_valid_point_arr, x, Tms, k);
                }
                else if (cnt_valid > maxTm)
                {
                    // tempN keeps the original order of the valid indexes. SortPeakValidPoint
                    // reorders peak_valid_point_arr by descending Rm, and its entry at maxTm-1
                    // supplies the Rm cut-off.
                    int[] tempN = peak_valid_point_arr.ToArray();
                    SortPeakValidPoint(cnt_valid, smo, Tms, peak_valid_point_arr, PeakValues);
                    var th = PeakValues[peak_valid_point_arr[maxTm - 1]].Rm;

                    int[] new_peak_valid_point_arr = new int[maxTm];
                    int J = 0;
                    // Valid peaks at or above the cut-off are copied in their original order.
                    // CalcuK then treats the first and last entries as the outermost peaks.
                    for (int i = 0; i < cnt_valid; i++)
                    {
                        if (PeakValues[tempN[i]].Rm >= th)
                        {
                            new_peak_valid_point_arr[J] = tempN[i];
                            J++;
                        }
                    }
                    cnt_valid = maxTm;
                    CalcuK(n, kchange, cnt_valid, new_peak_valid_point_arr, x, Tms, k);
                }
            }
            CppFunction.my_loess_pre(n, x, smo, k);
            // isNeg is set only when nothing was validated. Otherwise PointFitting applies a
            // second weighted call shaped around the peaks of k.
            if (cnt_valid == 0)
                isNeg = true;
            else
                PointFitting(n, k, x, smo, kchange);

            return smo;
        }

        /// <summary>
        /// Looks for interior local maxima of k above 1.0. Around each one it builds a delta array
        /// that rises from 0.1 in kchange steps toward the peak, capped at 0.3, and calls
        /// my_loess_pre with x, smo and delta. With no such maxima, the call runs with delta 0.1
        /// everywhere.
        /// </summary>
        private static void PointFitting(int n, double[] k, double[] x, double[] smo, double kchange)
        {
            int i;
            double[] delta = new double[n];
            List<int> points = new List<int>();//去除边缘点，波峰的k值集合
            List<double> values = new List<double>();//去除边缘点，波峰的k值
            double t_val = 1.0;
            for (i = 0; i < n; i++)
            {
                delta[i] = 0.1;
                // Only strict interior maxima count, so a plateau in k and the array ends are
                // never chosen.
                if (i > 0 && i < n - 1 && k[i] > t_val && k[i] > k[i - 1] && k[i] > k[i + 1])
                {
                    points.Add(i);
                    values.Add(k[i]);
                }
            }
            if (points.Count == 0)
            {
                CppFunction.my_loess_pre(n, x, smo, delta);
                return;
            }
            for (i = 0; i < points.Count; i++)
            {
                // The half-width of the ramp grows with how far k rises above 1.0. Example: k 1.6
                // with kchange 0.03 gives about 20 points on each side.
                int cnt = (int)((values[i] - t_val) / kchange);
                int start = points[i] - cnt;
                int end = points[i] + cnt;

                // A ramp that would run past either end of the array is skipped entirely and not
                // clipped.
                if (start < 0 || end >= n)
                    continue;
                // Both sides climb by kchange per point from 0.1 and reach the 0.3 cap after about
                // seven steps with kchange 0.03. The right loop also writes the peak point itself.
                for (int j = start; j < points[i]; j++)
                {
                    delta[j] = Math.Min(0.3, 0.1 + (j - start + 1) * kchange);
                }
                for (int j = end; j >= points[i]; j--)
                {
                    delta[j] = Math.Min(0.3, 0.1 + (end - j + 1) * kchange);
                }
            }
            // The final call happens only if some delta exceeds 0.2, meaning at least one ramp was
            // applied with enough length to pass that level.
            if (delta.Max() > 0.2) {
                CppFunction.my_loess_pre(n, x, smo, delta);
            }
        }

        /// <summary>
        /// Returns the indexes into PeakValues of peaks that pass a long series of shape and height
        /// tests on the 0.1 curve. Each test can only mark a peak as a mistake. Survivors are then
        /// pruned further by BefPeaksHandle (only when isFilter), EndNoisePeaks and IsWholeNegtive,
        /// and the last one can clear the whole list. With isFilter false, the absolute Rm floor is
        /// skipped and the local-maximum search window is wider.
        /// </summary>
        private static List<int> NegtivePeakIndex(List<MeltPeak> PeakValues, Curve PeakCurve0pt1, MeltParamInfo MeltParamInfo, bool isFilter)
        {
            int PeakCnt = PeakValues.Count;
            List<int> peak_valid_point = new List<int>();
            if (PeakCnt <= 0)
                return peak_valid_point;
            double Max_Rm = PeakValues.Select(t => t.Rm).Max();
            // Nothing is validated unless the tallest peak reaches
            // CalculateConfig.AbsMaxRmThreshold.
            if (Max_Rm >= CalculateConfig.AbsMaxRmThreshold)
            {
                var x = PeakCurve0pt1.CurvePoint.Select(t => t.X).ToArray();
                var smooth = PeakCurve0pt1.CurvePoint.Select(t => t.Y).ToArray();

                int cnt = x.Length;
                var max_smooth = smooth.Max();
                // The first 10% of points and the last 8% are excluded bands. minsmooth, the
                // baseline used in the relative-height tests, also ignores the first 10%.
                var noMeltPint = (int)(cnt * 0.1);       //排除激活峰所在的温度段、高温段（0.08长度）
                var noStartTemp = x[noMeltPint];
                var noEndTemp = x[cnt - (int)(cnt * 0.08)];
                var minsmooth = smooth.Skip(noMeltPint).Min();
                double th = Max_Rm * 0.3;
                int range = 80;

                //过滤掉低温段(阈值主峰的-阈值、高Rm峰值点在激活峰所在的温度及之下-T、小范围副峰影响 新增)
                var descendList = PeakValues.OrderByDescending(t => t.Rm).ToList();
                // Walking peaks from tallest down, each peak past noStartTemp that exceeds th
                // lowers th to 30% of its Rm. Example: Rm 100, 40, 20, 10 give th 30, then 12,
                // then 6, then 3. A chain of steadily smaller peaks therefore keeps lowering the
                // bar.
                foreach (var pv in descendList)
                {
                    if (pv.Rm > th && pv.Tm > noStartTemp)
                        th = pv.Rm * 0.3;
                }

                //重新确定过滤条件
                var startTemp = x.Min();
                var endTemp = x.Max();
                // Peaks past the low band that pass the threshold define the allowed span: 17
                // X-units beyond the lowest and highest of them, clipped to the curve.
                var NormalPeaks = PeakValues.Where(t => t.Tm > noStartTemp && (t.Rm >= th || t.Rm >= Math.Max(th * CalculateConfig.MainPeakRmThresholdProb, CalculateConfig.NewMeltPeakThreshold * 2)));
                if (NormalPeaks.Count() > 0)
                {
                    var fixrange = 17;
                    var fixrange2 = 17;
                    var NormalTemps = NormalPeaks.Select(x2 => x2.Tm).ToArray();
                    startTemp = Math.Max(startTemp, NormalTemps.Min() - fixrange);
                    endTemp = Math.Min(endTemp, NormalTemps.Max() + fixrange2);
                }

                for (int i = 0; i < PeakCnt; i++)
                {
                    // The ±80-point window here is recomputed before it is used further down.
                    int TmCnt = (int)((PeakValues[i].Tm - x[0]) / 0.1);
                    int start = TmCnt > range ? TmCnt - range : 0;
                    int end = TmCnt + range < cnt ? TmCnt + range : cnt - 1;


                    bool isMistake = false;
                    bool blocalFilter = false;
                    var HeighRatiolimit = CalculateConfig.NewMeltHeightProb;
                    var simPeakHeigProb = Melt.MeltAnalysisAlgorithmForTarget.simPeakHeigProb;
                    // When the tallest peak exceeds 300, a peak sitting low on the curve (below
                    // 38% of the baseline-to-top range) next to a strong peak within ±65 points
                    // has its thresholds relaxed. blocalFilter also disables one later rejection.
                    if (Max_Rm > 300)
                    {
                        int range0pt1left = 65; //左边65个0.1温度, 右边65个
                        int start0pt1 = TmCnt > range0pt1left ? TmCnt - range0pt1left : 0;
                        int end0pt1 = TmCnt + range0pt1left < cnt ? TmCnt + range0pt1left : cnt - 1;
                        var countLeft = PeakValues.Where(p => p.Tm > x[start0pt1] && p.Tm < x[end0pt1]).ToArray();
                        if (countLeft.Count() > 0)
                        {
                            var maxRmLeftPeak = countLeft.Max(p => p.Rm);
                            var smoothRange = max_smooth - minsmooth;
                            if ((maxRmLeftPeak / smoothRange) > 0.5 && ((smooth[TmCnt] - minsmooth) / smoothRange) < 0.38)
                            {
                                blocalFilter = true; HeighRatiolimit = 0.08; simPeakHeigProb = 0.3;
                            }
                        }
                    }

                    // With isFilter set, peaks below 75% of NewMeltPeakThreshold times the
                    // similarity factor are rejected before any shape test.
                    if (isFilter && PeakValues[i].Rm < CalculateConfig.NewMeltPeakThreshold * simPeakHeigProb * 0.75)
                    {
                        isMistake = true;
                    }
                    if (CalculateConfig.IsNewMeltTempFitting)
                    {
                        if (PeakValues[i].Tm < MeltParamInfo.MinTemperature
                            || PeakValues[i].Tm > MeltParamInfo.MaxTemperature)
                            isMistake = true;
                    }

                    if (!isMistake)
                    {
                        if (PeakValues[i].Tm < startTemp
                            || PeakValues[i].Tm > endTemp
                            || PeakValues[i].Tm < noStartTemp
                            || PeakValues[i].Tm > noEndTemp)
                            isMistake = true;
                    }
                    if (!isMistake)
                    {
                        //处理底噪点、低峰值
                        var Ki = (smooth[TmCnt] - minsmooth) / (max_smooth - minsmooth);
                        // Ki is the peak point's height on the smoothed curve as a fraction of
                        // baseline-to-top. Peaks that are both low on the curve and below th are
                        // rejected.
                        if (Ki < HeighRatiolimit && PeakValues[i].Rm < th)
                            isMistake = true;
                        if (!isMistake)
                        {
                            // 是否在噪点处理
                            var fixnoRange = 30;
                            // Mid-height, moderately tall peaks get two noise checks. The first
                            // rejects a peak whose curve is almost flat on one side within ±10
                            // points, that is under 6% of the tallest, and that is within 10% of
                            // the previous peak's Rm.
                            if ((Ki <= 0.6) && PeakValues[i].Rm < th * 1.5)
                            {
                                bool change = false;
                                #region  特殊方法替换专用方法
                                if (!change)
                                {
                                    fixnoRange = 10;
                                    //防止 左边0.1个温度没有下降， 右边0.1个温度没有上升的，就是一段噪音点，这种处理噪音点

                                    int begin0pt1 = TmCnt > fixnoRange ? TmCnt - fixnoRange : 0;
                                    int end0pt1 = TmCnt + fixnoRange < cnt ? TmCnt + fixnoRange : cnt - 1;
                                    double deltaHeight1 = Math.Abs(smooth[TmCnt] - smooth[begin0pt1]);
                                    double deltaHeight2 = Math.Abs(smooth[TmCnt] - smooth[end0pt1]);
                                    if (i > 0 && Math.Min(deltaHeight1, deltaHeight2) / Math.Max(deltaHeight1, deltaHeight2) < 0.12 &&  PeakValues[i].Rm / Max_Rm < 0.06
                                        && Math.Min(PeakValues[i - 1].Rm, PeakValues[i].Rm) / Math.Max(PeakValues[i - 1].Rm, PeakValues[i].Rm) >= 0.9)
                                    {
                                        change = true;
                                    }
                                }
                                #endregion
                                if (!change)
                                {
                                    // The second check applies when more than one peak exceeds 30%
                                    // of the tallest. It rejects peaks below 80% of th and below
                                    // 50, unless the local relaxation above was triggered.
                                    var moreMainPeakCount = PeakValues.Where(p => p.Rm > Max_Rm * 0.3).Count();
                                    var moreMainPeakRm = th;
                                    float diffRm1 = 0.8f;
                                    if (moreMainPeakCount > 1 && PeakValues[i].Rm < moreMainPeakRm * diffRm1 && PeakValues[i].Rm < 50 && !blocalFilter)
                                    {
                                        change = true;
                                    }
                                }

                                isMistake = change;
                            }

                        }
                    }
                    if (!isMistake)
                    {
                        // With exactly two dominant peaks (above 32% of the tallest), a small peak
                        // between them is rejected when more than three peaks lie between the two
                        // and the non-tiny ones among them rise steadily in YValue.
                        var temps = PeakValues.Where(p => p.Rm > (Max_Rm * 0.32));
                        if (temps.Count() == 2)
                        {
                            var twoPeakValues = temps.OrderBy(p => p.Tm).ToArray();
                            if (PeakValues[i].Tm > twoPeakValues[0].Tm && PeakValues[i].Tm < twoPeakValues[1].Tm)
                            {
                                var temp = PeakValues.Where(p => (p.Tm > twoPeakValues[0].Tm && p.Tm < twoPeakValues[1].Tm)).ToArray();
                                if (temp.Count() > 3)   //measure that the number of peaks in between the 2 higher peaks if they exist are much more than the two higher peaks.
                                {
                                    temp = PeakValues.Where(p => p.Tm > twoPeakValues[0].Tm && p.Tm < twoPeakValues[1].Tm && p.Rm > Max_Rm * 0.03).ToArray();
                                    if (temp.Count() >= 2)
                                    {
                                        bool isallsmall = true;
                                        // isallsmall stays true only if YValue never decreases
                                        // across the non-tiny in-between peaks, taken in
                                        // PeakValues order.
                                        for (int kk = 0; kk < temp.Count() - 1; kk++)
                                        {
                                            if (temp[kk].YValue > temp[kk + 1].YValue)
                                            {
                                                //假如不存在尖峰，确保曲线是越来越高的。
                                                isallsmall = false;
                                            }
                                        }
                                        if (isallsmall && PeakValues[i].Rm / Max_Rm < 0.2)
                                            isMistake = true;
                                    }
                                }
                            }
                        }

                        if (!isMistake)
                        {
                            //根据高宽比去掉高度比较低，但是主峰旁边台阶上的峰
                            var Ki = (smooth[TmCnt] - minsmooth) / (max_smooth - minsmooth);
                            // Step-like side peaks: small peaks (Rm at most 50 and at most 30% of
                            // the tallest) that are low on the curve, or in the first third of the
                            // points, are examined within ±5 X-units.
                            var ChangeRegil = (TmCnt * 1.0 / cnt <= 0.33 && Ki <= 0.8);
                            if ((PeakValues[i].Rm <= 50 && PeakValues[i].Rm / Max_Rm <= 0.3 && (Ki < 0.23 || ChangeRegil)))
                            {
                                int adjacDegree = 5;
                                double densityStartTemp = Math.Max((PeakValues[i].Tm - adjacDegree), x.First());
                                double densityEndTemp = Math.Min((PeakValues[i].Tm + adjacDegree), x.Last());
                                if (PeakValues.Where(p => p.Tm > densityStartTemp && p.Tm < densityEndTemp).Count() > 1)
                                {

                                    List<int> Tms = new List<int>();
                                    // The segment of the 0.1 curve spanning that ±5 range is
                                    // scanned for strict local maxima, whose heights CalcPeakInfo
                                    // then measures.
                                    double[] smooth2 = smooth.Skip((int)((densityStartTemp - x[0]) / 0.1)).Take((int)((densityEndTemp - densityStartTemp) / 0.1)).ToArray();
                                    int cnt2 = 0;
                                    int t2 = smooth2.Length;
                                    for (int j = 1; j < t2 - 1; j++)
                                    {
                                        if ((smooth2[j] > smooth2[j - 1]) && (smooth2[j] > smooth2[j + 1]))
                                        {
                                            Tms.Add(j);
                                            cnt2++;
                                        }
                                    }
                                    double[] heights = new double[cnt2];
                                    double[] heights_min = new double[cnt2];
                                    CalcPeakInfo(cnt2, t2, Tms, smooth2, heights, heights_min);

                                    if (cnt2 > 1)
                                    {
                                        int mainCnt = (int)((PeakValues[i].Tm - densityStartTemp) / 0.1);
                                        // mainIndex picks the local maximum in the segment nearest
                                        // to this peak's position.
                                        int mainIndex = Array.IndexOf(Tms.Select(t => Math.Abs(t - mainCnt)).ToArray(), Tms.Min(t => Math.Abs(t - mainCnt)));
                                        // The nearest maximum always has a ratio of 1. More than
                                        // one ratio in (0.4, 2.5) therefore means at least one
                                        // other maximum of similar height nearby, and the peak is
                                        // rejected.
                                        if (heights.Select(h => h / heights[mainIndex]).ToArray().Where(h => h > 0.4 && h < 2.5).Count() > 1)
                                        {
                                            isMistake = true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!isMistake)
                    {
                        //去峰值噪音点
                        start = TmCnt > range ? TmCnt - range : 0;
                        end = TmCnt + range < cnt ? TmCnt + range : cnt - 1;
                        // Without filtering, the window widens from ±80 to ±120 points.
                        if (!isFilter)
                        {
                            int range1 = 120;//处理100-110多峰问题
                            start = TmCnt > range1 ? TmCnt - range1 : 0;
                            end = TmCnt + range1 < cnt ? TmCnt + range1 : cnt - 1;
                        }
                        //防止峰值点是噪音点
                        var isWave = true;
                        // A peak is kept only if the smoothed curve has at least one strict local
                        // maximum inside its window. On the 0.1 grid, ±80 points covers about ±8
                        // X-units.
                        for (int k = start + 1; k < end; k++)
                        {
                            if (smooth[k] > smooth[k - 1] && smooth[k] > smooth[k + 1])
                            {
                                isWave = false;
                                break;
                            }
                        }
                        isMistake = isWave;
                    }

                    if (!isMistake)
                    {
                        peak_valid_point.Add(i);
                    }
                }

                if (isFilter)
                {
                    BefPeaksHandle(cnt, x, smooth, PeakValues, peak_valid_point);
                }

                // EndNoisePeaks and IsWholeNegtive run in both modes, after every per-peak test,
                // and edit peak_valid_point in place.
                EndNoisePeaks(cnt, x, smooth, PeakValues, peak_valid_point);

                if (IsWholeNegtive(cnt, x, smooth, PeakValues, peak_valid_point))
                {
                    peak_valid_point.Clear();
                }
            }
            return peak_valid_point;
        }

        /// <summary>
        /// Returns true when the curve lies mostly low and the tallest valid peak, together with
        /// every other valid peak, has no strict local maximum nearby. The caller then treats the
        /// whole set as invalid. An empty list returns false.
        /// </summary>
        public static bool IsWholeNegtive(int n, double[] temp, double[] peakCurve, List<MeltPeak> PeakValues, List<int> peak_valid_point)
        {
            if (peak_valid_point.Count > 0)
            {
                // ex_int is 10% of n, rounded. curMinY is the mean of the highest values in the
                // first and last tenth, so it acts as a level set by the curve's edges.
                int ex_int = Convert.ToInt32(n * 0.1);
                double curMinY = (peakCurve.Take(ex_int).Max() + peakCurve.Skip(n - ex_int).Max()) / 2;
                var tempperp = ((peakCurve.Where(x => x <= curMinY)).Count() * 1.0) / n;
                // The deeper checks run only if at least 70% of the points are at or below that
                // edge level.
                if (tempperp >= 0.7)
                {
                    int max_index = peak_valid_point[0];
                    foreach (int ind in peak_valid_point)
                    {
                        if (PeakValues[ind].Rm > PeakValues[max_index].Rm)
                            max_index = ind;
                    }
                    int tm_index = (int)((PeakValues[max_index].Tm - temp[0]) / 0.1);
                    curMinY = peakCurve[tm_index];
                    tempperp = ((peakCurve.Where(x => x > curMinY)).Count() * 1.0) / n;
                    // The check is skipped when the tallest valid peak is in the middle 80% and at
                    // most 7 points lie above its curve value, meaning it is close to the curve's
                    // overall top. Example: n = 400 allows at most 7 of 400 higher points.
                    if (!(tm_index > n * 0.1 && tm_index < n * 0.9 && tempperp <= 7.0 / n))
                    {
                        int range = 20;
                        int start = tm_index > range ? tm_index - range : 0;
                        int end = tm_index + range < n ? tm_index + range : n - 1;//波动处理
                        bool all_hachure = true;
                        // Looks for any strict local maximum within ±20 points of the tallest
                        // valid peak. Finding one ends the search with a false result.
                        for (int k = start; k <= end; k++)
                        {
                            if (k > 0 && k < n - 1 && peakCurve[k] > peakCurve[k - 1] && peakCurve[k] > peakCurve[k + 1])
                            {
                                all_hachure = false;
                                break;
                            }
                        }
                        if (all_hachure)
                        {
                            // Other valid peaks are checked with a narrower ±10 window. A single
                            // strict maximum near any of them also prevents a true result.
                            range /= 2;
                            foreach (int ind in peak_valid_point)
                            {
                                if (ind == max_index) continue;
                                tm_index = (int)((PeakValues[ind].Tm - temp[0]) / 0.1);
                                start = tm_index > range ? tm_index - range : 0;
                                end = tm_index + range < n ? tm_index + range : n - 1;//波动处理
                                for (int k = start; k <= end; k++)
                                {
                                    if (k > 0 && k < n - 1 && peakCurve[k] > peakCurve[k - 1] && peakCurve[k] > peakCurve[k + 1])
                                    {
                                        all_hachure = false;
                                        break;
                                    }
                                }
                            }
                            if (all_hachure)
                            {
                                return true;

                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops small early peaks. When more than one valid peak lies in the first third of the X
        /// range, each valid peak with Rm under 50 is removed if it is below both the tallest early
        /// Rm and 35% of the tallest valid Rm (first third), or 40% (first fifth).
        /// </summary>
        private static void BefPeaksHandle(int n, double[] temp, double[] peakCurve, List<MeltPeak> PeakValues, List<int> peak_valid_point)
        {
            if (peak_valid_point.Count <= 0) return;
            var befPeaksIndex = (int)(temp.Length * 0.33);
            var befPeaksTemp = temp[befPeaksIndex];
            var peakStep1 = peak_valid_point.Where(t => PeakValues[t].Tm < befPeaksTemp);
            if (peakStep1.Count() > 1)
            {
                var befMaxRm = peakStep1.Max(t => PeakValues[t].Rm);
                var Max_Rm = peak_valid_point.Max(t => PeakValues[t].Rm);
                var valid_point = peak_valid_point.ToArray();
                // The loop runs over a copy because peak_valid_point shrinks inside it.
                foreach (int ind in valid_point)
                {
                    // The comparisons are strict, so the tallest early peak itself can never be
                    // removed here.
                    bool t_str1 = PeakValues[ind].Rm < Math.Min(befMaxRm, Max_Rm * 0.35) && PeakValues[ind].Tm < befPeaksTemp;
                    bool t_str2 = PeakValues[ind].Rm < Math.Min(befMaxRm, Max_Rm * 0.4) && PeakValues[ind].Tm < temp[(int)(temp.Length * 0.2)];
                    if (PeakValues[ind].Rm >= 50)
                    {
                        continue;
                    }
                    if (t_str1 || t_str2)
                    {
                        peak_valid_point.Remove(ind);
                    }
                }
            }
        }

        /// <summary>
        /// For each local maximum Tms[i] in b, finds the lowest point on each side up to the
        /// neighbouring maxima. The outermost maxima search as far as index 1 on the left and n-2
        /// on the right. heights[i] is the top minus the mean of the two lows; heights_min[i] is
        /// the smaller of the two drops. The arrays are filled only when there are at least two
        /// maxima, so a single maximum leaves zeros.
        /// </summary>
        private static void CalcPeakInfo(int cnt, int n, List<int> Tms, double[] b, double[] heights, double[] heights_min)
        {
            if (cnt > 1)
            {
                for (int i = 0; i < cnt; i++)
                {
                    int left = Tms[i];
                    int right = Tms[i];

                    int start = 1;
                    int end = n - 2;//这里减去2可以排除平的尖峰
                    if (i > 0)
                    {
                        start = Tms[i - 1];
                    }
                    if (i + 1 < cnt)
                    {
                        end = Tms[i + 1];
                    }
                    int mid = left;
                    left = Tms[i];
                    // The strict < keeps the low point nearest the peak when several values tie.
                    for (; left > start; --left)
                    {
                        if (b[left - 1] < b[mid])
                        {
                            mid = left - 1;
                        }
                    }
                    left = mid;
                    mid = right;
                    right = Tms[i];
                    for (; right < end; ++right)
                    {
                        if (b[right + 1] < b[mid])
                        {
                            mid = right + 1;
                        }
                    }
                    right = mid;
                    // Example: top 10 with lows 4 and 6 gives heights 5 and heights_min 4.
                    heights[i] = b[Tms[i]] - (b[left] + b[right]) / 2;
                    heights_min[i] = Math.Min(b[Tms[i]] - b[left], b[Tms[i]] - b[right]);
                }
            }
        }

        /// <summary>
        /// Removes noise-like valid peaks near the high end of the X range. It runs in three
        /// stages, each working on the list left by the previous one. Nothing happens unless the
        /// weakest valid peak is below 20% of the tallest Rm in PeakValues.
        /// </summary>
        private static void EndNoisePeaks(int n, double[] temp, double[] peakCurve, List<MeltPeak> PeakValues, List<int> peak_valid_point)
        {

            // 针对噪音峰值的特点处理
            if (peak_valid_point.Count <= 0)
                return;

            var _maxRm = PeakValues.Max(x => x.Rm);
            var _minRmRon = peak_valid_point.Select(x => PeakValues[x].Rm / _maxRm).Min();

            // 处理下 极低的噪音峰：根据原始峰值 和 总峰值的比例 来处理
            if (_minRmRon < 0.2) // 排除主峰
            {
                // 处理下 尾巴部分--- ： 1.靠近基线的微小曲线 。2. 一直平滑又上升，趋近平线的
                if (peak_valid_point.Count >= 1)
                {
                    // Stage one looks only at valid peaks in the last third. sum_smooth1 is the
                    // value range of that tail and serves as the yardstick for drops.
                    var HighTemellPointIndex = (int)(n * 0.6666666666666666);
                    var HighTemp = temp[HighTemellPointIndex];
                    var validIndexs1 = peak_valid_point.Where(i => PeakValues[i].Tm >= HighTemp).ToArray();
                    int cnt_valid1 = validIndexs1.Count();
                    if (cnt_valid1 >= 1)
                    {
                        //找片段，靠近基线
                        var highSmooth = peakCurve.Skip(HighTemellPointIndex).ToArray();
                        double sum_smooth1 = highSmooth.Max() - highSmooth.Min();
                        for (int i = 0; i < cnt_valid1; i++)
                        {
                            //是否有个噪音片段存在
                            int MaxRmCnt = (int)((PeakValues[validIndexs1[i]].Tm - temp[0]) / 0.1);
                            var ratio = MaxRmCnt * 1.0 / n;
                            // Only peaks beyond 72% of the points are tested. Each is compared up
                            // to the next tail peak, or up to the end.
                            if (ratio >= 0.72)
                            {
                                //找到是哪个的片段 
                                int cnt_end = i + 1 >= cnt_valid1 ? n - 1 : (int)((PeakValues[validIndexs1[i + 1]].Tm - temp[0]) / 0.1);
                                // Starting 5 points early, the peak index moves to the first local
                                // maximum, then to the first local minimum after it. The drop
                                // between the two measures how pronounced the peak is.
                                for (int j = MaxRmCnt - 5; j < cnt_end; ++j)
                                {
                                    if (peakCurve[j] >= peakCurve[j + 1] && peakCurve[j] > peakCurve[j - 1])
                                    {
                                        MaxRmCnt = j;
                                        break;
                                    }
                                }
                                int preMinIndex = 0;
                                for (int j = MaxRmCnt; j < cnt_end; ++j)
                                {
                                    if (peakCurve[j] < peakCurve[j + 1] && peakCurve[j] < peakCurve[j - 1])
                                    {
                                        preMinIndex = j;
                                        break;
                                    }
                                }

                                double notDoIt = preMinIndex == 0 ? (peakCurve[MaxRmCnt] - peakCurve.Skip(MaxRmCnt).Take(cnt_end - MaxRmCnt).Min()) : (peakCurve[MaxRmCnt] - peakCurve[preMinIndex]);
                                // The peak is removed if its drop is at most 5% of the tail range,
                                // or at most 15% while the curve still ends higher than the peak.
                                // Example: a tail range of 20 and a drop of 0.8 (4%) removes it.
                                var notDoit1 = notDoIt / sum_smooth1 <= 0.05;
                                var notDoit2 = notDoIt / sum_smooth1 <= 0.15 && highSmooth.Last() > peakCurve[MaxRmCnt];
                                if (notDoit1 || notDoit2)
                                {
                                    peak_valid_point.Remove(validIndexs1[i]);
                                    continue;
                                }
                            }
                        }
                    }
                }

                //右侧移除的 条件限制
                if (peak_valid_point.Count >= 1)
                {
                    var Max_validIndex = peak_valid_point.First();
                    foreach (var pp_index in peak_valid_point)
                    {
                        if (PeakValues[pp_index].Rm > PeakValues[Max_validIndex].Rm)
                            Max_validIndex = pp_index;
                    }
                    var CupolaPointIndex = (int)(n * 0.75);
                    // Stage two: if the main peak lies before 75% of the points, small late peaks
                    // (at most 35% of the main Rm and beyond 75%) are tested for a plateau shape
                    // or for being dwarfed.
                    if (PeakValues[Max_validIndex].Tm < temp[CupolaPointIndex])
                    {
                        foreach (var pp_index in peak_valid_point.ToArray())
                        {
                            var peakThreshold = 0.35;
                            if ((PeakValues[pp_index].Rm / PeakValues[Max_validIndex].Rm) > peakThreshold)
                                continue;
                            var Tm_cnt = (int)((PeakValues[pp_index].Tm - temp[0]) / 0.1);
                            if (Tm_cnt > CupolaPointIndex)
                            {
                                double curHeight = peakCurve[Tm_cnt] - peakCurve.Min();
                                double lastHeight = peakCurve.Last() - peakCurve.Min();
                                double fullHeight = peakCurve.Max() - peakCurve.Min();
                                // newTeM1 requires the peak to stand over 20% of the full range
                                // above the curve minimum, to be at least 75% as high as the
                                // curve's last point, and to lie more than 30 points from the end.
                                bool newTeM1 = ((curHeight / fullHeight > 0.2) && (Math.Min(curHeight, lastHeight) / Math.Max(curHeight, lastHeight) >= 0.75) && (n - Tm_cnt > 30));
                                var tempk2 = peakCurve[Tm_cnt] - peakCurve.Skip(Tm_cnt).Min();
                                bool newTeM2 = newTeM1 && (tempk2 / fullHeight < 0.2);
                                bool newQ1 = peak_valid_point.Count > 3;
                                if (newQ1)
                                {
                                    // gao1 is the largest index in PeakValues among valid peaks
                                    // before the 75% mark. When there are more than three valid
                                    // peaks, a late peak under 20% of its height is removed.
                                    var gao1 = peak_valid_point.Where(t => PeakValues[t].Tm < temp[CupolaPointIndex]).Max();
                                    var gao1Cnt = (int)((PeakValues[gao1].Tm - temp[0]) / 0.1);
                                    newQ1 = curHeight / (peakCurve[gao1Cnt] - peakCurve.Min()) < 0.2;
                                }
                                if (newTeM2 || newQ1)
                                {
                                    peak_valid_point.Remove(pp_index);
                                }
                            }
                        }
                    }
                    else if (peak_valid_point.Count == 1)
                    {
                        // When the main peak is itself late and is the only valid peak, the list
                        // is cleared if the curve falls less than 20% of its range after that
                        // peak.
                        var tempM = (int)((PeakValues[peak_valid_point[0]].Tm - temp[0]) / 0.1);
                        var tempMax = peakCurve.Max() - peakCurve.Min();
                        double ratio = (peakCurve[tempM] - peakCurve.Skip(tempM).Min()) / tempMax;
                        if (ratio < 0.2)
                        {
                            peak_valid_point.Clear();
                        }
                    }
                }

                if (peak_valid_point.Count >= 1)
                {
                    var Max_validIndex = peak_valid_point.First();
                    foreach (var pp_index in peak_valid_point)
                    {
                        if (PeakValues[pp_index].Rm > PeakValues[Max_validIndex].Rm)
                            Max_validIndex = pp_index;
                    }
                    var CupolaPointIndex = (int)(n * 0.75);
                    // Stage three, with the main peak early: if the last quarter has two or more
                    // strict maxima that are low relative to the full range, every valid peak in
                    // that quarter is removed.
                    if (PeakValues[Max_validIndex].Tm < temp[CupolaPointIndex])
                    {
                        //主峰没有在后面
                        var PreMaxIndex = new List<int>();
                        for (int i_T = CupolaPointIndex; i_T < n - 1; i_T++)
                        {
                            if (peakCurve[i_T] > peakCurve[i_T - 1] && peakCurve[i_T] > peakCurve[i_T + 1])
                            {
                                PreMaxIndex.Add(i_T);
                            }
                        }
                        if (PreMaxIndex.Count >= 2)
                        {
                            var minPeakCurve = peakCurve.Skip(CupolaPointIndex).Min();//有可能是负值
                            var subPeakCurve = PreMaxIndex.Select(t => peakCurve[t] - minPeakCurve).ToArray();
                            var maxSubPeakIndex_V = subPeakCurve.Max();
                            var maxSubPeakIndex = Array.IndexOf(subPeakCurve, maxSubPeakIndex_V);
                            var curRm = peakCurve[PreMaxIndex[maxSubPeakIndex]] - peakCurve.Min();//相当于当前曲线的高
                            var peakCurveWidth = peakCurve.Last() - peakCurve.Min(); //宽
                            if (peakCurveWidth >= curRm || (Math.Min(curRm, peakCurveWidth) / Math.Max(curRm, peakCurveWidth)) >= 0.7)
                            {
                                var poi1 = new List<int>();
                                for (int ii = 0; ii < PreMaxIndex.Count; ii++)
                                {
                                    // A late maximum counts as low when it is under 20% of the
                                    // full range. It must also be at least half the largest late
                                    // maximum, or not lie after it.
                                    var afTemp = (subPeakCurve[ii] / (peakCurve.Max() - peakCurve.Min())) < 0.2;
                                    var operTemp = (subPeakCurve[ii] / maxSubPeakIndex_V >= 0.5 || ii <= maxSubPeakIndex);
                                    if (afTemp && operTemp)
                                    {
                                        poi1.Add(PreMaxIndex[ii]);
                                    }
                                }
                                if (poi1.Count >= 2)
                                {
                                    var rmsss = peak_valid_point.ToArray();
                                    foreach (var pp_index in rmsss)
                                    {
                                        if (PeakValues[pp_index].Tm > temp[CupolaPointIndex])
                                        {
                                            peak_valid_point.Remove(pp_index);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Stage three, with the main peak late: the band from two-thirds of the
                        // points to about 93% is examined only when the very end of the curve
                        // rises above the main peak's value.
                        var start1 = (int)(n * 0.6666666666666666);
                        var start2 = (int)(n * 0.9333333333333333);
                        var tempData1 = peakCurve.Skip(start2).ToArray();
                        var tempVal1 = PeakValues[Max_validIndex];
                        var tRm = peakCurve[(int)((tempVal1.Tm - temp[0]) / 0.1)];//当前主峰的最高点
                        if (tRm < tempData1.Max())
                        {
                            var tempData2 = peakCurve.Skip(start1).Take(start2 - start1).ToArray();
                            bool minM = false;
                            bool biggest = false;
                            var PreMaxIndex = new List<int>();
                            var cout_all = tempData2.Length;
                            for (int i_T = 1; i_T < cout_all - 1; i_T++)
                            {
                                if (tempData2[i_T] > tempData2[i_T - 1] && tempData2[i_T] > tempData2[i_T + 1])
                                {
                                    PreMaxIndex.Add(i_T);
                                }
                            }
                            var heights = new Double[PreMaxIndex.Count];
                            var heights_min = new Double[PreMaxIndex.Count];
                            CalcPeakInfo(PreMaxIndex.Count, cout_all, PreMaxIndex, tempData2, heights, heights_min);
                            if (heights.Length > 1)
                            {
                                // hhTemp sorts the smaller side-drops in descending order, and
                                // tem1 collects maxima whose drop is at least the second largest.
                                var hhTemp = heights_min.OrderByDescending(x => x).ToArray();
                                List<int> tem1 = new List<int>();
                                for (int ii = 0; ii < heights.Length; ii++)
                                {
                                    if (heights_min[ii] >= hhTemp[1]) //看看那几个大的特征相同
                                    {
                                        tem1.Add(ii);
                                    }
                                }
                                if (tem1.Count > 1)
                                {
                                    // minM asks whether the two leading drops are comparable (over
                                    // 30% of the largest), and biggest whether the first two
                                    // maxima in the band are more than 20 points apart.
                                    minM = (Math.Min(heights_min[tem1[0]], heights_min[tem1[1]]) / hhTemp[0]) > 0.3;//因为只有两个比较大，所以可以用这种简便的方式算下极值差
                                    biggest = Math.Abs(PreMaxIndex[1] - PreMaxIndex[0]) > 20;
                                }
                            }
                            // Valid peaks past the two-thirds point are removed when the band has
                            // no maxima, or has two comparable, well-separated ones.
                            if (heights.Length == 0 || (minM && biggest))
                            {
                                var rmsss = peak_valid_point.ToArray();
                                foreach (var pp_index in rmsss)
                                {
                                    if (PeakValues[pp_index].Tm > temp[start1])
                                    {
                                        peak_valid_point.Remove(pp_index);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Keeps in PeakValues, in place, only the peaks NegtivePeakIndex accepts with isFilter
        /// false, and then only those inside MinTemperature..MaxTemperature with Rm at least
        /// NoiseThreshold. If the validity pass leaves nothing, the curve's Y values are replaced
        /// by the output of NumericsMethods.my_loess_pre.
        /// </summary>
        private static void NoisePeakAnalysis1(List<MeltPeak> PeakValues, Curve NormalizationPeakCurveInsert, MeltParamInfo MeltParamInfo)
        {
            int Num = PeakValues.Count;
            double[] x = NormalizationPeakCurveInsert.CurvePoint.Select(t => t.X).ToArray();
            double[] smooth = NormalizationPeakCurveInsert.CurvePoint.Select(t => t.Y).ToArray();
            int n = x.Length;
            if (Num > 0)
            {
                var peakIndex = NegtivePeakIndex(PeakValues, NormalizationPeakCurveInsert, MeltParamInfo, false);
                var pvr = PeakValues.ToList();
                // pvr is a snapshot, so pvr[i] still matches the index i that NegtivePeakIndex
                // returned while PeakValues shrinks.
                for (int i = 0; i < Num; i++)
                {
                    if (!peakIndex.Contains(i))
                    {
                        PeakValues.Remove(pvr[i]);
                    }
                }
                if (PeakValues.Count == 0)
                {
                    NumericsMethods.my_loess_pre(x, smooth, 4);
                    
                    for (int j = 0; j < n; ++j)
                    {
                        NormalizationPeakCurveInsert.CurvePoint[j].Y = smooth[j];
                    }
                }
            }

            // 删除在温度范围之外的峰值以及低于噪音阈值的峰值
            if (PeakValues.Count > 0)
            {
                // The list is cleared and refilled instead of reassigned, so the caller's list
                // object holds the result.
                var tempFiltered = PeakValues.Where(t => t.Tm >= MeltParamInfo.MinTemperature
                        && t.Tm <= MeltParamInfo.MaxTemperature && t.Rm >= MeltParamInfo.NoiseThreshold).ToList();
                PeakValues.Clear();
                foreach (var pik in tempFiltered)
                {
                    PeakValues.Add(pik);
                }
            }
        }

        /// <summary>
        /// Bubble-sorts peak_valid_point by descending Rm, stopping early after a pass with no
        /// swaps. Only the index array is reordered; PeakValues itself is left unchanged.
        /// </summary>
        private static void SortPeakValidPoint(int cnt_valid, double[] smo, int[] Tms, int[] peak_valid_point, List<MeltPeak> PeakValues)
        {
            for (int i = cnt_valid - 1; i > 0; i--)
            {
                int jsctime = 0;
                for (int j = 0; j < i; j++)
                {
                    if (PeakValues[peak_valid_point[j]].Rm < PeakValues[peak_valid_point[j + 1]].Rm)
                    {
                        int temp = peak_valid_point[j];
                        peak_valid_point[j] = peak_valid_point[j + 1];
                        peak_valid_point[j + 1] = temp;
                        jsctime++;

                    }
                }
                if (jsctime == 0)
                    break;
            }
        }
        /// <summary>
        /// Raises the weights k away from the validated peaks. Linear ramps go from the outermost
        /// peaks toward both ends of the array. Triangles rise and fall in the gaps between widely
        /// separated neighbouring peaks. The default level is read from k[0], so k must arrive
        /// filled with a constant.
        /// </summary>
        private static void CalcuK(int n, double kchange, int cnt_valid, int[] peak_valid_point, double[] x, int[] Tms, double[] k)
        {
            double delta_default = k[0];
            double range1 = 1;//左右方波类型范围
            double range = 2;//左右三角范围
            // Point counts for 1 and 2 X-units, based on the spacing of the first two X values.
            // Example: a spacing of 0.25 gives cnt1 = 4 and cnt = 8.
            int cnt1 = (int)(range1 / (x[1] - x[0]));
            int cnt = (int)(range / (x[1] - x[0]));
            // Points left of the first peak minus cnt1 rise by kchange per point toward index 0.
            // Example: default 0.3, kchange 0.03 and startPos 50 give k[49] = 0.33 and k[0] = 1.8.
            int startPos = Tms[peak_valid_point[0]] - cnt1;
            if (startPos >= 0)
            {
                for (int i = 0; i < startPos; i++)
                {
                    k[i] = delta_default + (startPos - i) * kchange;

                }
            }
            // The right-hand ramp mirrors the left one, starting cnt1 points past the last peak
            // and growing toward the end of the array.
            int endPos = Tms[peak_valid_point[(cnt_valid - 1)]] + cnt1;
            if (endPos <= n - 1)
            {
                for (int i = endPos + 1; i < n; i++)
                {
                    k[i] = delta_default + (i - endPos) * kchange;

                }
            }
            // A triangle is added only where two consecutive peaks are more than 2*cnt points
            // apart. It climbs from cnt past the left peak to the midpoint, then descends and is
            // clamped at the default before cnt short of the right peak.
            for (int i = 0; i < cnt_valid - 1; i++)
            {
                if (Tms[peak_valid_point[i + 1]] - Tms[peak_valid_point[i]] > cnt * 2)
                {
                    int st = Tms[peak_valid_point[i]] + cnt;
                    int ed = Tms[peak_valid_point[i + 1]] - cnt;
                    int mid = (Tms[peak_valid_point[i + 1]] + Tms[peak_valid_point[i]]) / 2;
                    for (int j = st; j <= mid; j++)
                    {
                        k[j] = delta_default + (j - st) * kchange;
                    }
                    for (int j = mid + 1; j < ed; j++)
                    {
                        k[j] = k[mid] - kchange * (j - mid);
                        k[j] = k[j] < delta_default ? delta_default : k[j];
                    }
                }
            }
        }

        //返回最高的CalculateConfig.MaxTmCount个峰值
        public static List<MeltPeak> FilterPeakValuesByHeights(List<MeltPeak> PeakValues)
        {
            // Lists that are already at or under the limit are returned as the same object, not as
            // a copy.
            if (PeakValues.Count <= CalculateConfig.MaxTmCount)
                return PeakValues;

            List<MeltPeak> list_peak = new List<MeltPeak>();
            // The cut-off is the Rm at rank MaxTmCount, and all peaks at or above it are kept in
            // their original order, so ties can exceed the limit. Example: limit 2 with Rm 9, 7,
            // 7, 3 gives a cut-off of 7 and keeps three peaks.
            double threshold1 = PeakValues.OrderByDescending(x => x.Rm).ToArray()[CalculateConfig.MaxTmCount - 1].Rm;

            foreach (var x in PeakValues)
            {
                if (x.Rm >= threshold1)
                    list_peak.Add(x);
            }

            return list_peak;
        }

        #endregion 190426 phe + e + 175

        #endregion MeltAnalysis





    }
}
