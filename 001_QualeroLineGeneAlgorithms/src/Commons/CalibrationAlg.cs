/*
 * Builds a calibrated copy of an experiment's raw fluorescence by applying up to three steps in a
 * fixed order. Well-proportion correction runs when it is enabled and has data. Crosstalk
 * correction runs when it is enabled. Passive-reference normalization runs when a reference dye is
 * named. Each step edits the same cloned collection and then records which channels it changed in
 * each sampling's IsCalibrated flags. Later steps therefore work on data the earlier steps have
 * already corrected.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 荧光校准: 在原始荧光的副本上依次做孔间比例校正、串扰校正与被动参考归一化,
    /// 实验的原始荧光不变.
    /// </summary>
    public class CalibrationAlg
    {
        public IEnumerable<RawFlrData> Calibrate(Experiment exper, CalibrationDataType dataType)
        {
            // Deep-cloning every sampling is what keeps exper.RawData unchanged, because every
            // later step writes into these objects.
            RawFlrDataCollection flrs = new RawFlrDataCollection(exper.RawData.Select(x => x.DeepClone()));
            if (flrs.Count == 0)
                return flrs;

            int channelCount = exper.GetValidChannelCount();

            if (exper.Calibration.FlrProportionEnabled && exper.Calibration.FlrProportion != null)
            {
                new FlrProportionCaliAlg().Calibrate(flrs, exper);
                // Marks all valid channels 0..channelCount-1, whether or not an assay uses them.
                MarkCalibrated(flrs, Enumerable.Range(0, channelCount));
            }

            if (exper.Calibration.CrosstalkEnabled)
            {
                new CrosstalkCaliAlg().Calibrate(flrs, exper, dataType);
                // Crosstalk marks only the channels used by assays on the plate.
                MarkCalibrated(flrs, exper.Plate.GetUsedAssays().Select(x => (int)x.ChannelIndex));
            }

            if (!string.IsNullOrEmpty(exper.Properties.PassiveReferenceDyeName))
                NormalizeByPassiveReference(flrs, exper);

            return flrs;
        }

        /// <summary>
        /// 每孔每次采样的荧光乘以 (该孔被动参考荧光的平均值 / 本次采样的被动参考荧光),
        /// 抵消加样量与光路的波动, 并保持原来的荧光量级.
        /// </summary>
        private static void NormalizeByPassiveReference(RawFlrDataCollection flrs, Experiment exper)
        {
            // The dye lookup is treated as 1-based, so a returned value of 0 or less leaves
            // refChannel negative and normalization is skipped.
            int refChannel = exper.Dyes.GetChannelByDye(exper.Properties.PassiveReferenceDyeName) - 1;
            if (refChannel < 0)
                return;

            // The reference channel is excluded so it keeps its raw values and can serve as the
            // divisor for every sampling.
            var channels = exper.Plate.GetUsedAssays().Select(x => (int)x.ChannelIndex).Where(x => x != refChannel).Distinct().ToArray();
            for (int well = 0; well < exper.GetWellCount(); well++)
            {
                // Example: reference readings 100, 80 and 120 in one well give a mean of 100. A
                // sampling with reference 80 and signal 400 becomes 400 × 100 / 80 = 500.
                double meanRef = flrs.Average(x => x.Intensities[refChannel][well]);
                // A well with no positive mean is left as is, and so is any single sampling with a
                // non-positive reference, to avoid dividing by zero.
                if (meanRef <= 0)
                    continue;
                foreach (var flr in flrs)
                {
                    double reference = flr.Intensities[refChannel][well];
                    if (reference <= 0)
                        continue;
                    foreach (int ch in channels)
                        flr.Intensities[ch][well] = flr.Intensities[ch][well] * meanRef / reference;
                }
            }
            MarkCalibrated(flrs, channels);
        }

        private static void MarkCalibrated(IEnumerable<RawFlrData> flrs, IEnumerable<int> channels)
        {
            foreach (var flr in flrs)
            {
                // The flags array is created on first use, with one slot per channel; flags set by
                // earlier steps are kept.
                if (flr.IsCalibrated == null)
                    flr.IsCalibrated = new bool[flr.Intensities.Length];
                foreach (int ch in channels)
                    flr.IsCalibrated[ch] = true;
            }
        }
    }
}
