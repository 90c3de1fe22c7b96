/*
 * Provides the steps shared by HRMAnalysisAlgorithm and HRMDifferenceAlgorithm: choose the melt
 * stage, take its calibrated readings, turn them into per-well curves sorted by temperature, fill
 * default pre- and post-melt regions, normalize against them, and build difference curves against
 * a reference well. Callers use them in that order. ReadCurves' temperatures feed PrepareSetting
 * and Align, and the signal wells from Align decide which wells are genotyped and which get a
 * difference curve. PrepareSetting writes into the experiment's settings, so an analysis changes
 * stored settings as well as results.
 */
namespace Qualero.LineGene.Algorithms.HRM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Algorithms.Commons;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个检测在 HRM 阶段的熔解曲线: 温度升序, 每孔一条荧光.
    /// </summary>
    internal class HRMAssayCurves
    {
        /// <summary>
        /// Intensities starts empty; ReadCurves adds one array per well, each the same length as
        /// temps.
        /// </summary>
        public HRMAssayCurves(double[] temps)
        {
            Temps = temps;
            Intensities = new Dictionary<int, double[]>();
        }

        public double[] Temps { get; private set; }

        /// <summary>
        /// 孔序号 → 荧光 (与 <see cref="Temps"/> 同序).
        /// </summary>
        public Dictionary<int, double[]> Intensities { get; private set; }
    }

    /// <summary>
    /// HRM 分析与差异曲线共用的计算: 取数、区域、归一化与参考孔.
    /// </summary>
    internal static class HRMCurveHelper
    {
        /// <summary>
        /// 未设置区域时, 预熔解与后熔解区域各占温度范围的比例.
        /// </summary>
        public const double DefaultRegionFraction = 0.1;

        /// <summary>
        /// 熔解信号: 预熔解均值 - 后熔解均值至少为预熔解均值的 5 %.
        /// </summary>
        public const double MinDropOfLevel = 0.05;

        /// <summary>
        /// 熔解信号: 下降幅度至少为检测内有信号各孔下降幅度中位数的 20 %.
        /// </summary>
        public const double MinDropOfMedian = 0.2;

        /// <summary>
        /// HRM 阶段: 设置的 HRMUsedStageIndex 是熔解阶段时用它, 否则用熔解分析的阶段, 再否则用第一个熔解阶段;
        /// 没有熔解阶段时为 -1.
        /// </summary>
        public static int GetStageIndex(Experiment exper)
        {
            RunStageCollection stages = exper.Program.Stages;
            // The HRM setting takes priority over the melt setting; an index that is out of range
            // or points at a non-melt stage is skipped, not treated as an error.
            int[] candidates = { exper.Analysis.Setting.HRMSetting.HRMUsedStageIndex, exper.Analysis.Setting.MeltSetting.UsedStageIndex };
            foreach (int index in candidates)
            {
                if (index >= 0 && index < stages.Count && stages[index].StageType == RunStageType.Dissociation)
                    return index;
            }
            for (int i = 0; i < stages.Count; i++)
            {
                if (stages[i].StageType == RunStageType.Dissociation)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// HRM 阶段的荧光, 与熔解分析一样先校准 (副本, 原始荧光不变).
        /// </summary>
        public static RawFlrData[] GetStageData(Experiment exper, int stageIndex)
        {
            // Calibration covers the whole experiment; only the readings of the chosen stage are
            // kept.
            return new CalibrationAlg().Calibrate(exper, CalibrationDataType.Intensity)
                .Where(x => x.StageIndex == stageIndex)
                .ToArray();
        }

        /// <summary>
        /// 一个通道上若干孔的曲线, 按温度升序.
        /// </summary>
        public static HRMAssayCurves ReadCurves(RawFlrData[] stageData, int channelIndex, IEnumerable<int> wellIndexes)
        {
            // Readings are sorted by the temperature GetTemp gives for this channel; OrderBy is
            // stable, so readings at equal temperatures keep their order.
            RawFlrData[] sorted = stageData.OrderBy(x => x.GetTemp(channelIndex)).ToArray();
            HRMAssayCurves curves = new HRMAssayCurves(sorted.Select(x => x.GetTemp(channelIndex)).ToArray());
            foreach (int well in wellIndexes)
            {
                // Intensities is indexed [channel][well], and every curve follows the sorted
                // order, so curve[i] pairs with Temps[i].
                curves.Intensities[well] = sorted.Select(x => x.Intensities[channelIndex][well]).ToArray();
            }
            return curves;
        }

        /// <summary>
        /// 找检测的 HRM 设置, 没有时新建并加入设置. 区域未设置 (起止都为 0) 时取温度范围的前、后 10 % 并写回.
        /// 设置随后用于计算, 因此标记为已使用 (<see cref="HRMAssayAnalysisSetting.Used"/>).
        /// </summary>
        public static HRMAssayAnalysisSetting PrepareSetting(Experiment exper, Assay assay, double[] temps)
        {
            HRMAnalysisSetting hrmSetting = exper.Analysis.Setting.HRMSetting;
            if (hrmSetting.HRMAssaySettings == null)
                hrmSetting.HRMAssaySettings = new HRMAssayAnalysisSettingCollection();

            // The lookup matches on detector name and channel, not on the Assay object.
            HRMAssayAnalysisSetting setting = hrmSetting.HRMAssaySettings
                .FirstOrDefault(x => x.DetectorName == assay.Detector.Name && x.ChannelIndex == assay.ChannelIndex);
            if (setting == null)
            {
                setting = new HRMAssayAnalysisSetting
                {
                    DetectorName = assay.Detector.Name,
                    ChannelIndex = assay.ChannelIndex,
                    AssayName = assay.Name,
                    Assay = assay,
                };
                hrmSetting.HRMAssaySettings.Add(setting);
            }

            // temps is ascending, so First and Last are the range ends; both callers return early
            // on fewer than two readings. For example, 65 to 95 °C gives span 3, a pre-melt region
            // of 65–68 and a post-melt region of 92–95.
            double min = temps.First();
            double max = temps.Last();
            double span = (max - min) * DefaultRegionFraction;
            // Both ends at 0 mean the region is unset. A set region is kept as it is, even if it
            // lies outside this run's temperatures; GetRegionIndexes then falls back to the
            // nearest point.
            if (setting.PreMeltStart == 0 && setting.PreMeltStop == 0)
            {
                setting.PreMeltStart = min;
                setting.PreMeltStop = min + span;
            }
            if (setting.PostMeltStart == 0 && setting.PostMeltStop == 0)
            {
                setting.PostMeltStart = max - span;
                setting.PostMeltStop = max;
            }
            setting.Used = true;
            return setting;
        }

        /// <summary>
        /// 按区域归一化各孔曲线: y = 100 * (F - 后熔解均值) / (预熔解均值 - 后熔解均值).
        /// 没有熔解信号的孔 (见 <see cref="MinDropOfLevel"/>, <see cref="MinDropOfMedian"/>) 为全 0, 不在返回的有信号孔中.
        /// </summary>
        /// <returns>孔序号 → 归一化荧光.</returns>
        public static Dictionary<int, double[]> Align(HRMAssayCurves curves, HRMAssayAnalysisSetting setting, out HashSet<int> signalWells)
        {
            double[] temps = curves.Temps;
            // Each region yields at least one index, so the averages below never run on an empty
            // set.
            int[] pre = GetRegionIndexes(temps, setting.PreMeltStart, setting.PreMeltStop);
            int[] post = GetRegionIndexes(temps, setting.PostMeltStart, setting.PostMeltStop);

            Dictionary<int, double> preMeans = new Dictionary<int, double>();
            Dictionary<int, double> drops = new Dictionary<int, double>();
            foreach (KeyValuePair<int, double[]> pair in curves.Intensities)
            {
                // drop is the pre-melt level minus the post-melt level and is positive when
                // fluorescence falls across the melt.
                double preMean = pre.Average(i => pair.Value[i]);
                double postMean = post.Average(i => pair.Value[i]);
                preMeans[pair.Key] = preMean;
                drops[pair.Key] = preMean - postMean;
            }

            // The signal test has two steps. For example, with preMean 500 and drops 200, 180 and
            // 30, all three pass the 25 limit; the median is 180, 20 % of it is 36, so the well
            // with drop 30 is dropped.
            List<int> candidates = drops.Keys.Where(w => drops[w] > MinDropOfLevel * Math.Abs(preMeans[w])).ToList();
            // With no candidates Median returns 0, and the set below is empty anyway.
            double medianDrop = Median(candidates.Select(w => drops[w]));
            signalWells = new HashSet<int>(candidates.Where(w => drops[w] >= MinDropOfMedian * medianDrop));

            Dictionary<int, double[]> aligned = new Dictionary<int, double[]>();
            foreach (KeyValuePair<int, double[]> pair in curves.Intensities)
            {
                double[] y = new double[temps.Length];
                if (signalWells.Contains(pair.Key))
                {
                    // postMean is recovered as preMean - drop. For a signal well drop exceeded 5 %
                    // of |preMean|, so it is strictly positive and never divides by zero. For
                    // example, pre 500 and post 300 map F = 400 to 50.
                    double postMean = preMeans[pair.Key] - drops[pair.Key];
                    double scale = 100.0 / drops[pair.Key];
                    for (int i = 0; i < y.Length; i++)
                        y[i] = (pair.Value[i] - postMean) * scale;
                }
                // Every well that was read gets an entry; wells without signal keep the zero
                // array.
                aligned[pair.Key] = y;
            }
            return aligned;
        }

        /// <summary>
        /// 区域 [start, stop] 内的点; 区域内没有点时取离区域中点最近的一点.
        /// </summary>
        private static int[] GetRegionIndexes(double[] temps, double start, double stop)
        {
            // start and stop may come in either order.
            double low = Math.Min(start, stop);
            double high = Math.Max(start, stop);
            int[] indexes = Enumerable.Range(0, temps.Length).Where(i => temps[i] >= low && temps[i] <= high).ToArray();
            if (indexes.Length > 0)
                return indexes;
            double middle = (low + high) / 2;
            // Stable OrderBy gives ties to the lower index; temps must not be empty.
            int nearest = Enumerable.Range(0, temps.Length).OrderBy(i => Math.Abs(temps[i] - middle)).First();
            return new[] { nearest };
        }

        /// <summary>
        /// 重算差异曲线. 参考孔: 设置的参考孔有信号时用它; 否则在有信号的孔中取最常见的基因型
        /// (个数相同时优先 Homozygote1; 都未分型时取全部有信号的孔), 用其中离该组平均曲线最近的一孔.
        /// 有信号的孔的差异 = 归一化荧光 - 参考孔的归一化荧光, 其余为 null.
        /// </summary>
        public static void CalculateDifference(HRMAssayResult assayResult, HashSet<int> signalWells, int referenceWellIndex)
        {
            List<HRMWcResult> withSignal = assayResult.HRMWcResults.Where(x => signalWells.Contains(x.WellIndex)).ToList();
            // The set reference well is used only if it has signal.
            HRMWcResult reference = withSignal.FirstOrDefault(x => x.WellIndex == referenceWellIndex);
            if (reference == null && withSignal.Count > 0)
            {
                // For example, 4 Homozygote2, 4 Homozygote1 and 2 Heterozygote wells pick the
                // Homozygote1 group.
                List<HRMWcResult> group = withSignal
                    .Where(x => x.Genotype != SnpGenotype.None && x.Genotype != SnpGenotype.Undetermined)
                    .GroupBy(x => x.Genotype)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key == SnpGenotype.Homozygote1 ? 0 : 1)
                    .Select(g => g.ToList())
                    .FirstOrDefault() ?? withSignal;
                reference = NearestToMean(group);
            }

            foreach (HRMWcResult wc in assayResult.HRMWcResults)
            {
                // With no signal wells there is no reference, so every difference is null.
                if (reference == null || !signalWells.Contains(wc.WellIndex))
                {
                    wc.DifferenceData = null;
                    continue;
                }
                double[] refData = reference.AlignedData;
                // All aligned arrays have the temps length, so index i lines up across wells.
                wc.DifferenceData = wc.AlignedData.Select((y, i) => y - refData[i]).ToArray();
            }
        }

        /// <summary>
        /// 离组内平均曲线 (平方差之和) 最近的一孔.
        /// </summary>
        private static HRMWcResult NearestToMean(IList<HRMWcResult> group)
        {
            // group is never empty here: either withSignal has wells, or the group comes from
            // GroupBy, which yields no empty groups.
            int n = group[0].AlignedData.Length;
            double[] mean = new double[n];
            foreach (HRMWcResult wc in group)
            {
                for (int i = 0; i < n; i++)
                    mean[i] += wc.AlignedData[i] / group.Count;
            }
            // Among equal distances, the earliest well in group order wins.
            return group.OrderBy(wc => wc.AlignedData.Select((y, i) => (y - mean[i]) * (y - mean[i])).Sum()).First();
        }

        private static double Median(IEnumerable<double> values)
        {
            double[] sorted = values.OrderBy(x => x).ToArray();
            if (sorted.Length == 0)
                return 0;
            int middle = sorted.Length / 2;
            // An even count averages the two middle values, e.g. {1, 3, 5, 7} gives 4.
            return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }
    }
}
