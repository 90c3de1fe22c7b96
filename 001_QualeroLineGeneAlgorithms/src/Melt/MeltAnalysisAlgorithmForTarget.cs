/*
 * Analyzes the melt curves of one target across all of its wells in two parallel passes. First,
 * each well's temperature and intensity series is sorted by temperature and deduplicated, and may
 * be cropped and resampled by spline to a requested range. It may also be smoothed with an
 * adaptive LOESS span. The first pass collects per-well statistics of a smoothed spline rate
 * curve, which CalcMaxB reduces to a shared max_b array. The second pass hands each well and max_b
 * to the fitting routine. It then appends one result per well to the target, in well order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms.Core;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using System.Linq.Expressions;
using MathNet.Numerics.Distributions;

namespace Qualero.LineGene.Algorithms.Melt
{
    public class MeltAnalysisAlgorithmForTarget
    {
        /// <summary>
        /// 新熔解峰过滤: 峰高下限占 NewMeltPeakThreshold 的比例 (大曲线上的局部小峰放宽到 0.3).
        /// </summary>
        public static double simPeakHeigProb = 0.5;

        /// <summary>
        /// Keeps each temperature with its intensity so that sorting and grouping by temperature
        /// move both values together.
        /// </summary>
        private struct MeltInfo
        {
            public double temp;
            public double intensities;
            public MeltInfo(double temp, double intensities)
            {
                this.temp = temp;
                this.intensities = intensities;
            }
        }
        /// <summary>
        /// 曲线拟合
        /// </summary>
        private void DoFitting(double[] temps, double[] intensities, MeltWcResult result, MeltAssayAnalysisSetting assaySetting, double[] max_b)
        {
            // Used when no assay setting is found; the fitting routine then receives the empty
            // control parameters instead of values derived from the setting.
            A02Melt.ControlParams currentSetting = A02Melt.EmptyControlParams;
            int n = temps.Length;
            bool isReverse = false;

            // B01格式温度从大到小，与其他所有算法反向，故做反向操作
            if (temps.First() > temps.Last())
            {
                isReverse = true;
                temps = temps.Reverse().ToArray();
                intensities = intensities.Reverse().ToArray();
            }

            if (assaySetting != null)
            {
                // A negative MinTm means "not set". It is replaced by 2, or by 4.5% of the pooled
                // peak amplitude max_b[2]; for example, max_b[2] = 200 gives MinTm = 9.
                if (CalculateConfig.IsZhishan)
                    assaySetting.MinTm = assaySetting.MinTm < 0 ? 2 : assaySetting.MinTm;
                else
                    assaySetting.MinTm = assaySetting.MinTm < 0 ? max_b[2] * 0.045 : assaySetting.MinTm;
                // Keeps the search window at least 0.5 degrees inside each end of the data when
                // the span exceeds 1 degree. For temps 60..95 this gives left = 60.5 and right =
                // 94.5. For a span of 1 degree or less, the full range is used.
                double minTemARange = 0.5;
                double left = temps[n - 1] - temps[0] > 2 * minTemARange ? temps[0] + minTemARange : temps[0];
                double right = temps[n - 1] - temps[0] > 2 * minTemARange ? temps[n - 1] - minTemARange : temps[n - 1];
                // Clamps both bounds into [left, right]. The adjusted values are written back into
                // the setting object itself, not into a copy.
                assaySetting.MinTem = assaySetting.MinTem < left ? left : (assaySetting.MinTem > right ? right : assaySetting.MinTem);
                assaySetting.MaxTem = assaySetting.MaxTem < left ? left : (assaySetting.MaxTem > right ? right : assaySetting.MaxTem);
                //CalcMinTem以及MaxTem错误设置处理
                if (assaySetting.MinTem >= assaySetting.MaxTem)
                {
                    assaySetting.MinTem = left;
                    assaySetting.MaxTem = right;
                }
                currentSetting = new A02Melt.ControlParams
                {
                    Used = assaySetting.Used,
                    MinTm = assaySetting.MinTm,
                    MinWidth = assaySetting.MinWidth,
                    MaxWidth = assaySetting.MaxWidth,
                    PeakSpace = assaySetting.PeakSpace,
                    PeakCloseFactor = assaySetting.PeakCloseFactor,
                    MinTem = assaySetting.MinTem,
                    MaxTem = assaySetting.MaxTem,
                };
            }
            // The output buffer has two parts. The first n*10 slots hold the derivative on a
            // 0.1-degree grid. The slots from n*10 onward hold peaks as (temperature, derivative)
            // pairs, ended by a zero. The extra 40 slots leave room for up to 20 peak pairs.
            double[] resultMaxB = new double[n * 10 + 40];
            A02Melt.Fitting(temps, intensities, n, currentSetting, resultMaxB, max_b, assaySetting);
            // Counts 0.1-degree steps across the data, capped at 10 per input interval. For temps
            // 60.0..95.0 with n = 36, this gives 950 - 600 = 350 (the cap is also 350), so nn =
            // 351 and 352 derivative values are taken.
            int nn = 0; nn = (int)(temps[n - 1] * 10) - (int)(temps[0] * 10);
            nn = nn >= 10 * (n - 1) ? 10 * (n - 1) : nn;
            ++nn;
            result.Derivatives = resultMaxB.Take(nn + 1).ToArray();
            // Only the derivative curve is flipped back to the caller's order; the peak list keeps
            // ascending-temperature order.
            if (isReverse) result.Derivatives = result.Derivatives.Reverse().ToArray();
            // Reads peak pairs until the first zero. A peak whose temperature or derivative is
            // exactly 0 would therefore end the list, and an odd leftover value is dropped by the
            // division below.
            var tempPeaks = resultMaxB.Skip(n * 10).TakeWhile(x => x != 0).ToArray();
            result.Peaks = new MeltPeakInfo[tempPeaks.Length / 2];
            for (int i = 0; i < tempPeaks.Length / 2; i++)
                result.Peaks[i] = new MeltPeakInfo { Temp = tempPeaks[i * 2], Derivative = tempPeaks[i * 2 + 1] };

        }
        /// <summary>
        /// 数据预处理
        /// </summary>
        private void DataPreProcess(ref double[] temps, ref double[] intensities, ref int n)
        {
            // Pairs the samples so that they can be sorted by temperature without losing which
            // intensity belongs to which reading.
            List<MeltInfo> warehouse = new List<MeltInfo>();
            for (int i = 0; i < n; i++)
                warehouse.Add(new MeltInfo(temps[i], intensities[i]));

            // OrderBy is a stable sort. Grouping then keeps the last reading for each repeated
            // temperature; for example, (60, 1) followed by (60, 2) keeps intensity 2.
            var t = warehouse.OrderBy(x => x.temp).ToArray();
            List<MeltInfo> tt = t.GroupBy(x => x.temp).Select((x) => x.Last()).ToList();
            int count = tt.Count();
            List<double> _temps = new List<double>();
            List<double> _intensities = new List<double>();
            for (int i = 0; i < count; i++)
            {
                _temps.Add(tt[i].temp);
                _intensities.Add(tt[i].intensities);
            }
            temps = _temps.ToArray();
            intensities = _intensities.ToArray();
            // The caller's count is updated because duplicates may have shortened both arrays.
            n = count;

            // Runs on the new deduplicated array, so any in-place change lands in the array
            // returned to the caller.
            NumericsMethods.AnalysisBumpsPadding(intensities, "Melt");
        }

        /// <summary>
        /// 光滑
        /// </summary>
        private void SupsmoAction(double[] intensities)
        {
            // Applies the supersmoother twice in place with span parameter 1.0, so the second pass
            // smooths the output of the first.
            double smoopar = 1.0f;
            for (int _s = 0; _s < 2; ++_s)
            {
                NumericsMethods.SupsmoFitting(intensities, smoopar);
            }
        }

        /// <summary>
        /// 求三次样条速率
        /// </summary>
        private double[] FmmSplines(double[] temps, double[] intensities)
        {
            int n = intensities.Length;
            double[] z = new double[n];
            double[] b = new double[n];
            double[] d = new double[n];
            // The spline routine fills three coefficient arrays. Only the first one is returned,
            // and the callers use it as the rate curve in which they search for peaks.
            CppFunction.fmm_spline(n, temps, intensities, z, b, d);
            return z;
        }

        /// <summary>
        ///  findPeakResultMat峰值提取
        /// </summary>
        private void ExtractInfoForMelt(IMeltAnalyzedTarget target, double[] temps, double[] intensities, ConcurrentQueue<double> meltRawMaxDiffQue,
            ConcurrentQueue<double> max_b0Que, ConcurrentQueue<double> max_b1Que, ConcurrentQueue<double> max_b2Que)
        {
            int n = intensities.Length;
            MeltAssayAnalysisSetting assaySetting =
                    target.MeltSetting.AssaySettings.FirstOrDefault();

            // Records this well's raw signal range. Execute later takes the largest of these
            // across all wells.
            meltRawMaxDiffQue.Enqueue(intensities.Max() - intensities.Min());

            double[] seconds = FmmSplines(temps, intensities);
            // For convex peaks the curve is negated, so that the peaks become local maxima for the
            // search below.
            if (CalculateConfig.IsConvexPeak)
            {
                for (int i = 0; i < seconds.Length; ++i)
                    seconds[i] = -1.0f * seconds[i];
            }
            NumericsMethods.my_loess_pre(temps, seconds, CalculateConfig.FittingParam + 0.1);
            max_b0Que.Enqueue(seconds.Max());

            // Collects strict interior local maxima. Plateaus and the two end points are never
            // counted as peaks.
            List<int> handle_night = new List<int>();
            int nn = 0;
            for (int i = 1; i < n - 1; i++)
            {
                if (seconds[i] > seconds[i - 1] && seconds[i] > seconds[i + 1])
                {
                    handle_night.Add(i);
                    nn++;
                }
            }
            if (nn > 0)
            {
                double[] ampAs = new double[nn];
                double[] ampBs = new double[nn];
                for (int i = 0; i < nn; i++)
                {
                    int left_index = handle_night[i];
                    int right_index = handle_night[i];
                    // Each peak's search for a valley is bounded by its neighbouring peaks. The
                    // first and last peaks are instead bounded by indices 1 and n-2.
                    int left = 1;
                    int right = n - 2;
                    if (i > 0)
                    {
                        left = handle_night[i - 1];
                    }
                    if (i + 1 < nn)
                    {
                        right = handle_night[i + 1];
                    }
                    int tmp_index = left_index;
                    // Scans from the peak down to index left for the lowest point. The scan starts
                    // from the peak itself, so if nothing lower is found the valley is the peak.
                    for (left_index = handle_night[i]; left_index > left; left_index--)
                    {
                        if (seconds[left_index - 1] < seconds[tmp_index])
                        {
                            tmp_index = left_index - 1;
                        }
                    }
                    left_index = tmp_index;
                    tmp_index = right_index;
                    for (right_index = handle_night[i]; right_index < right; right_index++)
                    {
                        if (seconds[right_index + 1] < seconds[tmp_index])
                        {
                            tmp_index = right_index + 1;
                        }
                    }
                    right_index = tmp_index;
                    // ampA is the peak height above the mean of its two valleys, and ampB is its
                    // height above the higher valley. For peak 10 and valleys 2 and 6: ampA = 10 -
                    // 4 = 6, and ampB = min(8, 4) = 4.
                    ampAs[i] = seconds[handle_night[i]] - (seconds[left_index] + seconds[right_index]) / 2;
                    ampBs[i] = Math.Min((seconds[handle_night[i]] - seconds[left_index]), (seconds[handle_night[i]] - seconds[right_index]));
                }
                // Only wells with at least one peak contribute, so these queues can hold fewer
                // entries than there are wells.
                max_b2Que.Enqueue(ampBs.Max());
                max_b1Que.Enqueue(ampAs.Max());
            }

        }

        /// <summary>
        /// Computes the same statistics as the queue-based overload, but for sequential use: it
        /// appends to plain lists and keeps a running maximum of the raw range through
        /// meltRawMaxDiff.
        /// </summary>
        private void ExtractInfoForMelt(IMeltAnalyzedTarget target, ref int peakCountSum, ref double meltRawMaxDiff, double[] temps, double[] intensities,
            List<double> max_b0, List<double> max_b1, List<double> max_b2)
        {
            int n = intensities.Length;
            MeltAssayAnalysisSetting assaySetting =
                    target.MeltSetting.AssaySettings.FirstOrDefault();

            if (intensities.Max() - intensities.Min() > meltRawMaxDiff)
                meltRawMaxDiff = intensities.Max() - intensities.Min();

            double[] seconds = FmmSplines(temps, intensities);
            if (CalculateConfig.IsConvexPeak)
            {
                for (int i = 0; i < seconds.Length; ++i)
                    seconds[i] = -1.0f * seconds[i];
            }
            NumericsMethods.my_loess_pre(temps, seconds, CalculateConfig.FittingParam + 0.1);
            max_b0.Add(seconds.Max());

            List<int> handle_night = new List<int>();
            int nn = 0;
            for (int i = 1; i < n - 1; i++)
            {
                if (seconds[i] > seconds[i - 1] && seconds[i] > seconds[i + 1])
                {
                    handle_night.Add(i);
                    nn++;
                }
            }
            if (nn > 0)
            {
                double[] ampAs = new double[nn];
                double[] ampBs = new double[nn];
                for (int i = 0; i < nn; i++)
                {
                    int left_index = handle_night[i];
                    int right_index = handle_night[i];
                    int left = 1;
                    int right = n - 2;
                    if (i > 0)
                    {
                        left = handle_night[i - 1];
                    }
                    if (i + 1 < nn)
                    {
                        right = handle_night[i + 1];
                    }
                    int tmp_index = left_index;
                    for (left_index = handle_night[i]; left_index > left; left_index--)
                    {
                        if (seconds[left_index - 1] < seconds[tmp_index])
                        {
                            tmp_index = left_index - 1;
                        }
                    }
                    left_index = tmp_index;
                    tmp_index = right_index;
                    for (right_index = handle_night[i]; right_index < right; right_index++)
                    {
                        if (seconds[right_index + 1] < seconds[tmp_index])
                        {
                            tmp_index = right_index + 1;
                        }
                    }
                    right_index = tmp_index;
                    ampAs[i] = seconds[handle_night[i]] - (seconds[left_index] + seconds[right_index]) / 2;
                    ampBs[i] = Math.Min((seconds[handle_night[i]] - seconds[left_index]), (seconds[handle_night[i]] - seconds[right_index]));
                }
                max_b2.Add(ampBs.Max());
                max_b1.Add(ampAs.Max());
            }

        }

        private void CalcMaxB(double[] max_b, List<double> max_b0, List<double> max_b1, List<double> max_b2)
        {
            // If no well produced a peak, or the list of maxima is empty, all three amplitudes
            // fall back to a fixed 50.
            if (max_b0.Count() == 0 || max_b1.Count() == 0 || max_b2.Count() == 0)
            {
                max_b[0] = 50;
                max_b[1] = 50;
                max_b[2] = 50;
            }
            else
            {
                max_b0.Sort();
                max_b0.Reverse();
                // Sorted in descending order, this picks the largest value when there are at most
                // 2 entries, and otherwise the second largest, which discards the single highest
                // well. For example, [9, 7, 3] gives 7. Slot max_b[3] is never written here and
                // stays 0.
                max_b[0] = max_b0.Count() <= 2 ? max_b0[0] : max_b0.Skip(1).Take(1).Average();
                max_b1.Sort();
                max_b1.Reverse();
                max_b[1] = max_b1.Count() <= 2 ? max_b1[0] : max_b1.Skip(1).Take(1).Average();
                max_b2.Sort();
                max_b2.Reverse();
                max_b[2] = max_b2.Count() <= 2 ? max_b2[0] : max_b2.Skip(1).Take(1).Average();
            }
        }

        private void ChaZhiTemp(ref double[] temps, ref double[] intensities, ref int n, double target_temp_start, double target_temp)
        {
            // A bound of 0 means "not set", as does a bound equal to the current end point.
            // Resampling happens only if at least one bound changes and the range is non-empty.
            bool tempStart_isOK = target_temp_start != 0 && target_temp_start != temps.First();
            bool tempEnd_isOK = target_temp != 0 && target_temp != temps.Last();
            if ((tempStart_isOK || tempEnd_isOK) && target_temp_start < target_temp)
            {
                double[] z = new double[n];
                double[] b = new double[n];
                double[] d = new double[n];
                CppFunction.fmm_spline(n, temps, intensities, z, b, d);

                int low_num = 0;
                for (int i = 0; i < n - 1; i++)
                { if (target_temp_start >= temps[i] && target_temp_start <= temps[i + 1]) { low_num = i; } }
                int high_num = 0;
                for (int i = 0; i < n - 1; i++)
                { if (target_temp >= temps[i] && target_temp <= temps[i + 1]) { high_num = i + 1; } }
                if (target_temp >= temps[n - 1]) high_num = n - 1;

                if (high_num > low_num)
                {
                    // The new grid is the start bound, the original points strictly between the
                    // two intervals, and the end bound. For temps 60, 61, … with start 62.5 and
                    // end 70: low_num = 2 and high_num = 11. XData is then 62.5, 63..70, 70, and
                    // Distinct reduces it to 62.5, 63..70.
                    int _n = high_num - low_num + 1;
                    double[] XData = new double[_n];
                    XData[0] = target_temp_start;
                    XData[_n - 1] = target_temp;
                    int k = 1;
                    for (int i = 1; i < _n - 1; i++)
                    {
                        XData[i] = temps[low_num + k];
                        ++k;
                    }
                    XData = XData.Distinct().ToArray();
                    _n = XData.Length;
                    double[] YData_1 = new double[_n];
                    // Evaluates the spline built from the full series at the new grid, so the
                    // cropped curve keeps the shape implied by points outside the range.
                    NumericsMethods.spline_eval_1(3, _n, XData, YData_1, n, temps, intensities, z, b, d);
                    temps = XData.ToArray(); intensities = YData_1.ToArray(); n = _n;
                }
            }
        }

        /// <summary>
        /// 是否为异常峰
        /// </summary>
        private bool IsFalsePeak(double[] intensities, double meltRawMaxDiff)
        {
            // Flags a well whose curve is almost perfectly described by the first coefficient
            // (above 0.995), or whose range is at most 4% of the largest raw range. For example,
            // with a largest range of 5000, any range of 200 or less is flagged.
            var innerCoef = FixedMoreAmp.Corr_Deter(intensities, intensities.Length);
            var innerR = innerCoef[0];
            bool singulPointFlag1 = innerR > 0.995;
            bool singulPointFlag2 = (intensities.Max() - intensities.Min()) <= meltRawMaxDiff * 0.04;
            return singulPointFlag1 || singulPointFlag2;
        }

        /// <summary>
        /// Preprocesses each well's Intensities for the target's channel. It records list position
        /// → WellIndex, so that the parallel passes can find each well's arrays by index.
        /// </summary>
        private void InitDataPreProcess(IMeltAnalyzedTarget target, double target_temp_start, double target_temp, List<double[]> tempsList, List<double[]> intensitiesList,
            Dictionary<int, int> indexWellPairsDict, int wellnum = 96)
        {
            int index = 0;
            foreach (var well in target.Wells)
            {
                {
                    ////------------数据预处理---------------//
                    var channelIndex = target.ChannelIndex;
                    double[] temps = target.MeltData.Select(x => x.ChannelTemp[channelIndex]).ToArray();
                    double[] intensities = target.MeltData.Select(x => x.Intensities[channelIndex][well.WellIndex]).ToArray();
                    int n = temps.Length;
                    DataPreProcess(ref temps, ref intensities, ref n);
                    ChaZhiTemp(ref temps, ref intensities, ref n, target_temp_start, target_temp);
                    tempsList.Add(temps); intensitiesList.Add(intensities);
                    ////------------数据预处理---------------//
                }
                indexWellPairsDict.Add(index, (int)well.WellIndex);
                index++;
            }
        }

        /// <summary>
        /// Does the same preprocessing as the overload above, but reads RawIntensities and builds
        /// no index map.
        /// </summary>
        private void InitDataPreProcess(IMeltAnalyzedTarget target, double target_temp_start, double target_temp, List<double[]> tempsList, List<double[]> intensitiesList, int wellnum = 96)
        {
            foreach (var well in target.Wells)
            {
                {
                    ////------------数据预处理---------------//
                    var channelIndex = target.ChannelIndex;
                    double[] temps = target.MeltData.Select(x => x.ChannelTemp[channelIndex]).ToArray();
                    double[] intensities = target.MeltData.Select(x => x.RawIntensities[channelIndex][well.WellIndex]).ToArray();
                    int n = temps.Length;
                    DataPreProcess(ref temps, ref intensities, ref n);
                    ChaZhiTemp(ref temps, ref intensities, ref n, target_temp_start, target_temp);
                    tempsList.Add(temps); intensitiesList.Add(intensities);
                    ////------------数据预处理---------------//
                }
            }
        }

        private void CalcuDeri(int n, double[] intensities, double[] derivative_neg, double[] derivative_neg_fit,
            ref int left_index, ref int right_index)
        {
            for (int i = 0; i < derivative_neg.Length; ++i)
            {
                // Computes the negated first difference (intensity now minus intensity next),
                // which is positive where the signal falls. The arrays have n-1 entries.
                derivative_neg[i] = intensities[i] - intensities[i + 1];
                derivative_neg_fit[i] = intensities[i] - intensities[i + 1];
            }
            // Only the copy is smoothed. MeltFitting compares the raw differences against this
            // smoothed reference.
            NumericsMethods.SupsmoFitting(derivative_neg_fit, 0.1);
            int max_index = 0;
            for (int i = 1; i < n - 1; i++)
                if (Math.Abs(derivative_neg_fit[i]) > Math.Abs(derivative_neg_fit[max_index])) max_index = i;
            // Opens a window of ±7.5% of the points around the steepest smoothed slope, clamped to
            // [0, n-2]. For example, n = 80 and a steepest slope at index 40 give indices 34..46.
            int distance = (int)(n * 0.075);
            left_index = max_index - distance >= 0 ? max_index - distance : 0;
            right_index = max_index + distance >= n - 2 ? n - 2 : max_index + distance;
        }

        private void MeltFitting(int n, double[] temps, double[] intensities)
        {
            double[] differences = new double[n - 1];
            for (int i = 0; i < differences.Length; ++i)
                differences[i] = temps[i + 1] - temps[i];
            double avgDiff = differences.Average();
            // LOESS is run on an evenly spaced temperature grid that starts at the first
            // temperature and steps by the mean spacing, rather than on the measured temperatures.
            double[] refreshTemps = new double[n];
            for (int i = 0; i < n; i++)
                refreshTemps[i] = temps[0] + avgDiff * i;
            //LOESS光滑
            double k = 0.3;
            double[] intensities_tmp = intensities.ToArray();
            NumericsMethods.my_loess_pre(refreshTemps, intensities_tmp, k);
            double[] derivative_neg = new double[n - 1];
            double[] derivative_neg_fit = new double[n - 1];
            int left_index = 0;
            int right_index = 0;
            CalcuDeri(n, intensities_tmp, derivative_neg, derivative_neg_fit, ref left_index, ref right_index);

            // Re-smooths a copy of the original intensities with a new span and copies the result
            // into the working array, so each attempt starts from unsmoothed data.
            Action<double[], double[], double, double[]> DataProcess = (_temp, _inten, _k, _inten_tmp) =>
            {
                double[] inten_copy = _inten.ToArray();
                NumericsMethods.my_loess_pre(_temp, inten_copy, _k);
                for (int i = 0; i < inten_copy.Length; ++i)
                    _inten_tmp[i] = inten_copy[i];
            };

            // Counts sign changes of the residual (difference minus smoothed reference) inside the
            // peak window. Four or fewer ends the loop. Otherwise the span grows by 0.2, giving
            // 0.3, 0.5, 0.7, and a final 0.9 that is applied without another check. The reference
            // is not recomputed between attempts.
            for (int m = 0; m < 3; ++m)
            {
                if (m > 0)
                {
                    for (int i = 0; i < derivative_neg.Length; ++i)
                        derivative_neg[i] = intensities_tmp[i] - intensities_tmp[i + 1];
                }
                double[] temp_derivative_neg = new double[right_index - left_index + 1];
                for (int i = left_index; i <= right_index; i++)
                    temp_derivative_neg[i - left_index] = derivative_neg[i] - derivative_neg_fit[i];
                int sign_change_num = 0;
                for (int i = 0; i < temp_derivative_neg.Length - 1; i++)
                    if (temp_derivative_neg[i] * temp_derivative_neg[i + 1] < 0)
                        sign_change_num++;
                if (sign_change_num <= 4)
                    break;
                k += 0.2;
                DataProcess(refreshTemps, intensities, k, intensities_tmp);
            }
            // Writes the result back into the caller's array. In Execute this is the array stored
            // in intensitiesList, so the second pass sees the smoothed data.
            for (int i = 0; i < n; ++i) intensities[i] = intensities_tmp[i];
        }

        /// <summary>
        /// Requires at least one well, because taking the maximum of an empty queue throws. The
        /// per-well arrays are shared by index between the two parallel passes, and the first pass
        /// must finish before max_b can be built.
        /// </summary>
        public void Execute(IMeltAnalyzedTarget target, double target_temp_start, double target_temp, int wellnum = 96)
        {
            MeltAssayAnalysisSetting assaySetting =
                    target.MeltSetting.AssaySettings.FirstOrDefault();

            //------------数据预处理---------------//
            List<double[]> tempsList = new List<double[]>();
            List<double[]> intensitiesList = new List<double[]>();
            Dictionary<int, int> indexWellPairsDict = new Dictionary<int, int>();
            InitDataPreProcess(target, target_temp_start, target_temp, tempsList, intensitiesList, indexWellPairsDict, wellnum);
            var max_b0Que = new ConcurrentQueue<double>(); var max_b1Que = new ConcurrentQueue<double>(); var max_b2Que = new ConcurrentQueue<double>();
            var meltRawMaxDiffQue = new ConcurrentQueue<double>();

            // The first pass only appends to concurrent queues, so the order in which wells run
            // does not matter, but each queue holds its values in completion order.
            Parallel.ForEach(indexWellPairsDict, itemDict =>
            {
                int index = itemDict.Key;
                var channelIndex = target.ChannelIndex;
                double[] temps = tempsList[index]; double[] intensities = intensitiesList[index];
                int n = temps.Length;
                ////------------MeltFitting---------------//
                if (CalculateConfig.IsMeltFitting) MeltFitting(n, temps, intensities);


                //-------------------------找峰------------------//
                ExtractInfoForMelt(target, temps, intensities, meltRawMaxDiffQue, max_b0Que, max_b1Que, max_b2Que);
                //-------------------------找峰------------------//
            });

            var max_b0 = max_b0Que.ToList(); var max_b1 = max_b1Que.ToList(); var max_b2 = max_b2Que.ToList();
            // The largest raw range across all wells is computed here, but this pass does not use
            // it.
            var meltRawMaxDiff = meltRawMaxDiffQue.Max();

            // Holds the pooled rate maximum, the mean-valley amplitude and the higher-valley
            // amplitude. The fitting routine uses them as scale references for every well.
            double[] max_b = new double[4];

            CalcMaxB(max_b, max_b0, max_b1, max_b2);
            //-------曲线拟合-------//
            ConcurrentDictionary<int, MeltWcResult> MeltWcResultQue = new ConcurrentDictionary<int, MeltWcResult>();
            Parallel.ForEach(indexWellPairsDict, itemDict =>
            {
                int index = itemDict.Key;
                // The well's WellIndex is truncated to a short for the result.
                short sequentialIndex = (short)itemDict.Value;
                var channelIndex = target.ChannelIndex;
                double[] temps = tempsList[index]; double[] intensities = intensitiesList[index];
                int n = temps.Length;
                AnalyzedWell well = target.Wells[index];
                var result = new MeltWcResult(channelIndex, sequentialIndex)
                {
                    Intensities = intensities.ToArray(),
                    StartTemp = temps[0],
                    EndTemp = temps[temps.Length - 1]
                };

                if (target.Logger.IsDebugEnabled)
                {
                    target.Logger.Debug("WellIndex={0},ChannelIndex={1},temps={2}", sequentialIndex, channelIndex, string.Join(",", temps));
                    target.Logger.Debug("WellIndex={0},ChannelIndex={1},intensities={2}", sequentialIndex, channelIndex, string.Join(",", intensities));
                }

                // Looks up the setting by assay and experiment type, unlike the first entry used
                // at the top of this method. A null result leads DoFitting to use the empty
                // control parameters.
                DoFitting(temps, intensities, result, target.MeltSetting.AssaySettings.Find(target.Assay, target.ExperimentType), max_b);
                for (int i = 0; i < 2; ++i)
                {
                    // Smooths only the stored copy of the intensities, twice, after the fit has
                    // run on the unsmoothed array.
                    CurveSmoothFitting.Fitting(result.Intensities);
                }
                MeltWcResultQue.TryAdd(index, result);
            });
            // Results finish in arbitrary order, so they are sorted by list index to match the
            // order of target.Wells before being appended.
            var list = MeltWcResultQue.OrderBy(objDic => objDic.Key).Select(objDic => objDic.Value);
            var list1 = list.ToList();
            foreach (var item in list1)
                target.MeltResult.WcResults.Add(item);
        }
    }
}
