/*
 * Removes spectral crosstalk between dye channels from raw fluorescence readings, well by well,
 * and then lifts each corrected channel so that no value sits below a small floor. _Calibrate sets
 * the experiment, clears the per-run caches and takes a deep snapshot of the readings. For each
 * well with tasks it gathers the dyes in use and solves a per-reading crosstalk matrix in
 * _Calibrate_new, falling back to pairwise subtraction when a matrix is singular, and then runs
 * CrossMinPadding. Crosstalk corrections read source intensities from the snapshot and write into
 * the caller's readings in place. GetDyeCrosstalkInfo builds coefficient data on demand, caches
 * it, and needs exper to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

using MathNet.Numerics.LinearAlgebra.Double;

namespace Qualero.LineGene.Algorithms.Commons
{
    public class CrosstalkCaliAlg
    {
        /// <summary>
        /// Experiment of the current run. _Calibrate sets it and the helpers read it.
        /// </summary>
        Experiment exper;
        static ILogger log = LogManager.Default.GetLogger("Analyze");
        /// <summary>
        /// Reset at the start of each _Calibrate, so cached coefficients last for one run only.
        /// </summary>
        private Dictionary<string, DyeCrosstalkInfo> _crosstalkDyes; //  Key: DyeName, Value:DyeCrosstalkInfo        

        /// <summary>
        /// Built on first lookup from the experiment's crosstalk gains. _Calibrate resets it to
        /// null so that a new experiment's gains are picked up.
        /// </summary>
        private CrosstalkGains _crosstalkGains;

        //Find cross talk specified dye coe.
        private DyeCrosstalkInfo GetDyeCrosstalkInfo(DyeCoe dyeCoe)
        {
            if (_crosstalkGains == null)
                _crosstalkGains = new CrosstalkGains(exper.Calibration.Crosstalk.Gains);

            DyeCrosstalkInfo dyeCrosstalkInfo = null;
            // A miss leaves dyeCrosstalkInfo null, which triggers creation below. One entry is
            // cached per dye name.
            _crosstalkDyes.TryGetValue(dyeCoe.DyeName, out dyeCrosstalkInfo);

            if (dyeCrosstalkInfo == null)
            {
                // Channels are numbered from 1, so subtracting 1 gives the zero-based index used
                // by the Intensities arrays.
                int channelIndex = exper.Dyes.GetChannelByDye(dyeCoe.DyeName) - 1;
                dyeCrosstalkInfo = new DyeCrosstalkInfo(dyeCoe, channelIndex, _crosstalkGains, exper.GainSetting);
                _crosstalkDyes.Add(dyeCoe.DyeName, dyeCrosstalkInfo);
            }

            return dyeCrosstalkInfo;
        }

        /// <summary>
        /// Public entry point that passes its arguments straight to _Calibrate. The readings in
        /// flrs are modified in place.
        /// </summary>
        public void Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper, CalibrationDataType dataType)
        {
            _Calibrate(flrs, exper, dataType);            
        }

        public void _Calibrate(IEnumerable<RawFlrData> flrs, Experiment exper, CalibrationDataType dataType)
        {
            _crosstalkDyes = new Dictionary<string, DyeCrosstalkInfo>();
            _crosstalkGains = null;
            this.exper = exper;
            // Deep copies keep the uncorrected intensities. Correcting one channel in place must
            // not change the source values used for other channels.
            RawFlrData[] oldFlrs = flrs.Select(x => x.DeepClone()).ToArray();
            
            Dye passiveReferenceDye = null;
            if (!string.IsNullOrEmpty(exper.Properties.PassiveReferenceDyeName))//被动参考染料
            {
                // First throws InvalidOperationException if the named reference dye is not among
                // the experiment's dyes.
                passiveReferenceDye = exper.Dyes.First(x => x.Name == exper.Properties.PassiveReferenceDyeName);
            }

            foreach (var well in exper.Plate.Wells)
            {
                // Wells without tasks are left neither corrected nor padded.
                if (well.Tasks.Count == 0)
                    continue;

                List<Dye> dyes = well.Tasks.SelectMany(task => task.Assays.Select(assay => assay.Dye)).ToList();
                // The passive reference dye joins the well's dyes only when no assay dye already
                // uses its channel.
                if (passiveReferenceDye != null && !dyes.Any(x => x.Channel == passiveReferenceDye.Channel))
                    dyes.Add(passiveReferenceDye);

                _Calibrate_new(well.WellIndex, dyes, oldFlrs, flrs);

                int count = 0;
                // count is the length of the first Ct intensity series, or 0 when there is none.
                if (exper.Analysis.CtData.Intensities.Count() > 0)
                    count = exper.Analysis.CtData.Intensities.FirstOrDefault().Value.Length;
                CrossMinPadding(well.WellIndex, dyes, flrs, 0.01, count, dataType);
            }
        }

        //防止扣串扰后 拟合时出现负值情况 给米氏拟合稳定性带来影响
        //目前保证4参数的拟合比较成功,普通荧光值下降应该大于100倍以上才有可能会有负值情况
        //另外用负值做S曲线分析 拟合效果不好
        private void CrossMinPadding(int wellIndex, List<Dye> dyes, IEnumerable<RawFlrData> flrs, double min_value, int quan_count, CalibrationDataType dataType)
        {
            // Each dye's channel in this well is handled as one series across all readings, in the
            // order that flrs enumerates them.
            foreach (var dye in dyes)
            {
                int chaIndex = dye.Channel - 1;
                int count = flrs.Count();
                double[] intensities = new double[count];
                int fi = 0;
                foreach (var flr in flrs)
                {
                    intensities[fi] = flr.Intensities[chaIndex][wellIndex];
                    fi++;
                }

                // A first reading more than twice the magnitude of the second is replaced by
                // linear extrapolation from readings two and three. This needs at least four
                // readings. Example: 50, 10, 12, 13 gives 2*10-12 = 8.
                if (intensities.Length > 3 && Math.Abs(intensities[0]) > Math.Abs(intensities[1]) * 2)
                {
                    double general_pad = 2 * intensities[1] - intensities[2];
                    flrs.First().Intensities[chaIndex][wellIndex] = general_pad;
                    intensities[0] = general_pad;
                }

                //修正荧光数据

                double min_num = intensities.Min();
                // This shift moves the minimum to exactly min_value. Example: a minimum of -3 with
                // min_value 0.01 gives 3.01, so every reading rises by 3.01 and the lowest becomes
                // 0.01.
                double pad_value = -1 * min_num + min_value;
                // A series already at or above min_value is left unchanged.
                if (min_num < min_value)
                {
                    foreach (var flr in flrs)
                        flr.Intensities[chaIndex][wellIndex] += pad_value;
                }

            }
        }

        /// <summary>
        /// Pairwise correction: each dye with coefficients has its estimated crosstalk subtracted
        /// from every other used channel, one reading at a time, using snapshot source intensities.
        /// Each source dye is handled on its own, without the joint matrix solve.
        /// </summary>
        private void _Calibrate_old(int wellIndex, IEnumerable<Dye> dyes, RawFlrData[] oldFlrs, IEnumerable<RawFlrData> newFlrs)
        {
            int[] dyeChannelIndexes = dyes.Select(x => x.Channel - 1).ToArray();
            
            foreach (var srcDye in dyes)
            {
                DyeCoe dyeCoe = exper.Calibration.Crosstalk.DyeCoes.FirstOrDefault(x => x.DyeName == srcDye.Name);
                if (dyeCoe == null)
                    continue;

                byte srcChannelGain = exper.Calibration.Gain.Gains[srcDye.Channel - 1];
                DyeCrosstalkInfo dyeCrosstalkInfo = GetDyeCrosstalkInfo(dyeCoe);

                foreach (var destChannelIndex in dyeChannelIndexes)
                {
                    if (this.exper.GainSetting.CrosstalkFlag == CrosstalkCoe.oneCrosstalk)//自动选择一个增益，并且A,C同时出现时不做串扰修正
                    {
                        int index = srcDye.Channel - 1;
                        // Indexes are zero-based, so this skips crosstalk between the second and
                        // third channels in either direction.
                        if ((index == 1 && destChannelIndex == 2) || (index == 2 && destChannelIndex == 1))
                            continue;
                    }

                    // A dye does not correct its own channel.
                    if (destChannelIndex == srcDye.Channel - 1)
                        continue;


                    if (log.IsDebugEnabled)
                    {
                        log.Debug("remove crosstalk wellIndex={0},channelIndex={1},crosstalkDye={2}",
                        wellIndex, destChannelIndex, dyeCrosstalkInfo.SrcCoe.DyeName);

                        log.Debug("修正前:{0}",
                        string.Join(",", newFlrs.Select(x => Math.Round(x.Intensities[destChannelIndex][wellIndex], 1).ToString())));
                    }

                    byte destChannelGain = exper.Calibration.Gain.Gains[destChannelIndex];

                    int i = 0;
                    foreach (var flr in newFlrs)
                    {
                        // oldFlrs and newFlrs are walked in step by position i, so both must list
                        // readings in the same order.
                        double srcIntensity = oldFlrs[i].Intensities[srcDye.Channel - 1][wellIndex];

                        // The source intensity is first rescaled by GetGainZoom for the source and
                        // destination gains. It is then turned into a crosstalk amount at the
                        // destination channel and the reading's temperature.
                        double srcIntensityZoom = srcIntensity * dyeCrosstalkInfo.Gains.GetGainZoom(srcDye.Channel - 1, destChannelGain, srcChannelGain, exper.GainSetting);

                        double crosstalkIntensity = dyeCrosstalkInfo.GetCrosstalkIntensity(srcIntensityZoom, destChannelIndex, destChannelGain, flr.Temp);                
                        flr.Intensities[destChannelIndex][wellIndex] -= crosstalkIntensity;

                        i++;
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("修正后:{0}",
                        string.Join(",", newFlrs.Select(x => Math.Round(x.Intensities[destChannelIndex][wellIndex], 1).ToString())));
                    }
                }

            }
        }


        /// <summary>
        /// Copies the block that starts at (row_index, column_index), clipped to the source bounds.
        /// Example: from a 4x4 matrix, row_index 2 with row_count 5 yields 2 rows.
        /// </summary>
        private MathNet.Numerics.LinearAlgebra.Double.DenseMatrix SubMatrix(MathNet.Numerics.LinearAlgebra.Double.DenseMatrix mat_resou, int row_index, int row_count, int column_index, int column_count)
        {
            var matrix = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(Math.Min(row_count, (mat_resou.RowCount - row_index)), Math.Min(column_count, (mat_resou.ColumnCount - column_index)), 0);
            for (int r = row_index; r < row_index + row_count && r < mat_resou.RowCount; r++)
                for (int c = column_index; c < column_index + column_count && c < mat_resou.ColumnCount; c++)
                {
                    matrix[r - row_index, c - column_index] = mat_resou[r, c];
                }

            return matrix;
        }

        /// <summary>
        /// Solves for crosstalk-free intensities reading by reading. Column i holds source dye i
        /// and row j holds destination channel j, with 1 on the diagonal, the dye's k value off it,
        /// and 0 for dyes without coefficients. Multiplying the inverse by the observed snapshot
        /// vector gives corrected values. Results are written back only if each reading's matrix
        /// was invertible; otherwise the pairwise path at the end runs.
        /// </summary>
        private void _Calibrate_new(int wellIndex, IEnumerable<Dye> dyes, RawFlrData[] oldFlrs, IEnumerable<RawFlrData> newFlrs)
        {
            int[] usedChannelIndexes = dyes.Select(x => x.Channel - 1).ToArray();
            bool is_sum = false;
            // Sorting fixes rows and columns to ascending channel order, whatever order the dyes
            // arrive in.
            Array.Sort(usedChannelIndexes);
            int dyeCount = dyes.Count();  //使用染料的个数           
            DenseMatrix matrix_crosstalk = new DenseMatrix(dyeCount);
            List<double> newPointArr = new List<double>();
            double[] intensityArr = new double[dyes.Count()];
            int k = 0;
            // With a single dye there is no other channel to correct.
            if (dyes.Count() < 2)
                return;


            int flrIndex = 0;
            foreach (var flr in newFlrs)
            {
                // The matrix is rebuilt for every reading because the k values take that reading's
                // temperature.
                matrix_crosstalk.Clear();
                for (int i = 0; i < dyes.Count(); i++)
                {
                    // If two dyes share a channel, this picks the same dye for both positions and
                    // gives two equal columns. The rank check then fails and the pairwise path
                    // runs.
                    Dye srcDye = dyes.FirstOrDefault(x => x.Channel == usedChannelIndexes[i] + 1);
                    intensityArr[i] = oldFlrs[flrIndex].Intensities[srcDye.Channel - 1][wellIndex];
                    DyeCoe dyeCoe = exper.Calibration.Crosstalk.DyeCoes.FirstOrDefault(x => x.DyeName == srcDye.Name);

                    for (int j = 0; j < usedChannelIndexes.Count(); j++)
                    {
                        int destChannelIndex = usedChannelIndexes[j];
                        int srcChannelIndex = srcDye.Channel - 1;
                        if (destChannelIndex == srcChannelIndex)
                        {
                            matrix_crosstalk[j, i] = 1;
                        }
                        else
                        {
                            if (dyeCoe == null)
                            {
                                matrix_crosstalk[j, i] = 0;//将没有校正系数的染料的串扰校正系数设置为0
                            }
                            else
                            {
                                DyeCrosstalkInfo dyeCrosstalkInfo = GetDyeCrosstalkInfo(dyeCoe);
                                byte srcChannelGainTemp = exper.Calibration.Gain.Gains[srcChannelIndex];
                                byte destChannelGainTemp = exper.Calibration.Gain.Gains[destChannelIndex];

                                matrix_crosstalk[j, i] = dyeCrosstalkInfo.GetCrosstalkKvalue(destChannelIndex, srcChannelGainTemp, destChannelGainTemp, flr.Temp);
                            }
                        }
                    }
                }
                if (is_sum && dyeCount == 6)
                {
                    for (int i = 0; i < dyeCount - 2; i++)
                    {
                        matrix_crosstalk[i, dyeCount - 2] = 0;
                        matrix_crosstalk[i, dyeCount - 1] = 0;
                        matrix_crosstalk[dyeCount - 2, i] = 0;
                        matrix_crosstalk[dyeCount - 1, i] = 0;
                    }
                    for (int i = 2; i < dyeCount - 2; i++)
                    {
                        matrix_crosstalk[0, i] = 0;
                        matrix_crosstalk[i, 0] = 0;
                    }
                }
                // Full rank means the matrix can be inverted. A single singular matrix stops the
                // solve for all readings of this well.
                if (matrix_crosstalk.Rank() == dyeCount)
                {
                    k = 1;
                    var stdIntensity = matrix_crosstalk.Inverse() * new DenseMatrix(dyeCount, 1, intensityArr);
                    for (int j = 0; j < usedChannelIndexes.Count(); j++)
                    {
                        // Results are appended reading by reading, each block in sorted channel
                        // order.
                        newPointArr.Add(stdIntensity[j, 0]);
                    }
                }
                else
                {
                    k = 0;
                    break;
                }
                flrIndex++;
            }
            if (k == 1)
            {
                int flrIndex2 = 0;
                foreach (var flr in newFlrs)
                {
                    for (int i = 0; i < usedChannelIndexes.Count(); i++)
                    {
                        int destChannelIndex = usedChannelIndexes.ToArray()[i];

                        // Flat index of reading flrIndex2 at channel position i. Example: with 3
                        // channels, reading 2 at position 1 reads element 2*3+1 = 7.
                        double afterFix = newPointArr[flrIndex2 * usedChannelIndexes.Count() + i];

                        flr.Intensities[destChannelIndex][wellIndex] = afterFix;
                    }
                    flrIndex2++;
                }
            }
            else
            {
                // Fallback pairwise subtraction. Source values come from the snapshot, so
                // subtracting one dye's crosstalk does not alter the source used for the next dye.
                foreach (var srcDye in dyes)
                {
                    DyeCoe dyeCoe = exper.Calibration.Crosstalk.DyeCoes.FirstOrDefault(x => x.DyeName == srcDye.Name);
                    if (dyeCoe == null)
                        continue;

                    byte srcChannelGain = exper.Calibration.Gain.Gains[srcDye.Channel - 1];
                    DyeCrosstalkInfo dyeCrosstalkInfo = GetDyeCrosstalkInfo(dyeCoe);

                    foreach (var destChannelIndex in usedChannelIndexes)
                    {
                        if (this.exper.GainSetting.CrosstalkFlag == CrosstalkCoe.oneCrosstalk)//自动选择一个增益，并且A,C同时出现时不做串扰修正
                        {
                            int index = srcDye.Channel - 1;
                            if ((index == 1 && destChannelIndex == 2) || (index == 2 && destChannelIndex == 1))
                                continue;
                        }

                        if (destChannelIndex == srcDye.Channel - 1)
                            continue;


                        if (log.IsDebugEnabled)
                        {
                            log.Debug("remove crosstalk wellIndex={0},channelIndex={1},crosstalkDye={2}",
                            wellIndex, destChannelIndex, dyeCrosstalkInfo.SrcCoe.DyeName);

                            log.Debug("修正前:{0}",
                            string.Join(",", newFlrs.Select(x => Math.Round(x.Intensities[destChannelIndex][wellIndex], 1).ToString())));
                        }

                        byte destChannelGain = exper.Calibration.Gain.Gains[destChannelIndex];

                        int i = 0;
                        foreach (var flr in newFlrs)
                        {
                            // Readings are matched to the snapshot by position i.
                            double srcIntensity = oldFlrs[i].Intensities[srcDye.Channel - 1][wellIndex];

                            double srcIntensityZoom = srcIntensity * dyeCrosstalkInfo.Gains.GetGainZoom(srcDye.Channel - 1, destChannelGain, srcChannelGain, exper.GainSetting);

                            double crosstalkIntensity = dyeCrosstalkInfo.GetCrosstalkIntensity(srcIntensityZoom, destChannelIndex, destChannelGain, flr.Temp);
                            flr.Intensities[destChannelIndex][wellIndex] -= crosstalkIntensity;

                            i++;
                        }

                        if (log.IsDebugEnabled)
                        {
                            log.Debug("修正后:{0}",
                            string.Join(",", newFlrs.Select(x => Math.Round(x.Intensities[destChannelIndex][wellIndex], 1).ToString())));
                        }
                    }
                }
            }
      
        }
    }
}
