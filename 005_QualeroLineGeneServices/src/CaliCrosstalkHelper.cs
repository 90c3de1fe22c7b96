/*
 * Turns a crosstalk calibration run into stored instrument parameters. Save checks the plate
 * layout and finds the unknown wells and the single water well. Depending on the experiment
 * purpose, it then builds either per-dye crosstalk coefficients or per-channel gain curves from
 * water-subtracted raw fluorescence. MergeThenSave loads the crosstalk file for the instrument
 * serial number, folds the new results in with the two Merge overloads, and writes the file back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services
{
    public static class CaliCrosstalkHelper
    {
        /// <summary>
        /// 保存串扰校正参数
        /// </summary>
        public static void Save(Experiment exper, GainSetting gainSetting)
        {
            // A well may carry at most one assay task, so each unknown well stands for exactly one
            // dye.
            if (exper.Plate.Wells.Any(x => x.FindAssayTasks(y => true).Count() > 1))
                throw new Exception("A well can only be placed a dye.");

            //得到所有未知样，每个未知样只有一个检测任务,并且该检测任务是唯一的检测任务标记为未知样
            Well[] unknownWells = exper.Plate.Wells.Where(x => x.Tasks.Count == 1 && x.Tasks[0].AssayTasks[0].TaskType == AssayTaskType.Unknown).ToArray();

            //得到H20样，只有一个检测任务,并且是唯一的检测任务标记为H20孔
            Well waterWell = exper.Plate.Wells.First(x => x.Tasks.Count == 1 && x.Tasks[0].AssayTasks[0].TaskType == AssayTaskType.H2O);

            //得到各种荧光的系数
            DyeCoeCollection dyeCoes = null;

            ChannelGainCollection channelGains = null;

            // Only one kind of result is computed. When the purpose matches neither test, both
            // stay null and MergeThenSave still saves the file without new values.
            if (ExperimentPurpose.IsCrosstalkCorrectionParameterMeasurement(exper))
                dyeCoes = GetDyeCoes(exper, unknownWells, waterWell.WellIndex);
            else if (ExperimentPurpose.IsCrosstalkGainParameterMeasurement(exper))
                channelGains = GetChannelGains(exper, unknownWells, waterWell.WellIndex, gainSetting);

            //保存
            MergeThenSave(exper.RunInfo.SerialNo, dyeCoes, channelGains);
        }

        /// <summary>
        /// Needs at least three raw-data rows: rows 0 to 2 are averaged into a baseline, and every
        /// later row is one melt temperature. For each distinct dye, the first unknown well holding
        /// it is read in every valid channel, so the off-channel readings show how strongly that
        /// dye appears in other channels.
        /// </summary>
        private static DyeCoeCollection GetDyeCoes(Experiment exper, Well[] unknownWells, int waterWellIndex)
        {
            int channelIndex = 0;
            int wellIndex = 0;

            if (exper.RawData == null || exper.RawData.Count < 3)
                return null;

            //扣除水孔后的荧光数据
            Func<int, double> fun = cycleIndex =>
            {
                // Subtracts the water well reading for the same cycle and channel, then floors the
                // result at 0.01 so the stored values stay positive.
                double rtn = exper.RawData[cycleIndex].Intensities[channelIndex][wellIndex] - exper.RawData[cycleIndex].Intensities[channelIndex][waterWellIndex];
                if (rtn < 0.01)
                    rtn = 0.01;
                return rtn;
            };

            //得到未知样的染料列表
            string[] dyeNames = unknownWells.Select(x => x.Tasks[0].Assays[0].DyeName).Distinct().ToArray();

            //RTC过程温度
            byte tempeR = (byte)exper.Program.Stages[1].Steps[0].TargetTemp;

            //MC过程温度数
            byte temps = (byte)(exper.RawData.Count() - 3);

            DyeCoeCollection result = new DyeCoeCollection();

            foreach (string dyeName in dyeNames)
            {
                channelIndex = exper.Dyes.GetChannelByDye(dyeName) - 1;
                Well well = unknownWells.First(x => x.Tasks[0].Assays[0].DyeName == dyeName);
                wellIndex = well.WellIndex;

                DyeCoe dyeCoe = new DyeCoe(tempeR, temps);
                dyeCoe.DyeName = dyeName;

                result.Add(dyeCoe);
                // Each coefficient set carries the gain array from the experiment's calibration.
                dyeCoe.Gains = exper.Calibration.Gain.Gains;

                for (int i = 0; i < exper.GetValidChannelCount(); i++) //将假设所有的通道
                {
                    // The lambda reads channelIndex, so this assignment picks the channel it
                    // samples; the dye's own channel set above is overwritten here.
                    channelIndex = i;

                    dyeCoe.Intensities[i] = (fun(0) + fun(1) + fun(2)) / 3;

                    // With 13 raw rows, temps is 10, and rows 3 to 12 fill the melt points
                    // StartTemp to StartTemp+9.
                    for (int j = 0; j < temps; j++)
                        dyeCoe.SetMeltIntensity(i, dyeCoe.StartTemp + j, fun(3 + j));

                    // Re-floors every melt slot to 0.01, including any slot the loop above did not
                    // set.
                    for (int j = 0; j < dyeCoe.MeltIntensities[i].Length; j++)
                        if (dyeCoe.MeltIntensities[i][j] < 0.01)
                            dyeCoe.MeltIntensities[i][j] = 0.01;

                }
            }

            return result;
        }

        /// <summary>
        /// Expects exactly three raw rows per gain level. Gain level i averages rows 3i to 3i+2;
        /// for example, level 2 uses rows 6, 7 and 8.
        /// </summary>
        private static ChannelGainCollection GetChannelGains(Experiment exper, Well[] unknownWells, int waterWellIndex, GainSetting gainSetting)
        {
            if (exper.RawData == null || exper.RawData.Count != GainSettingConfig.MaxGainNum * 3)
                return null;

            int channelIndex = 0;
            int wellIndex = 0;

            //扣除水孔后的荧光数据
            Func<int, double> fun = cycleIndex =>
            {
                double rtn = exper.RawData[cycleIndex].Intensities[channelIndex][wellIndex] - exper.RawData[cycleIndex].Intensities[channelIndex][waterWellIndex];

                return rtn;
            };

            // Raw reading without water subtraction, used only for the 3750 threshold test below.
            Func<int, double> fun1 = cycleIndex =>
            {
                double rtn = exper.RawData[cycleIndex].Intensities[channelIndex][wellIndex];

                return rtn;
            };

            Dictionary<int, Well> wells = new Dictionary<int, Well>();

            // Keeps the first unknown well found for each channel and ignores later wells on the
            // same channel.
            foreach (var well in unknownWells)
            {
                channelIndex = well.Tasks[0].Assays[0].ChannelIndex;

                if (!wells.ContainsKey(channelIndex))
                    wells.Add(channelIndex, well);
            }

            var rtn = new ChannelGainCollection();

            foreach (int channel in wells.Keys)
            {
                channelIndex = channel;
                wellIndex = wells[channel].WellIndex;

                var gain = new ChannelGain((byte)channelIndex, gainSetting.MaxGainNum);
                gain.MaxGain = (byte)gainSetting.MaxGainNum;

                for (int i = 0; i < gainSetting.MaxGainNum; i++)
                {
                    gain.Intensities[i] = (fun(i * 3) + fun(i * 3 + 1) + fun(i * 3 + 2)) / 3;

                    // Water-subtracted averages are floored at 1.
                    if (gain.Intensities[i] < 1)
                        gain.Intensities[i] = 1;

                    double il = (fun1(i * 3) + fun1(i * 3 + 1) + fun1(i * 3 + 2)) / 3;

                    // MaxGain is lowered only once, at the first level whose raw average exceeds
                    // 3750. If that happens at i = 4, MaxGain becomes 5; otherwise it stays
                    // MaxGainNum.
                    if (il > 3750 && gain.MaxGain == gainSetting.MaxGainNum)
                        gain.MaxGain = (byte)(i + 1);
                }

                rtn.Add(gain);
            }

            return rtn;
        }

        /// <summary>
        /// Load failures are logged and treated like a missing file. Stored data is merged only
        /// when its SerialNo property equals serialNo; otherwise a fresh model and property set
        /// replace it.
        /// </summary>
        private static void MergeThenSave(string serialNo, DyeCoeCollection dyeCoes, ChannelGainCollection channelGains)
        {
            ModelFile2Data<CaliCrosstalk> data = null;

            IModelFile2<CaliCrosstalk> file = AppHelper.ConfigFile.GetCrosstalkFile(serialNo);

            if (file.Exists())
            {
                try
                {
                    data = file.Load();
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex);
                }
            }

            StringProperties properties = null;
            CaliCrosstalk model = null;

            if (data != null && data.Properties.Get("SerialNo") == serialNo)
            {
                model = data.Model;
                if (dyeCoes != null)
                    model = Merge(model, dyeCoes);

                if (channelGains != null)
                    model = Merge(model, channelGains);

                properties = data.Properties;
            }
            else
            {
                properties = new StringProperties();
                properties.Add("SerialNo", serialNo);
            }

            // Reached when nothing usable was loaded, or when the loaded data had a null model.
            if (model == null)
            {
                model = new CaliCrosstalk();
                if (dyeCoes != null)
                    model.DyeCoes.Add(dyeCoes);

                if (channelGains != null)
                    model.Gains.Add(channelGains);
            }

            file.Save(model, properties);
        }

        private static CaliCrosstalk Merge(CaliCrosstalk crosstalk, DyeCoeCollection dyeCoes)
        {
            foreach (DyeCoe dyeCoe in dyeCoes)
            {
                // Only the first stored entry with the same dye name is removed before the new one
                // is appended.
                DyeCoe dye = crosstalk.DyeCoes.Where(x => x.DyeName == dyeCoe.DyeName).FirstOrDefault();
                if (dye != null)
                    crosstalk.DyeCoes.Remove(dye);

                crosstalk.DyeCoes.Add(dyeCoe);
            }

            return crosstalk;
        }

        private static CaliCrosstalk Merge(CaliCrosstalk crosstalk, ChannelGainCollection channelGains)
        {
            foreach (ChannelGain gain in channelGains)
            {
                ChannelGain gn = crosstalk.Gains.Where(x => x.Channel == gain.Channel).FirstOrDefault();

                if (gn != null)
                {
                    crosstalk.Gains.Remove(gn);

                    // The smaller of the stored and new MaxGain is kept, so re-measuring a channel
                    // can lower its limit but never raise it: stored 4 and new 6 keep 4.
                    if (gn.MaxGain < gain.MaxGain)
                        gain.MaxGain = gn.MaxGain;
                }

                crosstalk.Gains.Add(gain);
            }

            return crosstalk;
        }
    }
}
