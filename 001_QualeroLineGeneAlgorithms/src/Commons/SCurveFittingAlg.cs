/*
 * Turns per-well intensity curves over cycles into a knee cycle, a baseline range and a fitted
 * curve for each well, and changes the curve arrays in place. Fitting drives the whole process. A
 * sequential pass smooths each curve through its interpolated second differences (CalcuSDM,
 * BackPropagation, AccurateSDM), finds a baseline window before the knee and levels its tilt
 * (CalcuBaselineNew, Rotate), and collects per-well baseline SD values. Those values are merged
 * into one threshold, which needs every well, so a parallel pass can only run after it. The
 * parallel pass fits baseline and plateau, fills SCurveFittingResult and screens curves with
 * IsFalsePositive; per-well data moves between the passes through index-aligned lists.
 */
using Qualero.LineGene.Algorithms.Core;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.Algorithms.Commons
{
    /// <summary>
    /// Holds no per-call state; its only field, BaselinePoint, is never assigned after
    /// initialization. Fitting runs the full pipeline, and CalculateSDM, CalculateCorr and
    /// MaxIndexAdj are the other public entry points.
    /// </summary>
    public class SCurveFittingAlg
    {
        /// <summary>
        /// 返拟合 插值 法
        /// </summary>
        /// <param name="second_derivaties"></param>
        /// <param name="intensities_chazhi"></param>
        /// <param name="chazhibeishu"></param>
        /// <param name="intensities"></param>
        private void BackPropagation(double[] second_derivaties, double[] intensities_chazhi, int chazhibeishu, double[] intensities)
        {            
            // Rebuilds the interpolated curve from its smoothed second differences by summing
            // twice, then samples it back onto the original cycles. The existing first step of
            // intensities_chazhi seeds the slope and its first value seeds the level, so only the
            // curvature comes from second_derivaties.
            int len = intensities.Length;

            // d holds first differences, and d[i] = d[i-1] + second_derivaties[i-1] undoes the
            // second difference built in CalcuSDM, where sd[i] = c[i] + c[i+2] - 2*c[i+1].
            double[] d = new double[intensities_chazhi.Length - 1];
            d[0] = intensities_chazhi[1] - intensities_chazhi[0];
            for (int i = 1; i < d.Length; i++)
                d[i] = d[i - 1] + second_derivaties[i - 1];

            // The running sum overwrites intensities_chazhi from index 1 onwards, and index 0
            // stays as the anchor.
            for (int i = 1; i < intensities_chazhi.Length; i++)
                intensities_chazhi[i] = intensities_chazhi[i - 1] + d[i - 1];

            // Every chazhibeishu-th interpolated sample maps back to one cycle; with 100, cycle
            // index 7 is read from index 700. The interpolated array needs at least
            // (len-1)*chazhibeishu+1 entries.
            for (int i = 0; i < len; i++)
                intensities[i] = intensities_chazhi[i * chazhibeishu];

        }

        /// <summary>
        /// Refines a whole-cycle knee to the interpolated grid by taking the largest
        /// second-difference value within plus or minus intervel cycles of it. With
        /// fixed_more_amp_sdm 20, intervel 0.5 and chazhibeishu 100, the window is indices
        /// 1950..2049. Returns 0 when the estimate is not strictly between 1 and len-1, where len
        /// is the interpolated length, and callers read 0 as no knee.
        /// </summary>
        private int AccurateSDM(double[] second_derivaties, int fixed_more_amp_sdm, double intervel, int chazhibeishu)
        {
            int len = second_derivaties.Length;
            int accurate_knee_cycle = 0;

            if (fixed_more_amp_sdm > 1 && fixed_more_amp_sdm < len - 1)
            {
                int intervel_t = (int)(intervel * chazhibeishu);
                int start_t = fixed_more_amp_sdm * chazhibeishu - intervel_t;
                double[] subvalue = second_derivaties.Skip(start_t).Take(2 * intervel_t).ToArray();
                // Array.IndexOf returns the first occurrence, so ties resolve to the earliest
                // index in the window.
                accurate_knee_cycle = start_t + Array.IndexOf(subvalue, subvalue.Max());

            }

            return accurate_knee_cycle;
        }

        /// <summary>
        /// 判断相对定量假阳
        /// </summary>
        /// <param name="Len"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool IsRelaviveFalsePositive(int Len, Alg01.SCurveFittingResult result)
        {
            // Flags a result whose cycles are not ordered start <= end <= knee inside the curve.
            // With Len 40, the knee must lie strictly between 1 and 38 and the baseline end must
            // exceed 1; all cycles are 1-based.
            bool isFalsePositive = result.KneeCycle <= 1 || result.KneeCycle >= Len - 2 || result.BaselineEndCycle <= 1;
            isFalsePositive = isFalsePositive || result.BaselineStartCycle > result.BaselineEndCycle || result.BaselineEndCycle > result.KneeCycle;
            return  isFalsePositive;
        }

        /// <summary>
        /// 假阳性判断
        /// </summary>
        /// <param name="result"></param>
        /// <param name="is_false_positive"></param>
        /// <param name="baseline_sd_threshold"></param>
        private static bool IsFalsePositive(double[] rawIntensities, double[] intensities, Alg01.SCurveFittingResult result, bool is_false_positive, double baseline_sd_threshold)
        {
            // Applies four tests in order and returns true at the first one that fires: cycle
            // geometry, a second-derivative shape test, a small-rise test against
            // baseline_sd_threshold, and a chord test. Only a curve that passes all four is
            // treated as real; every test reads intensities.
            int Len = intensities.Length;

            #region 膝点、拐点
            // Same geometry as IsRelaviveFalsePositive but without the baseline-start check, so a
            // baseline end of 1 passes here.
            if (result.KneeCycle <= 1 || result.KneeCycle >= Len - 2 || 1 > result.BaselineEndCycle || result.BaselineEndCycle > result.KneeCycle)
            {
                return true;
            }
            #endregion
            
            #region 二级导数
            bool little_first_flag = false;
            // The maximum of the derivative series from NumericsMethods.CalcuDeriByDiff marks the
            // sharpest bend, and sdm_index is its first position.
            double[] cy0_secondDeri = NumericsMethods.CalcuDeriByDiff(intensities, false);
            int sdm_index = Array.IndexOf(cy0_secondDeri, cy0_secondDeri.Max());
            if (sdm_index > 1)
            {
                // If every earlier value already exceeds 80% of the maximum, the curve bends from
                // the start. When the first value returned by FixedMoreAmp.Corr_Deter over the
                // first sdm_index+1 points is also above 0.99, the curve is flagged.
                if (cy0_secondDeri.Take(sdm_index).Min() > cy0_secondDeri.Max() * 0.8
                    && FixedMoreAmp.Corr_Deter(intensities, sdm_index + 1)[0] > 0.99)
                    little_first_flag = true;
            }
            if (!little_first_flag)
            {
                // Otherwise the scan walks down from Len-2 to sdm_index and keeps overwriting
                // index. It ends at the lowest position at or after the peak where the derivative
                // is at most 10% of its maximum, or stays Len-2 if there is none. For example, a
                // peak at 20 with the first such drop at 26 gives index 27 after the increment.
                double value = 0.1;
                int index = Len - 2;
                for (int t = Len - 2; t >= sdm_index; t--)
                {
                    if (cy0_secondDeri[t] <= cy0_secondDeri.Max() * value)
                        index = t;
                }
                index += 1;
                // Fewer than 7 points leave too little to judge, so the correlation test is
                // skipped.
                if (index >= 7)
                {
                    double corr = FixedMoreAmp.Corr_Deter(intensities, index)[0];
                    if (corr > 0.985)
                        little_first_flag = true;
                }
            }
            if (little_first_flag)
                return true;
            #endregion

            #region 基线SD 背景值波动
            bool little_sd_flag = false;
            double sd = baseline_sd_threshold;
            // A total first-to-last rise below the threshold counts only when is_false_positive is
            // true, and Fitting always passes true.
            if((intensities.Last()- intensities.First()) < sd)
                little_sd_flag = true;
            little_sd_flag = little_sd_flag && is_false_positive;
            if(little_sd_flag)
                return true;
            #endregion

            #region 绝对定量
            bool falsePositive_flag = false;
            if (Len > 4)
            {
                // Draws the chord from the first point to the last as aa*t+bb, with t the 0-based
                // index; Len 40 rising from 100 to 139 gives aa = 1. A curve that rises late lies
                // mostly below this chord.
                double end = intensities.Last();
                double start = intensities.First();
                int x1 = Len - 1;
                int x0 = 0;
                double aa = (end - start) / (x1 - x0);
                double bb = start - aa * x0;
                int count = 0;
                for (int t = 0; t < Len; t++)
                    if (intensities[t] >= (aa * t + bb))
                        count++;
                double corr = FixedMoreAmp.Corr_Deter(intensities, Len - 1)[0];
                // More than 90% of points on or above the chord, together with a first Corr_Deter
                // value above 0.96 over Len-1 points, marks the curve.
                if((count * 1.0 / Len) > 0.9 && corr > 0.96)
                    falsePositive_flag = true;
            }
            if (falsePositive_flag)
                return true;
            #endregion


            return false;
        }

        /// <summary>
        /// Converts the curve in place to log2 of each value relative to intensities[0] (min holds
        /// the first value, not the minimum), then smooths it. A first value of 4 and a later value
        /// of 16 become 0 and 2. Values must be positive, so Fitting shifts the minimum to 2 before
        /// calling.
        /// </summary>
        private static void GenerateRelativeQuanData(double[] intensities)
        {
            int Len = intensities.Length;
            double min = intensities[0];
            for (int t = 0; t < Len; t++)
            {
                intensities[t] = Math.Log(intensities[t] / min, 2);
            }
            NumericsMethods.PointsSupsmoFitting(intensities, 0.1, 4);
        }

        /// <summary>
        /// Interpolates and searches the second differences as CalcuSDM does, but without
        /// smoothing. The returned index is on the interpolated grid, so divide it by chazhibeishu
        /// to get cycles.
        /// </summary>
        private static int RelativeQuanCalculateSDM(double[] intensities, int chazhibeishu)
        {
            double[] intens_chazhi = NumericsMethods.ChaZhi(intensities, chazhibeishu);
            double[] fd = new double[intens_chazhi.Length - 2];
            for (int i = 0; i < fd.Length; i++)
                fd[i] = intens_chazhi[i] + intens_chazhi[i + 2] - 2 * intens_chazhi[i + 1];
            int sdm_cycle = Array.IndexOf(fd, fd.Max());
            return sdm_cycle;
        }

        /// <summary>
        /// 计算二阶导数最大值所在的循环数
        /// </summary>
        /// <param name="intensities"></param>
        /// <param name="send"></param>
        /// <returns></returns>
        public double CalculateSDM(double[] intensities, int send)
        {
            // Fits a five-parameter logistic to the curve, overwrites the curve with the model
            // values, then samples the model every 0.01 cycle and returns the index of the largest
            // second difference. When send > 1, the fit runs on data shifted so its minimum is 0,
            // and the shift is added back afterwards.
            int n = intensities.Length;
            double ymin = intensities.Min();
            if (send > 1)
            {
                for (int t = 0; t < n; t++)
                {
                    intensities[t] -= ymin;
                }
            }

            //修正模型参数 c0
            double[] v = new double[5];
            // Starting values for the native fit are amplitude = max, offset = min, scale 2,
            // midpoint n/2 (integer division) and exponent 1. CppFunction.LM_cy0 replaces them in
            // v.
            v[0] = intensities.Max();
            v[1] = intensities.Min();
            v[2] = 2;
            v[3] = n / 2;
            v[4] = 1;

            int nv = v.Length;
            CppFunction.LM_cy0(v, nv, intensities, n); //使用c++库计算获得v的新的值

            for (int i = 1; i < n + 1; i++)
            {
                // The model is y(i) = v0 / (1 + exp(-(i - v3)/v2))^v4 + v1 at 1-based cycles. -1 /
                // v[2] is floating division because v[2] is a double.
                intensities[i - 1] = v[0] / (Math.Pow(1 + Math.Exp(-1 / v[2] * (i - v[3])), v[4])) + v[1];
            }

            if (send > 1)
            {
                for (int t = 0; t < n; t++)
                {
                    intensities[t] += ymin;
                }
            }

            //计算二阶导数
            double[] x1 = new double[n];
            for (int t = 0; t < n; t++)
            {
                x1[t] = t + 1;
            }

            // With unit spacing, delta = 100, n_x = (n-1)*100+1 and dx = 0.01; n = 40 gives 3901
            // samples from 1 to 40.
            int times = 100;
            double delta = (x1[1] - x1[0]) * times;
            int n_chazhi = n - 1;
            int n_x = Convert.ToInt32(n_chazhi * delta) + 1;
            double dx = (x1[n - 1] - x1[0]) / (delta * n_chazhi);

            double[] x = new double[n_x];
            x[0] = x1[0];
            for (int t = 1; t < n_x; t++)
            {
                x[t] = x[t - 1] + dx;
            }

            double[] y = new double[n_x];
            for (int k = 1; k <= n_x; k++)
            {
                double xx = x[k - 1];
                y[k - 1] = v[0] / (Math.Pow(1 + Math.Exp(-1 / v[2] * (xx - v[3])), v[4])) + v[1];
            }

            // fd[i] is centred on x[i+1], so the knee cycle is 1 + (result + 1) * 0.01. The raw
            // index is returned without that conversion.
            double[] fd = new double[n_x - 2];
            for (int i = 0; i < n_x - 2; i++)
                fd[i] = y[i] + y[i + 2] - 2 * y[i + 1];
            int sdm_cycle = Array.IndexOf(fd, fd.Max());
            return sdm_cycle;
        }

        /// <summary>
        /// Correlates the two curves with NumericsMethods.Corr after dropping their first EP
        /// points, so only the tails are compared.
        /// </summary>
        public double CalculateCorr(double[] intensities1, double[] intensities2, int EP)
        {
            double corr_EP = 1.0;
            int n = intensities1.Length;
            bool less_flag = true;
            double[] new_values1 = intensities1.Skip(EP).ToArray();
            double[] new_values2 = intensities2.Skip(EP).ToArray();
            corr_EP = NumericsMethods.Corr(new_values1, new_values2);
            return corr_EP;
        }

        /// <summary>
        ///索引调整
        /// </summary>
        /// <param name="intensities1"></param>
        /// <param name="intensities2"></param>
        /// <param name="EP"></param>
        /// <param name="max_value_index"></param>
        /// <returns></returns>
        public void MaxIndexAdj(double[] intensities1, double[] intensities2, int EP, ref int max_value_index)
        {
            // Clears max_value_index when the tails after EP correlate below 0.99, and otherwise
            // leaves it as passed.
            double corr_EP = CalculateCorr(intensities1, intensities2, EP);

            if (corr_EP < 0.99)
                max_value_index = 0;
        }

        //此方法未被使用
        private void PaddingCy0Fitting(double[] intensities, int EP)
        {
            // Prepends n/2 - EP copies of the first value, runs NumericsMethods._Cy0Fitting on the
            // longer array, then copies the last n fitted values back. With n = 40 and EP = 5,
            // there are 15 padding points in a 55-point work array.
            int n = intensities.Length;
            int padding_len = n / 2 - EP;

            double[] padding_array = new double[n + padding_len];
            for (int i = 0; i < padding_array.Length; i++)
            {
                if (i < padding_len)
                    padding_array[i] = intensities[0];
                else
                    padding_array[i] = intensities[i - padding_len];
            }

            NumericsMethods._Cy0Fitting(padding_array);

            for (int i = 0; i < n; i++)
                intensities[i] = padding_array[i + padding_len];
        }

        /// <summary>
        /// Picks a baseline end no later than EP+1 from the sizes of the first EP+1 point-to-point
        /// steps. For absolute data with a minimum above 1, steps are taken on log10(value/min).
        /// The array needs at least EP+2 points, and an EP of 2 or less is returned unchanged.
        /// </summary>
        private int CalcuAdjEP(double[] intensities, int EP, bool isAbsolute)
        {
            int adj_EP = EP;
            if (EP > 2)
            {
                double[] new_values = intensities.ToArray();
                if (isAbsolute)
                {
                    double min_value = intensities.Min();
                    if (min_value > 1)
                        for (int i = 0; i < intensities.Length; i++)
                            new_values[i] = Math.Log(intensities[i] / min_value, 10);
                }

                int dif_len = EP + 1;
                double[] abs_dif = new double[dif_len];
                for (int i = 0; i < dif_len; i++)
                    abs_dif[i] = Math.Round(Math.Abs(new_values[i + 1] - new_values[i]) * 1000, 0);

                double min_dif = abs_dif.Min();
                int sign_index = 0;
                bool sign_flag = true;

                // Scans right to left for the latest interior step no larger than both of its
                // neighbours, the last lull before EP. If there is none, the smallest step overall
                // is used.
                for (int i = dif_len - 2; i > 0; i--)
                    if (abs_dif[i] <= abs_dif[i - 1] && abs_dif[i] <= abs_dif[i + 1])
                    {
                        sign_flag = false;
                        sign_index = i;
                        break;
                    }

                if (sign_flag)
                    sign_index = Array.IndexOf(abs_dif, min_dif);

                // Step i lies between points i and i+1, hence the +1; with EP 5, a lull at step 3
                // gives 4. If even the smallest step exceeds 10% of the largest, there is no clear
                // lull and EP is kept.
                int sub_adj_ep = sign_index + 1;
                if (min_dif > abs_dif.Max() * 0.1)
                    sub_adj_ep = EP;

                adj_EP = sub_adj_ep;
            }
            return adj_EP;
        }

        private void FittingBaseline(double[] intensities,int EP)
        {
            // Fits the baseline with its end moved by CalcuAdjEP, treating the data as absolute.
            int adj_EP = CalcuAdjEP(intensities, EP, true);
            NumericsMethods.EpFitting(intensities, adj_EP);
        }

        private void PlatformFitting(double[] intensities, int sdm)
        {
            // From sdm on, the first drop below the previous value turns signdown on, and from
            // then every later point is held at the value before it. The plateau freezes at the
            // level reached before the first fall, so 10, 12, 11, 13 becomes 10, 12, 12, 12.
            int n = intensities.Length;
            bool signdown = false;
            if ((n - 1) > sdm)
            {
                for (int i = sdm; i < n - 1; i++)
                {
                    if ((intensities[i + 1] < intensities[i]) | signdown == true)
                    {
                        intensities[i + 1] = intensities[i];
                        signdown = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the baseline cycles and LinregBaseline. In automatic mode, BaselineEndCycle is a
        /// 0-based index that +1 turns into a cycle, and the start is BaselinePoint. If the end is
        /// not after the start, the start falls back to 1. Convert.ToInt16 throws OverflowException
        /// outside the short range.
        /// </summary>
        private void SimulateDoFittingSetValues(double[] intensities, ref Alg01.SCurveFittingResult result, int BaselineEndCycle, WellBaselineSetting CtSetting, bool isAutoBaseline)
        {
            if (isAutoBaseline)
            {
                result.BaselineStartCycle = Convert.ToInt16(BaselinePoint);
                result.BaselineEndCycle = Convert.ToInt16(BaselineEndCycle + 1);
                if (result.BaselineEndCycle <= result.BaselineStartCycle)
                    result.BaselineStartCycle = 1;
            }
            else
            {
                result.BaselineStartCycle = Convert.ToInt16(CtSetting.BaselineStart);
                result.BaselineEndCycle = Convert.ToInt16(CtSetting.BaselineEnd);
            }

            // Averages the 1-based cycles start..end inclusive, so start 3 and end 10 average
            // array indices 2..9. An empty range makes Average throw InvalidOperationException.
            result.LinregBaseline = intensities.Skip(result.BaselineStartCycle - 1).Take(result.BaselineEndCycle - result.BaselineStartCycle + 1).Average();

        }

        /// <summary>
        /// Subtracts num from knees above 5 and 2 from all others, and clamps negative results to
        /// 0. Knee 20 with num 8 gives 12, knee 4 gives 2, and knee 1 gives 0.
        /// </summary>
        private int GetEP(int fixed_more_amp_sdm, int num)
        {
            int ep = fixed_more_amp_sdm > 5 ? fixed_more_amp_sdm - num : fixed_more_amp_sdm - 2;
            ep = ep < 0 ? 0 : ep;
            return ep;
        }

        /// <summary>
        /// Fits the baseline only from the manual setting: NumericsMethods.EpFitting receives
        /// BaselineEnd - 1, so a setting of 15 passes 14. A setting of 1..1 means the whole curve
        /// and passes n - 1.
        /// </summary>
        private void NotAutoBaselineFitting(double[] intensities, WellBaselineSetting CtSetting)
        {
            int n = intensities.Length;
            int bs = CtSetting.BaselineStart;
            int be = CtSetting.BaselineEnd;
            if (bs == 1 && be == 1)
            {
                bs = n;
                be = n;
            }

            //完全按照设置进行滤波
            NumericsMethods.EpFitting(intensities, be - 1);

        }

        /// <summary>
        /// Removes a linear tilt by subtracting the slope between points start and end, pivoting at
        /// their midpoint. With start 2 at 100 and end 12 at 120, k = 2 and mid = 7, and both
        /// points become 110. Spans of 3 or fewer are left untouched, as is a negative-rotate
        /// request on a stretch that does not rise.
        /// </summary>
        private void Rotate(double[] inten, int start, int end, bool isNegativeRotate)
        {
            int n = inten.Length;
            double[] inten_dst = new double[n];

            double intenStart = inten[start];
            double intenEnd = inten[end];
            double interval_count = end - start;

            bool negative_flag = isNegativeRotate && (intenEnd <= intenStart);

            if (interval_count <= 3 || negative_flag)
                return;

            double k = (intenEnd - intenStart) / (end - start);
            // (start + end)/2 is integer division, so an odd sum rounds down before
            // Convert.ToInt32.
            int mid_index = Convert.ToInt32((start + end) / 2);

            for (int i = 0; i < n; i++)
                inten_dst[i] = inten[i] - (i - mid_index) * k;

            for (int i = 0; i < n; i++)
                inten[i] = inten_dst[i];
        }

        /// <summary>
        /// Fits CppFunction.fmm_spline through (cycle, value) with 1-based cycles and returns only
        /// the b coefficients, one per point. Cy0FittingWithoutBeforeN treats this array as the
        /// derivative curve and takes its maximum.
        /// </summary>
        private double[] CalcuQuanDeri(double[] intensities)
        {
            int nv = intensities.Length;
            double[] x = new double[nv];
            double[] b = new double[nv];
            double[] c = new double[nv];
            double[] d = new double[nv];

            for (int i = 0; i < nv; i++)
            {
                x[i] = i + 1;
            }

            CppFunction.fmm_spline(nv, x, intensities, b, c, d);
            return b;

        }

        /// <summary>
        /// Finds the turning points of the rounded derivative fd from index 3 to shortly before
        /// fd_sdm. It picks the turning value that falls inside the most ranges spanned by
        /// neighbouring turning points and uses it as a slope. Lines of that slope through each
        /// baseline point are crossed with the curve, and the anchor with the most crossings sets
        /// start and end. fd is rounded in place, so the caller sees the change.
        /// </summary>
        private void CalcuBaseline(double[] intensities, double[] fd, int fd_sdm, ref int baseline_start_index, ref int baseline_end_index)
        {
            int fd_len = fd.Length;

            // Rounding to whole numbers makes small wiggles equal, so they register as flat
            // turning points.
            for (int t = 0; t < fd_len; t++)
                fd[t] = Math.Round(fd[t], 0);

            Dictionary<int, double> extremum_points = new Dictionary<int, double>();
            int first_start = 3;
            // Unless fd_sdm is the last index, the search stops 4 points before it, so 20 becomes
            // 16; only the local copy changes.
            if (fd_sdm != fd.Length - 1 && fd_sdm > 4)
                fd_sdm -= 4;

            extremum_points.Add(first_start, fd[first_start]);
            for (int k = first_start + 1; k < fd_sdm; k++)
            {
                double dif1 = fd[k] - fd[k - 1];
                double dif2 = fd[k + 1] - fd[k];

                // dif1 * dif2 <= 0 also catches flat steps, so a plateau adds every point on it.
                if (dif1 * dif2 <= 0)
                    extremum_points.Add(k, fd[k]);
            }

            if (fd_sdm != first_start)
                extremum_points.Add(fd_sdm, fd[fd_sdm]);

            int extrenum_count = extremum_points.Count();
            List<double[]> value_intervals = new List<double[]>();

            // With two or fewer turning points, there are no ranges to compare and the refs stay
            // unchanged.
            if (extrenum_count > 2)
            {
                int[] keys = extremum_points.Keys.ToArray();

                for (int t = 0; t < extrenum_count - 1; t++)
                {
                    // Each range is stored low-to-high from two consecutive turning values, so
                    // membership is a plain bounds test.
                    if (extremum_points[keys[t]] < extremum_points[keys[t + 1]])
                        value_intervals.Add(new double[] { extremum_points[keys[t]], extremum_points[keys[t + 1]] });
                    else
                        value_intervals.Add(new double[] { extremum_points[keys[t + 1]], extremum_points[keys[t]] });
                }

                if (value_intervals.Count() > 0)
                {
                    //统计每个特征点在区间内的个数
                    int count;
                    List<int> count_List = new List<int>();
                    // A turning value always lies in its own one or two ranges, so a count of 3 or
                    // more means it also lies inside ranges belonging to other points.
                    for (int i = 0; i < extrenum_count; i++)
                    {
                        count = 0;
                        for (int j = 0; j < value_intervals.Count(); j++)
                        {
                            if (extremum_points[keys[i]] >= value_intervals[j][0] && extremum_points[keys[i]] <= value_intervals[j][1])
                                count++;
                        }

                        count_List.Add(count);
                    }

                    int[] count_array = count_List.ToArray();
                    int max_count = count_array.Max();
                    if (max_count >= 3)
                    {
                        int max_count_index = keys[Array.IndexOf(count_array, max_count)];

                        //判断是否有另外的数与这个相同
                        int equal_count = 0;
                        for (int t = 0; t < count_array.Length; t++)
                            if (count_array[t] == max_count)
                                equal_count++;

                        // With a unique top count, the bar drops to floor(0.9 * max), so 5 gives
                        // 4; with ties, the bar stays at the top count.
                        double weight = equal_count > 1 ? 1 : 0.9;
                        double critera_count = Math.Floor(max_count * weight);
                        int key_index = 0;
                        // Among the values that reach the bar, the one nearest zero wins. 1000 is
                        // the starting cap, so values of magnitude 1000 or more are never picked.
                        double min_abs_value = 1000;

                        for (int t = 0; t < count_array.Count(); t++)
                        {
                            if (count_array[t] >= critera_count)
                            {
                                if (Math.Abs(extremum_points[keys[t]]) < min_abs_value)
                                {
                                    min_abs_value = Math.Abs(extremum_points[keys[t]]);
                                    key_index = t;
                                }
                            }
                        }

                        //按拉格朗日中值定理寻找基线在左右
                        List<int> List_start = new List<int>();
                        List<int> List_end = new List<int>();
                        List<int> List_BE_count = new List<int>();

                        for (int t = 0; t < count_array.Count(); t++)
                        {
                            // Only the chosen turning point passes this test, so each list below
                            // gets at most one entry.
                            if (count_array[t] >= critera_count && t == key_index)
                            {
                                double slope = extremum_points[keys[t]];
                                // A negative slope ends the search without changing the refs.
                                if (slope < 0)
                                    return;

                                List<int> start_break_index = new List<int>();
                                List<int> end_break_index = new List<int>();
                                List<int> break_count = new List<int>();

                                for (int i1 = first_start; i1 < fd_sdm; i1++)
                                {
                                    // The line passes through (i1, intensities[i1]) with the
                                    // chosen slope. A crossing counts for each step j1 to j1+1
                                    // where the curve is on opposite sides of the line or touches
                                    // it.
                                    double intercept = intensities[i1] - slope * i1;
                                    int start_index = 0;
                                    int end_index = 0;
                                    int count2 = 0;
                                    bool start_flag = true;
                                    for (int j1 = first_start; j1 < fd_sdm; j1++)
                                    {
                                        double value = slope * j1 + intercept;
                                        if ((intensities[j1] - value) * (intensities[j1 + 1] - value) <= 0)
                                        {
                                            if (start_flag)
                                                start_index = Math.Abs(intensities[j1] - value) > Math.Abs(intensities[j1 + 1] - value) ? j1 + 1 : j1;
                                            else
                                                end_index = Math.Abs(intensities[j1] - value) > Math.Abs(intensities[j1 + 1] - value) ? j1 + 1 : j1;

                                            start_flag = false;
                                            count2++;

                                        }
                                    }

                                    start_break_index.Add(start_index);
                                    end_break_index.Add(end_index);
                                    break_count.Add(count2);
                                }

                                // The anchor with the most crossings wins, the earliest one on
                                // ties.
                                int max_allBreak_Index = Array.IndexOf(break_count.ToArray(), break_count.Max());

                                List_start.Add(start_break_index[max_allBreak_Index]);
                                List_end.Add(end_break_index[max_allBreak_Index]);
                                List_BE_count.Add(break_count[max_allBreak_Index]);
                            }

                        }

                        int max_key_index = Array.IndexOf(List_BE_count.ToArray(), List_BE_count.Max());
                        // Fewer than three crossings leave the refs with their incoming values.
                        if (List_BE_count[max_key_index] >= 3)
                        {
                            baseline_start_index = List_start[max_key_index];
                            baseline_end_index = List_end[max_key_index];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sample standard deviation with n - 1 in the divisor, so [1, 2, 3] gives 1; fewer than
        /// two values give 0.
        /// </summary>
        private double CalcuSD(double[] inten)
        {
            int n = inten.Length;

            if (n > 1)
            {
                double sum = 0;
                double mean = inten.Average();
                for (int i = 0; i < n; i++)
                {
                    sum += (Math.Pow((inten[i] - mean), 2));
                }

                return Math.Sqrt(sum / (n - 1));
            }

            else
                return 0;
        }

        /// <summary>
        /// Finds strict local peaks of b, then the lowest point between each peak and its
        /// neighbouring peaks, and appends four size measures per peak. Tms must be empty on entry,
        /// because peaks are read back from index 0 while m2 counts only this call's peaks.
        /// </summary>
        private void ExtractPeakInfo(double[] b, List<int> Tms, 
        List<double> height_min, List<double> height_avg, List<int> width_min, List<int> width_sum)
        {

            int n = b.Length;
            int m2 = 0;

            //1 寻峰
            for (int i = 1; i < n - 1; i++)
                if (b[i] > b[i - 1] && b[i] > b[i + 1])
                {
                    Tms.Add(i);
                    m2 = m2 + 1;
                }

            if (m2 > 0)
            {
                //2高度，宽度
                for (int mi = 0; mi < m2; mi++)
                {
                    int ss = Tms[mi];
                    int ee = Tms[mi];
                    int jst = 1;
                    // Search bounds default to indices 1 and n-2, so the first and last points
                    // never serve as a peak's foot; between peaks, the neighbouring peak bounds
                    // the search.
                    int jed = n - 2;

                    if (mi > 0)
                    {
                        jst = Tms[mi - 1];
                    }
                    if (mi + 1 < m2)
                    {
                        jed = Tms[mi + 1];
                    }

                    int kk = ss;
                    ss = Tms[mi];
                    // Walks left down to jst while tracking the lowest value, so kk ends at the
                    // left foot; the right walk below mirrors this up to jed.
                    for (; ss > jst; ss--)
                    {
                        if (b[ss - 1] < b[kk])
                        {
                            kk = ss - 1;
                        }
                    }

                    ss = kk;
                    kk = ee;
                    ee = Tms[mi];
                    for (; ee < jed; ee++)
                    {
                        if (b[ee + 1] < b[kk])
                        {
                            kk = ee + 1;
                        }
                    }
                    ee = kk;
                    // For b = [0,1,3,1,2,5,2,0], the peaks are at 2 and 5. Peak 5 finds 1 at index
                    // 3 on the left and 2 at index 6 on the right, giving height_avg 3.5,
                    // height_min 3, width_min 1 and width_sum 3.
                    height_avg.Add(b[Tms[mi]] - (b[ss] + b[ee]) * 0.5);
                    height_min.Add(Math.Min(b[Tms[mi]] - b[ss], b[Tms[mi]] - b[ee]));
                    width_min.Add(Math.Min(Tms[mi] - ss, ee - Tms[mi]));
                    width_sum.Add(ee - ss);
                }
            }

        }

        /// <summary>
        /// Looks back from the knee for the latest point where the curve stops falling (a
        /// non-positive step followed by a non-negative one) or where step size reaches a local
        /// minimum. Fitting uses this index as the earliest allowed baseline end. Knees at 4 or
        /// earlier return 0, as does finding no such point.
        /// </summary>
        private int CalcuEpBeforeSDM(double[] intensities, int _sdm)
        {
            int smartEP = 0;
            if (_sdm > 4)
            {
                int len = _sdm;
                // One extra step is included when the array allows it, so the step leaving the
                // knee is examined too.
                if (len < intensities.Length - 2)
                    len += 1;
                double[] subArr = new double[len];
                for (int t = 0; t < len; t++)
                    subArr[t] = intensities[t + 1] - intensities[t];
                for (int t = subArr.Length - 1; t > 0; t--)
                {
                    bool ct_left = false;
                    bool rt_right = false;
                    ct_left = subArr[t] >= 0 && subArr[t - 1] <= 0;
                    // The local-minimum test needs a right neighbour, so the last step is only
                    // checked for the turn from falling to rising.
                    if (t < (subArr.Length - 1))
                        rt_right= subArr[t] <= subArr[t - 1] && subArr[t] <= subArr[t + 1];
                    if (ct_left || rt_right)
                    {
                        smartEP = t;
                        break;
                    }
                }
            }
            return smartEP;
        }

        /// <summary>
        /// 背景值拟合方式：用3sigma去除极值之后求平均值
        /// </summary>
        /// <param name="baseline_sd_threshold_array"></param>
        private double CalcuBaselineSDThresholdBySigma(double[] baseline_sd_threshold_array)
        {
            // Averages per-well thresholds after dropping low values: anything below mean minus
            // two sample SDs (but never below 1) is removed, while the maximum is the upper bound,
            // so high values stay. Eight wells at 10 and one at 2 give mean 9.11, SD 2.67 and a
            // cut of 3.78, so 2 is dropped and the result is 10. Zero wells give 0, and one or two
            // wells give their mean.
            int well_count = baseline_sd_threshold_array.Length;

            double baseline_sd_threshold = 0;

            if (well_count <= 0)
                return 0;
            else
                if (well_count <= 2)
                    return baseline_sd_threshold_array.Average();
                else
                {
                    baseline_sd_threshold = baseline_sd_threshold_array.Average();
                    double mean = baseline_sd_threshold;
                    double std = CalcuSD(baseline_sd_threshold_array);

                    List<double> sd_threshold_list = new List<double>();
                    double mean_3sigma = mean - std * 2;
                    double max_3sigma = baseline_sd_threshold_array.Max();

                    if (mean_3sigma <= 1)
                        mean_3sigma = 1;

                    for (int i = 0; i < well_count; i++)
                    {
                        if (baseline_sd_threshold_array[i] >= mean_3sigma && baseline_sd_threshold_array[i] <= max_3sigma)
                        {
                            sd_threshold_list.Add(baseline_sd_threshold_array[i]);
                        }
                    }

                    // If no value reaches the cut, which happens only when all values are below 1,
                    // the plain mean computed above is returned.
                    if (sd_threshold_list.Count() > 0)
                        baseline_sd_threshold = sd_threshold_list.Sum() / sd_threshold_list.Count();

                    return baseline_sd_threshold;

                }
        }


        /// <summary>
        /// 去除曲线最开始n个点之后的后拟合
        /// </summary>
        /// <param name="fitting_values"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        private int Cy0FittingWithoutBeforeN(double[] intensities, double[] fd, int n,int fdm_index)
        {
            // Checks whether the derivative already peaks within the first n points. If it does,
            // the curve is refitted without them, and the new derivative peak, shifted back by n,
            // is accepted only if it is well-shaped. Otherwise fdm_index is returned unchanged.
            int samples = intensities.Length;

            int new_fd_samples = fdm_index;
            if (samples >= (n + 5))
            {
                // The work array holds samples - 5 values read from index n, which covers the full
                // tail when n is 5, as IsCharacteristicPeak passes.
                samples = samples - 5;
                double max1 = fd.Skip(0).Take(n).ToArray().Max();
                double max2 = fd.Max();

                // An early maximum of 90 against an overall maximum of 100 gives 0.9 and triggers
                // the refit, while 80 would not.
                if ((max1 / max2) > 0.8)
                {

                    //除去前n个数，相当于强行拿出原始值后5~n段，再适当拟合参数
                    double[] values1 = new double[samples];
                    for (int j = 0; j < samples; j++)
                        values1[j] = intensities[j + n];

                    NumericsMethods._Cy0Fitting(values1);                 //后拟合
                    double[] fd_cy0 = CalcuQuanDeri(values1);
                    int ii = Array.IndexOf(fd_cy0, fd_cy0.Max());

                    // AL is the distance to the nearer end, capped at 2, so a peak on either end
                    // gives 0 and no change.
                    int AL = Math.Min(samples - 1 - ii, ii);
                    AL = AL > 2 ? 2 : AL;
                    if (AL > 0)
                    {
                        double cur = fd_cy0[ii] - fd_cy0[ii - AL];
                        double acr = fd_cy0[ii] - fd_cy0[ii + AL];
                        //增加二阶导数值比例
                        bool le = Math.Min(cur, acr) / Math.Max(cur, acr) < 0.35;
                        bool gr = (Math.Max(cur, acr) / fd_cy0[ii]) > 0.55;
                        if (!le && !gr)
                            new_fd_samples = ii + n;
                    }

                }
            }

            return new_fd_samples;
        }

        /// <summary>
        /// Rejects a derivative peak that is both lopsided and sharp, the reverse of the acceptance
        /// test in Cy0FittingWithoutBeforeN, by setting fdm_index to 0. The result then always
        /// passes through Cy0FittingWithoutBeforeN with n 5, which may replace it with a peak found
        /// after dropping the first five points.
        /// </summary>
        private void IsCharacteristicPeak(double[] intensities, double[] fd_inten, double[] fd_cy0, int Len, ref int fdm_index)
        {
            if (fdm_index > 0)
            {
                int AL = Math.Min(Len - 1 - fdm_index, fdm_index);
                AL = AL > 2 ? 2 : AL;
                if (AL > 0)
                {
                    double cur = fd_cy0[fdm_index] - fd_cy0[fdm_index - AL];
                    double acr = fd_cy0[fdm_index] - fd_cy0[fdm_index + AL];
                    bool le = Math.Min(cur, acr) / Math.Max(cur, acr) < 0.35;
                    bool gr = (Math.Max(cur, acr) / fd_cy0[fdm_index]) > 0.55;
                    if (le && gr)
                        fdm_index = 0;
                }
            }

            int new_fd_samples = Cy0FittingWithoutBeforeN(intensities, fd_inten, 5, fdm_index);
            fdm_index = new_fd_samples;
        }

        /// <summary>
        /// Smooths the curve through its second differences and then finds the knee in two steps.
        /// The curve is interpolated chazhibeishu-fold, its second differences are smoothed, and
        /// BackPropagation rebuilds intensities from them. FixedMoreAmp.CalculateKneeCycle gives a
        /// whole-cycle knee from the cycles after the first n, and AccurateSDM refines it.
        /// </summary>
        private void CalcuSDM(int n, int chazhibeishu, double[] intensities, ref int fixed_more_amp_sdm, ref int max_value_index)
        {
            //原始数据拷贝
            double[] originalIntensities = intensities.ToArray();

            double[] intens_chazhi = NumericsMethods.ChaZhi(intensities, chazhibeishu);
            // fd has two fewer entries than the interpolated array, and fd[t] is centred on
            // intens_chazhi[t+1].
            double[] fd = new double[intens_chazhi.Length - 2];
            for (int t = 0; t < fd.Length; t++)
                fd[t] = intens_chazhi[t] + intens_chazhi[t + 2] - 2 * intens_chazhi[t + 1];

            NumericsMethods.SupsmoFitting(fd, 0.1);
            BackPropagation(fd, intens_chazhi, chazhibeishu, intensities);

            NumericsMethods.PlatformOptimization(originalIntensities, intensities, 5, false);
            // If smoothing moved the curve too far (correlation with the copy below 0.9), the
            // original values are restored. fd keeps its smoothed values either way.
            if (NumericsMethods.Corr(originalIntensities, intensities) < 0.9)
            {
                for (int t = 0; t < intensities.Length; t++)
                    intensities[t] = originalIntensities[t];
            }

            double[] intens1 = intensities.Skip(n).ToArray();
            // The skip into fd is n * chazhibeishu, so both arrays start at the same cycle.
            double[] fd1 = fd.Skip(n * chazhibeishu).ToArray();

            fixed_more_amp_sdm = FixedMoreAmp.CalculateKneeCycle(intens1);

            max_value_index = AccurateSDM(fd1, fixed_more_amp_sdm, 0.5, chazhibeishu);
            // A failed refinement (index 0) also clears the whole-cycle knee, so the two are zero
            // together.
            if (max_value_index == 0)
                fixed_more_amp_sdm = 0;
        }
        /// <summary>
        /// Runs two passes over the wells of the current target. The sequential first pass smooths
        /// each curve, finds its knee and baseline windows, levels the baseline tilt and collects
        /// baseline SD values. The parallel second pass fits each well's baseline and plateau, sets
        /// knee and baseline cycles, screens the curve and stores the results, which are then added
        /// to context.SCurveResults in well order.
        /// </summary>
        public void Fitting(ICtAnalyzeAlgorithmContext context)
        {
            ICtAnalyzedTarget target = context.CurrentTarget;

            bool IsAutoBaseline = target.CtSetting.AutomaticBaseline;
            int BaselineStart = target.CtSetting.BaselineStart;
            int BaselineEnd = target.CtSetting.BaselineEnd;
            //更新所有孔的基线设置
            foreach (WellBaselineSetting wbs in target.CtSetting.WellSettings)
            {
                if (wbs.UseDetectorSetting)
                {
                    wbs.AutomaticBaseline = IsAutoBaseline;
                    wbs.BaselineStart = BaselineStart;
                    wbs.BaselineEnd = BaselineEnd;
                }
            }
            //阈值计算所用
            List<double[]> intensities_list = new List<double[]>();
            List<int> baseline_start_index_list = new List<int>();
            List<int> baseline_end_index_list = new List<int>();
            List<int> fixed_more_amp_sdm_list = new List<int>();
            List<int> max_value_index_list = new List<int>();

            List<double> SD_values_for_threshold = new List<double>();
            Dictionary<int, int> finalWellIndexDict = new Dictionary<int, int>();
            int SDTimes = CalculateConfig.SDTimes;

            double baseline_sd_threshold = 0;

            bool flag_exper = true;
            int realWellIdx = 0;
            foreach (int i in target.QuanIntensities.Keys)            
            {   
                // intensities is the array held in target.QuanIntensities, so the in-place steps
                // below change the target's data directly.
                double[] intensities= target.QuanIntensities[i];
                int Len = intensities.Length;
                int well_index = i;
                int channelIndex = target.ChannelIndex;

                //定量信号未发生改变且原始信号是一条直线，则直接判断为一条直线。
                double[] rawIntensities = new double[Len];
                bool flag_1 = false;
                // Raw values are read cycle by cycle for this channel and well. Any exception sets
                // flag_1, which keeps the well out of the SD threshold.
                try
                {
                    for (int t=0;t<Len;t++)
                        rawIntensities[t] = context.Exper.RawData[t].RawIntensities[channelIndex][well_index];
                }
                catch (Exception)
                {
                    flag_1 = true;
                }
                // Without pre-filtering, every well counts as a curve (Len - 1).
                // FixedMoreAmp.IsLine returning 0 marks a straight line, which baseline fitting
                // over the whole length flattens.
                int isline = Len - 1;
                if (CalculateConfig.IsPreFiltering)
                    isline = FixedMoreAmp.IsLine(intensities, rawIntensities);

                if (isline == 0)
                {
                    isline = 0;
                    NumericsMethods.EpFitting(intensities, Len - 1);
                }

                bool SD10_flag = CalculateConfig.IsSD10;

                int before_L1 = 0;
                int after_L1 = 0;
                int before_L1_1 = 0;
                int after_L1_1 = 0;
                int fixed_more_amp_sdm = 0;
                int max_value_index = 0;
                if (isline > 0)
                {
                    //记录SDM，用于后拟合
                    int n = 0;
                    int chazhibeishu = 100;
                    CalcuSDM(n, chazhibeishu, intensities, ref fixed_more_amp_sdm, ref max_value_index);
                    // A knee at or before CalculateConfig.SDMThreshold, or a knee value already at
                    // or above the last value, means there is no rise, so both knee values are
                    // cleared.
                    bool kneeTooEarly = fixed_more_amp_sdm <= CalculateConfig.SDMThreshold;
                    bool noRiseAfterKnee = intensities[fixed_more_amp_sdm] >= intensities[Len - 1];
                    if (kneeTooEarly | noRiseAfterKnee)
                    {
                        fixed_more_amp_sdm = 0;
                        max_value_index = 0;
                    }

                    // 修正基线，更新数组，zY功能 “关注高拟合结果之前循环数”，供第二次回归时使用
                    CalcuBaselineNew(intensities, fixed_more_amp_sdm, ref before_L1, ref after_L1, ref before_L1_1, ref after_L1_1);
                    // true means only a rising baseline is levelled, and a falling one is left as
                    // is.
                    Rotate(intensities, before_L1, after_L1, true);
                }

                if (SD10_flag)
                {
                    // SD values come only from wells with readable raw data and isline > 1.
                    if(!flag_1)
                        if (isline > 1)
                        {
                            //阈值处理
                            NumericsMethods.AnalysisBumpsPadding(rawIntensities, "Quan");
                            Rotate(rawIntensities, before_L1_1, after_L1_1, false);
                            // The bump-padded raw curve, levelled over its own window, gives the
                            // SD of points before_L1_1 up to but not including after_L1_1, times
                            // SDTimes; an SD of 3.2 with SDTimes 10 gives 32.
                            baseline_sd_threshold = CalcuSD(rawIntensities.Skip(before_L1_1).Take(after_L1_1 - before_L1_1).ToArray()) * SDTimes;
                            SD_values_for_threshold.Add(baseline_sd_threshold);
                        }//SD 阈值计算
                }

                fixed_more_amp_sdm_list.Add(fixed_more_amp_sdm);
                max_value_index_list.Add(max_value_index);
                baseline_start_index_list.Add(before_L1);
                baseline_end_index_list.Add(after_L1);
                // The list holds a reference to this same array, so whatever MinIntenPad changes
                // in it is what the second pass reads.
                intensities_list.Add(intensities);

                NumericsMethods.MinIntenPad(intensities, 0.01);
                    
                // realWellIdx numbers wells in the order of QuanIntensities.Keys, so the parallel
                // pass can find each well's list entries.
                finalWellIndexDict.Add(realWellIdx, i);
                realWellIdx++;
                

            }//每个孔做循环 SD10判断

            //SD内阈值（同步管理器中的SD实验）
            if (CalculateConfig.IsSD10)
                baseline_sd_threshold = CalcuBaselineSDThresholdBySigma(SD_values_for_threshold.ToArray());
            else
                baseline_sd_threshold = CalculateConfig.FlrStartEndDiff;
            // Only the stored setting is rounded to two decimals, and the screening below uses the
            // unrounded value.
            target.CtSetting.SDThreshold = Math.Round(baseline_sd_threshold, 2);
            ConcurrentDictionary<AnalyzedWell, Alg01.SCurveFittingResult> SCurveResults = new ConcurrentDictionary<AnalyzedWell, Alg01.SCurveFittingResult>();
            // Each iteration handles one well's arrays and writes its result into a
            // ConcurrentDictionary, so wells may finish in any order.
            Parallel.ForEach(finalWellIndexDict, (itemDict) =>
            {
                int idx = itemDict.Key;
                int wellIndex = itemDict.Value;
                    
                Alg01.SCurveFittingResult result = new Alg01.SCurveFittingResult();

                context.Logger.Info("SCurveFittingAlg fitting.wellIndex={0}", wellIndex);

                int Len = target.QuanIntensities[wellIndex].Length;
                double[] intensities = intensities_list[idx];

                int baseline_start_index = baseline_start_index_list[idx];
                int baseline_end_index = baseline_end_index_list[idx];

                var wellBaselineSetting = target.CtSetting.WellSettings.FirstOrDefault(x=> x.WellIndex==wellIndex);
                double[] rawIntensities= target.QuanIntensities[wellIndex].DeepClone();

                // With S-curve fitting disabled, the steps below work on a copy instead of the
                // array shared with intensities_list and the target. The copy loops still write
                // their values to the target.
                if (!context.Exper.Analysis.Setting.CtSetting.IsSCurveFittingEnabled)
                {
                    intensities = intensities.ToArray();
                }

                context.Logger.Debug("input " + string.Join(",", intensities));
                context.Logger.Debug("length " + string.Join(",", intensities.Length));

                double KneeCycle = 0;
                int chazhibeishu = 100;

                int fixed_more_amp_sdm = fixed_more_amp_sdm_list[idx];
                int max_value_index = max_value_index_list[idx];

                int BaselineEndCycle = baseline_end_index;

                //二次拟合
                if (fixed_more_amp_sdm > 0)
                {

                    {
                        // CalcuEpBeforeSDM gives the last turn before the knee, and the baseline
                        // end moves up to it when the first-pass end lies earlier, so 9 becomes
                        // 12.
                        int BCycle_sdt = CalcuEpBeforeSDM(intensities, fixed_more_amp_sdm);
                        //增加修正SD曲线，在sdm之后判断是否单调递增（单调递减或者单调不变），若不是，修正为上一个点的值（保持单调递增）
                        BaselineEndCycle = BaselineEndCycle < BCycle_sdt ? BCycle_sdt : BaselineEndCycle;

                        bool falg2 = true;
                        // Automatic wells fit the baseline up to BaselineEndCycle, and manual
                        // wells use their configured end.
                        if (wellBaselineSetting.AutomaticBaseline)
                            NumericsMethods.EpFitting(intensities, BaselineEndCycle);
                        else
                            NotAutoBaselineFitting(intensities, wellBaselineSetting);
                        // The steps run in this order: baseline fit, plateau freeze, smoothing,
                        // PlatformOptimization against the pre-smoothing copy, then
                        // NumericsMethods.Cy0Fitting1 with knee and baseline end.
                        PlatformFitting(intensities, fixed_more_amp_sdm);

                        double[] intensoriginal = intensities.ToArray();
                        NumericsMethods.PointsSupsmoFitting(intensities, 0.1, 4);
                        NumericsMethods.PlatformOptimization(intensoriginal, intensities, 5, false);
                        NumericsMethods.Cy0Fitting1(intensities, fixed_more_amp_sdm, BaselineEndCycle);

                        for (int i = 0; i < Len; i++)
                            target.QuanIntensities[wellIndex][i] = intensities[i];

                    }
                }

                // The refined index is on the 0.01-cycle grid, so 2150 gives 21.5, which the +1
                // below turns into the 1-based 22.5.
                KneeCycle = max_value_index * 1.0 / chazhibeishu;


                // before_L2 is a 0-based index, and SimulateDoFittingSetValues adds 1 to it.
                int before_L2 = BaselineEndCycle;

                //更新拟合结果
                SimulateDoFittingSetValues(intensities, ref result, before_L2, wellBaselineSetting, wellBaselineSetting.AutomaticBaseline);

                result.KneeCycle = Convert.ToDouble(KneeCycle + 1);
                //尝试判定假定量曲线 20180928
                if (IsFalsePositive(rawIntensities, target.QuanIntensities[wellIndex], result, true, baseline_sd_threshold))
                {
                    // A flagged curve is flattened to its first value, its knee is set to 0 and
                    // its baseline widened to cycles 1..Len.
                    for (int i = 0; i < Len; i++)
                        target.QuanIntensities[wellIndex][i] = target.QuanIntensities[wellIndex][0];
                    result.KneeCycle = 0d;
                    result.BaselineStartCycle = 1;
                    result.BaselineEndCycle = (short)Len;
                }
                else
                {
                    #region 重沉信号
                    // Relative mode re-expresses the curve as log2 fold change and recomputes the
                    // baseline end from it.
                    if (target.QuanCurveAlgorithmName == "Relative")
                    {
                        double a = 2;
                        // Shifts the curve so its minimum becomes exactly 2, keeping the logarithm
                        // defined; a minimum of -3 adds 5.
                        if (intensities.Min() < a)
                        {
                            a -= intensities.Min();
                            for (int i = 0; i < Len; i++)
                                intensities[i] = intensities[i] + a;
                        }
                        GenerateRelativeQuanData(intensities);
                        // The baseline ends where the log curve, rounded to two decimals, first
                        // rises.
                        before_L2 = SimpleCalcuBaselineEnd(intensities, 2);
                        SimulateDoFittingSetValues(intensities, ref result, before_L2, wellBaselineSetting, wellBaselineSetting.AutomaticBaseline);
                        for (int i = 0; i < Len; i++)
                            target.QuanIntensities[wellIndex][i] = intensities[i];
                    }
                    #endregion

                }
                //自带标准品

                ImportedStdCurveItem importedStdCurve;
                // Indexes at or beyond the plate's well count refer to imported standard curves,
                // offset by that count, and only these get Coefficient7 from the imported baseline
                // gradient.
                if (wellIndex >= context.Exper.GetWellCount())
                {
                    importedStdCurve = context.Exper.Analysis.Setting.StdCurveSetting.ImportedSetting.GetImportedStdCurve(wellIndex - context.Exper.GetWellCount());
                    //标准品基线斜率
                    result.Coefficient7 = importedStdCurve.BaselineGradient;
                }
                AnalyzedWell aw = target.Wells.First(x => x.WellIndex == wellIndex);

                // Coefficients are copied from result in order 1..8, and Coefficient7 is the only
                // one this method can set.
                var fittedCurve = new FittedCurve { CurveType = result.UsedMethod, Efficiency = result.Efficiency, 
                    Coefficients = new double[] { result.Coefficient1, result.Coefficient2, result.Coefficient3, result.Coefficient4, result.Coefficient5, result.Coefficient6, result.Coefficient7, result.Coefficient8 } };
                aw.FittedCurve = fittedCurve;

                SCurveResults.TryAdd(aw, result);
            }
            );

            //添加曲线拟合结果并进行关联
            IEnumerable<KeyValuePair<AnalyzedWell, Alg01.SCurveFittingResult>> SCurveResultsOrderedByWellIndex = SCurveResults.OrderBy(x => x.Key.WellIndex);
            // Results are added after the parallel loop, in ascending WellIndex order rather than
            // the order in which wells finished.
            foreach (KeyValuePair<AnalyzedWell, Alg01.SCurveFittingResult> kvp in SCurveResultsOrderedByWellIndex)
                context.SCurveResults.Add(kvp.Key, kvp.Value);
        }

        //ep拟合基线修改
        private void MinValueFittingNew(double[] intensities)
        {
            // For curves over 14 points, the baseline end is set at the minimum when it is the
            // last point, or when it lies past the first third and the rest of the curve spans
            // more than 20% of the first third's range; otherwise EpFitting receives 0. With n 30,
            // n1 is 10, and a minimum at 15 with ranges 5 and 40 gives 15.
            int n = intensities.Length;
            if (n > 14)
            {
                int index_min = Array.IndexOf(intensities, intensities.Min());

                int EPnew = 0;
                int n1 = n / 3;
                if (index_min == (n - 1))                    
                    EPnew = index_min;
                else if(index_min > n1)
                {
                    double len1 = intensities.Take(n1).Max() - intensities.Take(n1).Min();
                    double len2 = intensities.Skip(n1).Max() - intensities.Skip(n1).Min();
                    if (len2 > len1 * 0.2)
                    {
                        EPnew = index_min;
                    }
                }
                NumericsMethods.EpFitting(intensities, EPnew);
            }

            
        }

        private int SimpleCalcuBaselineEnd(double[] intensities, int times)
        {
            // Returns the first index whose value, rounded to times decimals, is below the next
            // one, or 0 if the curve never rises. With times 2, [0, 0.001, 0.004, 0.02] rounds to
            // [0, 0, 0, 0.02] and gives 2.
            int end = 0;

            int n = intensities.Length;
            double[] new_values = new double[n];
            for (int t=0;t<n;t++)
            {
                new_values[t] = Math.Round(intensities[t], times);
            }

            for (int t = 0; t < n - 1; t++)
            {
                if (new_values[t] < new_values[t + 1])
                {
                    end = t;
                    break;
                }
            }

            return end;
        }

        /// <summary>
        /// Finds a baseline window ending 1 to 6 points before the knee sdm_index, choosing the
        /// start and end whose segment gives the lowest second value from FixedMoreAmp.Corr_Deter.
        /// Two answers are kept: the lowest signed value goes to the first ref pair and the value
        /// nearest zero to the _abs pair. Knees at 7 or earlier leave every ref unchanged.
        /// </summary>
        private void CalcuBaselineNew(double[] intensities, int sdm_index,
            ref int baseline_start_index, ref int baseline_end_index, ref int baseline_start_index_abs, ref int baseline_end_index_abs)
        {
            int searchFlag = 6;
            int LCount = 5;
            // Knees after 16 keep the first three points out of every window, while earlier knees
            // let windows start at 0.
            int analysisFlag = sdm_index > LCount + searchFlag + 5 ? 3 : 0;
            if (sdm_index > 7)
            {
                int searchStart = 0;
                // Looks for a dip (a point no higher than both neighbours) among the four points
                // before the knee, 19 down to 16 for a knee at 20. A dip there caps where windows
                // may end.
                for (int t = sdm_index - 1; t > (sdm_index - searchFlag + 1); t--)
                {
                    bool isBack = intensities[t] <= intensities[t + 1] && intensities[t] <= intensities[t - 1];
                    if (isBack)
                    {
                        searchStart = t;
                        break;
                    }
                }
                if (searchStart == 0)
                {
                    bool foundLocalDip = false;
                    int End = 0;
                    // With no nearby dip, strict dips are sought further back, between sdm_index -
                    // 11 (less 2 if still positive) and sdm_index - 7. The last dip found plus 3,
                    // but no earlier than sdm_index - 6, becomes the cap. A knee at 20 scans
                    // 8..13, and a dip at 10 gives max(14, 13) = 14.
                    int ParameterX = sdm_index - searchFlag - LCount;

                    if ((ParameterX - 2) > 0)
                        ParameterX -= 2;
                    if (ParameterX > 0)
                    {
                        for (int t = ParameterX + 1; t < (sdm_index - searchFlag); t++)
                        {
                            if (intensities[t] < intensities[t + 1] && intensities[t] < intensities[t - 1])
                            {
                                foundLocalDip = true;
                                End = t + 3;
                            }

                        }
                    }
                    if (foundLocalDip)
                    {
                        searchStart = Math.Max(sdm_index - searchFlag, End);
                    }
                }

                List<double> ftk = new List<double>();
                List<int> stk = new List<int>();
                List<int> etk = new List<int>();

                List<double> ftk_1 = new List<double>();
                List<int> stk_1 = new List<int>();
                List<int> etk_1 = new List<int>();

                for (int n2 = 1; n2 <= searchFlag; n2++)
                {
                    int end22 = sdm_index - n2;
                    // With a cap, only ends at or before it are tried, and start22 = end22 - 4
                    // keeps each window at least five points long.
                    if (end22 > searchStart && searchStart > 0)
                        continue;
                    int start22 = end22 - LCount + 1;


                    // The large starting values mean that an end whose windows cannot start
                    // (analysisFlag past start22) still records 100000 with indexes 0.
                    double ft22 = 100000;
                    int s22 = 0;
                    int e22 = 0;

                    double ft22_1 = 1000000;
                    int s22_1 = 0;
                    int e22_1 = 0;

                    if (start22 < 0)
                        continue;
                    for (int t = analysisFlag; t <= start22; t++)
                    {
                        double[] in22 = intensities.Skip(t).Take(end22 - t + 1).ToArray();
                        double[] icorr22 = FixedMoreAmp.Corr_Deter(in22, in22.Length);
                        double ft2 = icorr22[1];


                        // The signed comparison keeps the most negative window, and the absolute
                        // one keeps the window nearest zero.
                        double abs_ft2 = ft2;
                        if (abs_ft2 < ft22)
                        {
                            ft22 = abs_ft2;
                            s22 = t;
                            e22 = end22;
                        }
                        if (Math.Abs(ft2) < ft22_1)
                        {
                            ft22_1 = Math.Abs(ft2);
                            s22_1 = t;
                            e22_1 = end22;
                        }

                    }
                    ftk.Add(ft22);
                    stk.Add(s22);
                    etk.Add(e22);

                    ftk_1.Add(ft22_1);
                    stk_1.Add(s22_1);
                    etk_1.Add(e22_1);


                }
                if (ftk.Count() > 0)
                {
                    // The first end with the lowest value wins on ties.
                    int mink = Array.IndexOf(ftk.ToArray(), ftk.Min());
                    baseline_start_index = stk[mink];
                    baseline_end_index = etk[mink];
                }

                if (ftk_1.Count() > 0)
                {
                    int mink_1 = Array.IndexOf(ftk_1.ToArray(), ftk_1.Min());
                    baseline_start_index_abs = stk_1[mink_1];
                    baseline_end_index_abs = etk_1[mink_1];
                }
            }

        }


        /// <summary>
        /// 非自动基线回归测算
        /// </summary>
        /// <param name="values"></param>
        /// <param name="result"></param>
        /// <param name="isRelative"></param>
        private void DoFitting(double[] values, ref Alg01.SCurveFittingResult result, int isRelative)
        {           
            // Passes the whole array and isRelative to CppFunction.FittingSCurve, which fills
            // result.
            CppFunction.FittingSCurve(values, values.Length, ref result, isRelative);
        }

        /// <summary>
        /// 计算手动基线斜率
        /// </summary>
        /// <param name="target"></param>
        /// <param name="wellBaselineSetting"></param>
        private double CalculateManualBaselineSlope(ICtAnalyzedTarget target, WellBaselineSetting wellBaselineSetting)
        {
            // Least-squares slope over BaselineEnd - BaselineStart + 1 values starting at array
            // index BaselineStart, with x renumbered 0, 1, 2 and so on, so the slope is per cycle.
            // An empty or reversed range returns 0.
            int cycleIndex = 0;
            if (wellBaselineSetting.BaselineEnd <= wellBaselineSetting.BaselineStart)
                return 0;

            // cycleIndex++ runs once per element as ToArray enumerates, so the captured counter
            // must start at 0 before the query.
            PointF[] points = target.QuanIntensities[wellBaselineSetting.WellIndex]
               .Skip(wellBaselineSetting.BaselineStart).Take(wellBaselineSetting.BaselineEnd - wellBaselineSetting.BaselineStart + 1)
               .Select(x => new PointF(cycleIndex++, (float)x)).ToArray();

            LinearLeastSquareMethodResult linearResult = LinearLeastSquareMethod.Fitting(points);
            return linearResult.Slope;
        }

        private LinearLeastSquareMethodResult CalculateManualBaselineSlopewithR(ICtAnalyzedTarget target, WellBaselineSetting wellBaselineSetting)
        {
            int cycleIndex = 0;
            if (wellBaselineSetting.BaselineEnd <= wellBaselineSetting.BaselineStart)
            {
                // Uses the same points as CalculateManualBaselineSlope but returns the whole fit.
                // An invalid range yields a result built with Single.MaxValue for its first two
                // arguments and 0 for the third.
                return new LinearLeastSquareMethodResult(Single.MaxValue, Single.MaxValue, 0);
            }


            PointF[] points = target.QuanIntensities[wellBaselineSetting.WellIndex]
               .Skip(wellBaselineSetting.BaselineStart).Take(wellBaselineSetting.BaselineEnd - wellBaselineSetting.BaselineStart + 1)
               .Select(x => new PointF(cycleIndex++, (float)x)).ToArray();

            LinearLeastSquareMethodResult linearResult = LinearLeastSquareMethod.Fitting(points);
            return linearResult;
        }

        /// <summary>
        /// The 1-based cycle where automatic baselines start. SimulateDoFittingSetValues reads it
        /// for every well.
        /// </summary>
        private int BaselinePoint = 3;
    }
}
