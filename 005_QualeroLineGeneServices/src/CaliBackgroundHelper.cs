/*
 * Builds a table of background intensity for each well, channel and gain from an experiment's raw
 * frames, and saves it to the baseline file for the run's serial number. CalibrateBaseline later
 * subtracts one channel and gain of such a table from measured intensities, changing the array in
 * place.
 */
using System;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public static class CaliBackgroundHelper
    {
        public static void Save(Experiment exper, GainSetting gainSetting)
        {
            CaliBackground baseline = new CaliBackground(exper.Plate.PlateType.WellCount, exper.Properties.ValidChannelCount, (byte)gainSetting.MaxGainNum);
            int AddGainValuePer3Cycle = gainSetting.AddGainValuePer3Cycle;
            int CrosstalkCycleGain = gainSetting.CrosstalkStartCycleGain;
            int BaselineStartCycleGain = gainSetting.BaselineStartCycleGain;
            int GainCount = GainSettingConfig.MaxGainNum;
            // Instruments whose version string is not "4" read each gain step from a fixed frame
            // layout. Version "4" averages all frames instead.
            if (PcrInstrument.Current.InstFeature.Version.ToString()!="4")
            {
                // Nothing is saved unless the frame count matches the layout. Example: GainCount
                // 10, crosstalk start 40, baseline start 20 and step 5 give 10*3 + (20/5)*3 - 6 =
                // 36 frames.
                if (exper.RawData.Count == GainCount * 3 + (CrosstalkCycleGain - BaselineStartCycleGain) / AddGainValuePer3Cycle * 3 - 6)
                {
                    for (ushort wellNo = 0; wellNo < exper.GetWellCount(); wellNo++)
                    {
                        for (byte channelIndex = 0; channelIndex < exper.GetValidChannelCount(); channelIndex++)
                        {
                            for (byte gainIndex = 0; gainIndex < baseline.GainCount - 2; gainIndex++)
                            {
                                // Skips the frames taken below the crosstalk start gain, then uses
                                // three frames per gain step. With the numbers above, gainIndex 0
                                // reads frames 12-14 and gainIndex 7 reads frames 33-35, the last
                                // of the 36.
                                int index = (CrosstalkCycleGain - BaselineStartCycleGain) / AddGainValuePer3Cycle * 3 + gainIndex * 3;
                                double value = exper.RawData[index].Intensities[channelIndex][wellNo] + exper.RawData[index + 1].Intensities[channelIndex][wellNo] + exper.RawData[index + 2].Intensities[channelIndex][wellNo];
                                value = value / 3;
                                baseline.SetIntensity(wellNo, channelIndex, gainIndex, value);
                            }

                            #region Expanding Baseline
                            // The top two gains are not measured. They are extrapolated along the
                            // line through the two highest measured gains, so this step needs at
                            // least four gains. Example: v1 100 and v2 110 give 120 and 130.
                            double v1 = baseline.GetIntensity(wellNo, channelIndex, baseline.GainCount - 4);
                            double v2 = baseline.GetIntensity(wellNo, channelIndex, baseline.GainCount - 3);
                            baseline.SetIntensity(wellNo, channelIndex, baseline.GainCount - 2, v1 + (v2 - v1) * 2);
                            baseline.SetIntensity(wellNo, channelIndex, baseline.GainCount - 1, v1 + (v2 - v1) * 3);
                            #endregion
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                for (ushort wellNo = 0; wellNo < exper.GetWellCount(); wellNo++)
                {
                    for (byte channelIndex = 0; channelIndex < exper.GetValidChannelCount(); channelIndex++)
                    {
                        for (byte gainIndex = 0; gainIndex < baseline.GainCount; gainIndex++)
                        {
                            double value = 0;
                            for(int i=0;i < exper.RawData.Count; i++)
                            {
                                value += exper.RawData[i].Intensities[channelIndex][wellNo];
                            }
                            // Every gain index gets the same mean over all frames. With no frames
                            // the value stays 0 because the division is skipped.
                            if (exper.RawData.Count > 0) value = value / exper.RawData.Count;
                            baseline.SetIntensity(wellNo, channelIndex, gainIndex, value);
                        }
                    }
                }
            }
            var properties = new StringProperties();
            properties.Add("SerialNo", exper.RunInfo.SerialNo);
            AppHelper.ConfigFile.GetBaselineFile(exper.RunInfo.SerialNo).Save(baseline,properties);
        }

        public static void CalibrateBaseline(double[] intensities, CaliBackground baseline, int channelIndex, int gain)
        {
            // A null table leaves the intensities unchanged.
            if (baseline == null) return;
            for (int wellNo = 0; wellNo < intensities.Length; wellNo++)
            {
                // gain is 1-based, so gain 1 reads table index 0. The array length sets how many
                // wells are corrected, and each result is rounded.
                double calib = baseline.GetIntensity(wellNo, channelIndex, gain-1);
                intensities[wellNo] = IntensityHelper.Round(intensities[wellNo] - calib);
            }
        }
    }
}
