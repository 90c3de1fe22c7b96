/*
 * Turns each fluorescence reading from a running experiment into stored intensities. Process
 * scales the raw per-well readings, runs the configured algorithm, applies baseline calibration
 * and feeds auto-gain. It then writes the result into the experiment's RawData record for that
 * stage and cycle and smooths recent cycles, while tracking whether the last sampled channel of
 * the current cycle has arrived. AutoGainService is created lazily and kept across calls, and the
 * last-channel index is computed on first use. PatchLastCycleIntensities is called separately to
 * fill zeroed channels of the final cycle from the two cycles before it.
 */
using System;
using System.Linq;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class ReceivedFluorescenceSerive
    {
        private readonly IExperimentRunContext _context;

        /// <summary>
        /// Starts true and turns false when a channel other than the last sampled one arrives; it
        /// turns true again once that channel, or a higher one, is processed.
        /// </summary>
        public bool IsReceivedCurrentCycleLastChannelIntensity
        {
            get;
            private set;
        }

        public ReceivedFluorescenceSerive(IExperimentRunContext context)
        {
            this._context = context;
            IsReceivedCurrentCycleLastChannelIntensity = true;
            // -1 means not yet computed; Process computes it on the first reading.
            _lastSamplingChannelIndex = -1;

        }

        private AutoGainService _autoGainService;

        private AutoGainService AutoGainService
        {
            get
            {
                if (_autoGainService == null)
                    _autoGainService = new AutoGainService(_context);
                return _autoGainService;
            }
        }

        private int _lastSamplingChannelIndex;

        /// <summary>
        /// Sampling channels are 1-based and the last listed is taken, e.g. channels 1, 2, 4 give
        /// index 3, clamped to the instrument channel count minus 1. With no sampling channels it
        /// stays -1 and is recomputed on the next reading; an unrecognised serial number gives a
        /// count of 0 and so also -1.
        /// </summary>
        private void InitializeLastSamplingChannelIndex()
        {
            _lastSamplingChannelIndex = -1;
            byte[] channels = this._context.Experiment.GetSamplingChannels();
            if (channels.Length > 0)
                _lastSamplingChannelIndex = (int)(channels.Last() - 1);
            var max = PcrInstrument.GetInstrumentChannelCount(this._context.Experiment.RunInfo.SerialNo);
            if (_lastSamplingChannelIndex >= max) _lastSamplingChannelIndex = max - 1;
        }

        public void Process(FluorescenceInfo info)
        {
            if (_lastSamplingChannelIndex < 0) InitializeLastSamplingChannelIndex();

            if (info.Channel != _lastSamplingChannelIndex) IsReceivedCurrentCycleLastChannelIntensity = false;

            // Published before this reading is handled, and updated again below if auto-gain ends
            // on this reading.
            _context.Experiment.RuntimeInfo.IsAutoGaining = this.AutoGainService.IsAutoGaining;

            // Stores the gain reported for this channel; CalibrateBaseline below reads it from
            // here.
            _context.Experiment.Calibration.Gain.Gains[info.Channel] = info.Gain;
            double pmtSensitivity = 1;
            // PMT sensitivity scaling applies only for instrument versions below 4; otherwise the
            // divisor stays 1.
            if (AppConsts.InstrumentVersion < 4)
                pmtSensitivity = GetPMTSensitivity(info.Channel);

            var flrInfo = new RunChannelFlr
            {
                Stage = info.Stage,
                Cycle = info.Cycle,
                Channel = info.Channel,
                Temp = info.Temp,
                ChannelTemp = info.ChannelTemp,
            };

            // Flattens the readings well by well, e.g. with RawFlrCount 3, well 2 sample 1 lands
            // at index 7.
            flrInfo.Flrs = new double[AppConsts.RawFlrCount * _context.Experiment.GetWellCount()];
            for (var j = 0; j < _context.Experiment.GetWellCount(); j++)
            {
                for (var i = 0; i < AppConsts.RawFlrCount; i++)
                {
                    // 2014 machine types also multiply by the reading's k factor.
                    if (InstrumentFeatureHelper.Is2014MachineType(_context.Instrument.InstFeature))
                    {
                        flrInfo.Flrs[AppConsts.RawFlrCount * j + i] = info.Flrs[j][i] / pmtSensitivity * info.k;
                    }
                    else//新机器
                    {
                        flrInfo.Flrs[AppConsts.RawFlrCount * j + i] = info.Flrs[j][i] / pmtSensitivity;
                    }
                }
            }
            //运行算法计算
            var intensities = AlgorithmManager.RunAlgorithm.Execute(flrInfo);

            // Baseline measurement experiments skip calibration against the stored baseline.
            if (!ExperimentPurpose.IsBaselineMeasurement(_context.Experiment))
            {
                if(logger.IsDebugEnabled && _context.Experiment.Baseline != null) logger.Debug("Before CalibrateBaseline channel={0},cycle={1},intensities={2}", info.Channel + 1, info.Cycle, string.Join(",", intensities.Select(x=>IntensityHelper.Round(x).ToString()).ToArray()));

                CalibrateBaseline(intensities, info.Channel);
            }

            bool isFinishedCalcIntensity = false;
            //自动增益算法
            if (this.AutoGainService.IsAutoGaining)
            {
                this.AutoGainService.ReceivedIntensities(info.Channel, intensities);
                // Finished means auto-gain was running before this reading and stopped after
                // receiving it.
                isFinishedCalcIntensity = !this.AutoGainService.IsAutoGaining;
            }

            SaveIntensities(intensities, info);

            if (isFinishedCalcIntensity)
            {
                // Runs only after this reading has been saved into RawData.
                this.AutoGainService.AdjustReceivedIntensities();
                _context.Experiment.RuntimeInfo.IsAutoGaining = this.AutoGainService.IsAutoGaining;
            }

            if (ExperimentPurpose.IsNormalExperiment(_context.Experiment))
            {
                // Smoothing starts at cycle 4; SmoothFitting also requires four records in the
                // current stage.
                if (info.Cycle >= 4)
                {
                    SmoothFitting(info.Channel); 
                }
            }

            if (info.Channel >= _lastSamplingChannelIndex) IsReceivedCurrentCycleLastChannelIntensity = true;
            // Change counter for the intensity data, bumped once per processed reading.
            _context.Experiment.RunFlrIntensityVersion++;
        }

        #region private 

        /// <summary>
        /// Locks RawData's SyncObj while finding or creating the record for this stage and cycle,
        /// so readings for every channel of one cycle land in the same record.
        /// </summary>
        private void SaveIntensities(double[] intensities, FluorescenceInfo info)
        {
            if(logger.IsDebugEnabled) logger.Debug("SaveIntensities channel={0},cycle={1},intensities={2}", info.Channel + 1, info.Cycle, string.Join(",", intensities.Select(x => IntensityHelper.Round(x).ToString()).ToArray()));

            lock (_context.Experiment.RawData.SyncObj)
            {
                var rawFlrData = _context.Experiment.RawData.Where(x => x.StageIndex == info.Stage && x.CycleIndex == info.Cycle).FirstOrDefault();
                if (rawFlrData == null)
                {
                    rawFlrData = new RawFlrData()
                    {
                        StageIndex = info.Stage,
                        CycleIndex = info.Cycle,
                        Temp = info.Temp,
                    };
                    // A new record starts with all eight channel temperatures set to the cycle
                    // temperature; each channel's own value is filled in as it arrives.
                    rawFlrData.ChannelTemp = new double[] { info.Temp, info.Temp, info.Temp, info.Temp, info.Temp, info.Temp, info.Temp, info.Temp };
                    rawFlrData.Intensities = ArrayHelper.Initalize<double>((int)AppConsts.ChannelCount, _context.Experiment.GetWellCount());
                    rawFlrData.RawIntensities = ArrayHelper.Initalize<double>((int)AppConsts.ChannelCount, _context.Experiment.GetWellCount());
                    _context.Experiment.RawData.Add(rawFlrData);
                }
                rawFlrData.ChannelTemp[info.Channel] = info.ChannelTemp;
                for (int i = 0; i < intensities.Length; i++)
                {
                    rawFlrData.Intensities[info.Channel][i] = IntensityHelper.Round(intensities[i]);
                    // Both arrays get the rounded value; SmoothFitting later rewrites only
                    // Intensities, so RawIntensities keeps the unsmoothed value.
                    rawFlrData.RawIntensities[info.Channel][i] = rawFlrData.Intensities[info.Channel][i];
                }
            }
        }

        /// <summary>
        /// Uses the second PMT for odd channel indices on instruments with at least six valid
        /// channels, else the first. Values outside 20 to 500 fall back to 100, and the result is
        /// divided by 100, e.g. 150 gives 1.5.
        /// </summary>
        private double GetPMTSensitivity(int channelIndex)
        {
            double PMTSensitivity = 0;
            if (_context.Experiment.GetValidChannelCount() >= 6 && channelIndex % 2 == 1)//6及8孔机器的偶数孔使用增强器，用检测光路减敏后的数据计算
                PMTSensitivity = _context.Instrument.PMT[1].Sensitivity;
            else
                PMTSensitivity = _context.Instrument.PMT[0].Sensitivity;

            if (PMTSensitivity < 20 || PMTSensitivity > 500) PMTSensitivity = 100;
            PMTSensitivity = PMTSensitivity / 100.0;
            return PMTSensitivity;
        } 

        private void CalibrateBaseline(double[] intensities, int channelIndex)
        {
            var background = _context.Experiment.Baseline;
            // Without a stored baseline, intensities pass through unchanged.
            if (background == null) return;

            CaliBackgroundHelper.CalibrateBaseline(intensities, background,
                channelIndex, _context.Experiment.Calibration.Gain.Gains[channelIndex]);
        }

        /// <summary>
        /// 主要解决样本多绝对量值偏上端时最后一个循环的几个通道数据值为0的问题
        /// 原因：运行时的最后一个循环最后一个通道采集完毕后，容易出现下位机返回Report协议的时机刚好抢在荧光值数据分析封装好之前送到上位机，造成荧光值数据为0的问题
        /// </summary>
        public void PatchLastCycleIntensities()
        {
            var rawFlrData = _context.Experiment.RawData;
            // Returns with fewer than five records; the patch reads the two records before the
            // last.
            if (rawFlrData.Count < 5) return;
            var channel = _context.Experiment.GetPlateUsedChannels().Select(x => x - 1).ToArray();
            var index = rawFlrData.Count - 1;
            foreach (var channelId in channel)
            {
                // Skips any used channel with a positive first well, so only zeroed channels are
                // patched.
                if (rawFlrData[index].Intensities[channelId][0] > 0) continue;
                if(logger.IsDebugEnabled)logger.Debug("PatchLastCycleIntensities channelIndex={0}",channelId);
                for (int i = 0; i < _context.Experiment.GetWellCount(); i++)
                {
                    // Extrapolates half a step: with 180 then 200 before it, the last cycle
                    // becomes 200 + (200 - 180) / 2 = 210.
                    rawFlrData[index].Intensities[channelId][i] =
                        rawFlrData[index - 1].Intensities[channelId][i] +
                        (rawFlrData[index - 1].Intensities[channelId][i] -
                         rawFlrData[index - 2].Intensities[channelId][i]) / 2d;
                    rawFlrData[index].RawIntensities[channelId][i] =
                        rawFlrData[index - 1].RawIntensities[channelId][i] +
                        (rawFlrData[index - 1].RawIntensities[channelId][i] -
                         rawFlrData[index - 2].RawIntensities[channelId][i]) / 2d;
                }
            }
        }

        #region 修复数据的算法

        /// <summary>
        /// 所有模式，先拉伸到第四循环，再从第四循环开始数据拟合
        /// </summary>
        private void SmoothFitting(int channelIndex)
        {
            var minLength = 4;//最少4个循环
            var raws = _context.Experiment.RawData;
            // Works only on the stage of the newest record, which must itself have at least four
            // cycles.
            if (raws.Count < minLength) return;
            var stageIndex = raws.Last().StageIndex;
            var rawFlrDatas = raws.Where(x => x.StageIndex == stageIndex).ToArray();
            if (rawFlrDatas.Length < minLength) return;
            if(logger.IsDebugEnabled)logger.Debug("SmoothFitting channelIndex={0}", channelIndex);
            Action<RawFlrData[], bool> action = (flrs, is_first_stage) =>
            {
                // Offset 1 shifts the cycles one slot right so values[0] keeps the mean of the
                // window's later cycles, e.g. 10, 20, 30, 40 becomes 30, 10, 20, 30, 40; with
                // offset 0 that mean is overwritten by the first cycle.
                int offset = is_first_stage ? 1 : 0;
                var values = new double[flrs.Length + offset];
                for (int i = 0; i < _context.Experiment.GetWellCount(); i++)
                {
                    values[0] = 0;
                    for (int j = 1; j < flrs.Length; j++) values[0] += flrs[j].Intensities[channelIndex][i];//仅首阶段，没有上一状态值了，使用当前阶段平均值作为上一循环的值进行拟合
                    values[0] = values[0] / (flrs.Length - 1);
                    for (int j = 0; j < flrs.Length; j++)
                    {
                        values[j + offset] = flrs[j].Intensities[channelIndex][i];
                    }

                    // Fits in place; only the slots holding real cycles are rounded and written
                    // back.
                    CurveSmoothFitting.Fitting(values);

                    for (int j = 0; j < flrs.Length; j++)
                        flrs[j].Intensities[channelIndex][i] = IntensityHelper.Round(values[j + offset]);
                }
            };
            var isRecognition = _context.Experiment.RunInfo.Program.Stages[stageIndex].StageType == RunStageType.Recognition;
            // Recognition stages get one pass and other stages two; each pass fits the last four
            // cycles, then the last five.
            for (var i = 0; i < (isRecognition ? 1 : 2); i++)
            {
                // A window counts as first-stage only when it spans the whole stage; with exactly
                // four cycles the five-cycle Skip gets a negative count, takes all four, and fits
                // them again without the prepended mean.
                if (rawFlrDatas.Length == minLength) action(rawFlrDatas.Skip(rawFlrDatas.Length - minLength).ToArray(), true);
                else action(rawFlrDatas.Skip(rawFlrDatas.Length - minLength).ToArray(), false);

                if (rawFlrDatas.Length == minLength + 1) action(rawFlrDatas.Skip(rawFlrDatas.Length - minLength - 1).ToArray(), true);
                else action(rawFlrDatas.Skip(rawFlrDatas.Length - minLength - 1).ToArray(), false);
            }

        }

      
        #endregion

        #endregion

        private static ILogger logger = LogManager.GetCurrentClassLogger();
    }
}
