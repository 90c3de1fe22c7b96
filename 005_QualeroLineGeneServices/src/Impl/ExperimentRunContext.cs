/*
 * Tracks the state of one experiment run and keeps an Experiment object up to date as the run goes
 * on. The constructor clears earlier results, clones the program into RunInfo, and expands it into
 * run units and stage entries. SetRunState starts or ends a run: it stamps times, decides whether
 * a cover-heating phase comes first, and resets the counters. SynchronizeRuntimeInfo is called
 * once per runtime report from the instrument; it advances the counters, estimates the remaining
 * time and extends the temperature curve. SynchronizeUpperExper instead copies properties,
 * runtime, temperatures, fluorescence data and gains from another Experiment instance.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Analysis.MP;
using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Commons;
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services.Impl
{
    internal class ExperimentRunContext : IExperimentRunContext
    {
        #region Fields

        /// <summary>
        /// Expanded timeline of the program as stage/step/cycle units. UpdateRuntime rebuilds it
        /// when the instrument reports a different cycle count for a stage.
        /// </summary>
        private IList<RunUnitInfo> _runUnits;
        private IList<RunStage01> _runStage01s;
        protected static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Counts only the ticks outside the cover-heating phase, and is written into each report's
        /// RunSeconds. Zeroed when a run starts.
        /// </summary>
        private int _runSeconds = 0;

        /// <summary>
        /// 截止到当前温度的总运行时间，用于标记返回的温度曲线。
        /// </summary>
        /// <remarks>
        /// 由于仪器问题，会出现返回昂水的情况，这种情况下记录的时间是第一次温度点的秒数。
        /// 问题是会引起跑完之后显示点数多的问题，因而需要通过系统计算方式实现。
        /// </remarks>
        private int _totalRunSeconds = 0;

        /// <summary>
        /// 最后一次温度保持时间。当预计时间出现反向卡顿情况时，以上次时间为准，以避免无用闪烁。
        /// </summary>
        private int _lastLeaveRunSeconds = 0;
        #endregion

        #region ctor
        /// <summary>
        /// The order matters: results are cleared before the program is cloned into RunInfo, and
        /// the run units are expanded from RunInfo.Program. That is the same program that
        /// UpdateRuntime indexes by stage and step and whose cycle counts it rewrites.
        /// </summary>
        public ExperimentRunContext(Experiment exper, IInstrument instrument)
        {
            this.Experiment = exper;
            this.Experiment.ClearRunAndResult();
            this.Experiment.RunInfo.Program = exper.Program.DeepClone();
            this.Instrument = instrument;
            this.Falt = InstrumentFaltType.None;
            this.Experiment.RuntimeInfo.UpdateFrom(new RuntimeInfo());
            this._runUnits = RunUnitExtender.Extend(this.Experiment.RunInfo.Program);
            this._runStage01s = RunStage01.GetRunStage01s(Experiment);
        }
        #endregion
        #region IExperimentRunContext Members

        public IEnumerable<RunStage01> RunStage01s { get { return this._runStage01s; } }

        public Experiment Experiment
        {
            get;
            private set;
        }

        public IInstrument Instrument
        {
            get;
            private set;
        }

        public IExperimentRunController Controller
        {
            get;
            internal set;
        }

        public ExperimentStopReason StopReason
        {
            get;
            internal set;
        }

        /// <summary>
        /// 运行完成后，需要获取设备故障类型做进一步处理。
        /// </summary>
        public InstrumentFaltType Falt
        {
            get;
            internal set;
        }

        /// <summary>
        /// Derived entirely from Experiment.RunState, so it only changes through SetRunState or
        /// through direct writes to the experiment.
        /// </summary>
        public bool IsRunning { get { return this.Experiment.RunState == RunStatus.Running; } }

        /// <summary>
        /// 当前在经过温度保持阶段。开始运行阶段，当盖体温度没有达到控制温度，将进入盖体加热阶段。在这两种情况下会返回true.
        /// </summary>
        public bool IsCoverTempControling { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Entering Running re-clones the program, so edits to Experiment.Program made after
        /// construction are picked up. Every other state only stamps EndTime and clears the
        /// cover-heating flag.
        /// </summary>
        internal void SetRunState(RunStatus runState)
        {
            this.Experiment.RunState = runState;
            if (runState == RunStatus.Running)
            {
                this.Experiment.RunInfo.SerialNo = Instrument.SerialNo;
                this.Experiment.RunInfo.StartTime = DateTime.Now;
                this.Experiment.RunInfo.Program = this.Experiment.Program.DeepClone();

                /*运行中改变了校准结果之后需要进行同步*/
                this.Experiment.Calibration.PassiveReferenceDyeName = this.Experiment.Properties.PassiveReferenceDyeName;

                /*确定盖体是否需要进行加热。如果需要如此则在终检之后需要关闭温度，防止对荧光产生影响。*/
                this.IsCoverTempControling = this.Experiment.RunInfo.Program.IsCoverEnabled;
                // Skips the cover-heating phase when a nonzero target is already known and the
                // cover is within 5 of the program's cover temperature. For example, a cover at
                // 103 against a setting of 105 differs by 2, so run seconds start counting at
                // once.
                if (this.Experiment.RuntimeInfo.TargetTemp != 0 && Math.Abs(this.Experiment.RuntimeInfo.CoverTemp - this.Experiment.RunInfo.Program.CoverTemp) <= 5)
                {
                    IsCoverTempControling = false;
                }

                // Resetting the remaining-time cap to 0 lets the first estimate of the new run be
                // taken as-is instead of being held down by the previous run's value.
                this._runSeconds = 0;
                this._totalRunSeconds = 0;
                this._lastLeaveRunSeconds = 0;
            }
            else
            {
                this.Experiment.RunInfo.EndTime = DateTime.Now;
                IsCoverTempControling = false;
            }
        }

        /// <summary>
        /// 在设备内部线程中更新runtime和temp显示
        /// </summary>
        /// <param name="runtimeInfo"></param>
        /// <returns>当前运行单元</returns>
        public RunUnitInfo SynchronizeRuntimeInfo(RuntimeInfo runtimeInfo)
        {
            // Stays null while the cover is still heating, because no run unit is looked up until
            // UpdateRuntime runs.
            RunUnitInfo ret = null;
            // Counts every call, heating ticks included. Curve timestamps therefore keep advancing
            // while _runSeconds is paused.
            _totalRunSeconds++;

            /*仅仅更新时间和温度*/
            if (this.IsCoverTempControling)
            {
                /*如果盖体温度达到设定温度则握手阶段后不再加热*/
                if (runtimeInfo.TargetTemp != 0 && Math.Abs(runtimeInfo.CoverTemp - this.Experiment.RunInfo.Program.CoverTemp) <= 5)
                {
                    // On the tick the cover reaches range, only the flag is cleared. Runtime
                    // fields are not copied and run seconds are not counted until the next call
                    // takes the else branch.
                    IsCoverTempControling = false;
                }
                else
                {
                    this.Experiment.RuntimeInfo.CoverTemp = runtimeInfo.CoverTemp;
                    this.Experiment.RuntimeInfo.CoverState = runtimeInfo.CoverState;
                    this.Experiment.RuntimeInfo.TargetTemp = runtimeInfo.TargetTemp;
                }
            }
            else
            {
                // Run seconds come from this counter, not from the instrument. The caller's
                // runtimeInfo object is overwritten before being passed on.
                _runSeconds++;
                runtimeInfo.RunSeconds = _runSeconds;
                ret = UpdateRuntime(runtimeInfo);
            }

            // Runs in both branches, so the temperature curve is also recorded during cover
            // heating.
            UpdateTemp(runtimeInfo);
            return ret;
        }

        private void SynchronizeUpperExperProperties(ExperimentProperty experimentProperty)
        {
            /*与上位机同步的都是不能修改的信息*/
            if (string.IsNullOrEmpty(this.Experiment.Properties.ExperID))
            {
                // Only filled when the local ID is null or empty. An ID that is already set is
                // never replaced by the other instance's value.
                this.Experiment.Properties.ExperID = experimentProperty.ExperID;
            }
        }

        /// <summary>
        /// 在主界面线程中更新内部runtime和temp
        /// </summary>
        /// <param name="runtimeInfo"></param>
        private void SynchronizeUpperRuntimeInfo(RuntimeInfo runtimeInfo)
        {
            // Mirrors the cover-heating gate of SynchronizeRuntimeInfo, but copies the whole
            // runtime without estimating remaining time or adding curve points. Those points
            // arrive through SynchronizeUpperRunInfo instead. It still advances this context's own
            // counters.
            _totalRunSeconds++;

            /*仅仅更新时间和温度*/
            if (this.IsCoverTempControling)
            {
                /*如果盖体温度达到设定温度则握手阶段后不再加热*/
                if (runtimeInfo.TargetTemp != 0 && Math.Abs(runtimeInfo.CoverTemp - this.Experiment.RunInfo.Program.CoverTemp) <= 5)
                {
                    IsCoverTempControling = false;
                }
                else
                {
                    this.Experiment.RuntimeInfo.CoverTemp = runtimeInfo.CoverTemp;
                    this.Experiment.RuntimeInfo.CoverState = runtimeInfo.CoverState;
                    this.Experiment.RuntimeInfo.TargetTemp = runtimeInfo.TargetTemp;
                }
            }
            else
            {
                _runSeconds++;
                runtimeInfo.RunSeconds = _runSeconds;
                this.Experiment.RuntimeInfo.UpdateFrom(runtimeInfo);
            }
        }

        private void SynchronizeUpperRunInfo(RunInfo runInfo)
        {
            this.Experiment.RunInfo.SerialNo = runInfo.SerialNo;
            this.Experiment.RunInfo.StartTime = runInfo.StartTime;
            this.Experiment.RunInfo.EndTime = runInfo.EndTime;
            this.Experiment.RunInfo.Message = runInfo.Message;
            // A null program on the source keeps the current local program.
            if (runInfo.Program != null)
            {
                this.Experiment.RunInfo.Program = runInfo.Program.DeepClone();
            }

            /*用于同步一直到实验完成以前的所有温度点的数据*/
            int runTempCount = this.Experiment.RunInfo.Temps.Count;
            int upperTempCount = runInfo.Temps.Count;
            // Temperatures are matched by index, assuming the local list is a prefix of the
            // source. For example, 10 local and 13 source points appends indices 10 to 12. Equal
            // counts replace only the last point, because UpdateTemp may rewrite that point in
            // place. A longer local list is left unchanged.
            if (runTempCount < upperTempCount)
            {
                for (int i = runTempCount; i < upperTempCount; i++)
                {
                    this.Experiment.RunInfo.Temps.Add(runInfo.Temps[i]);
                }
            }
            else if (runTempCount == upperTempCount && upperTempCount > 0)
            {
                /*把最后一个温度点信息进行同步*/
                this.Experiment.RunInfo.Temps[runTempCount - 1] = runInfo.Temps[upperTempCount - 1];
            }
        }

        private void SynchronizeUpperFlrInfo(RawFlrDataCollection rawFlrDataCollection, int RunFlrIntensityVersion)
        {
            // Locked on the raw data's sync object. Entries are only appended or refreshed in
            // place, and nothing is removed.
            lock (this.Experiment.RawData.SyncObj)
            {
                // Skips everything when the version number is unchanged, even if the source
                // entries themselves differ.
                if (this.Experiment.RunFlrIntensityVersion != RunFlrIntensityVersion)
                {
                    this.Experiment.RunFlrIntensityVersion = RunFlrIntensityVersion;

                    /*注意同步是通过add的方式实现的，且不改变数组当中原有结点的位置。
                     * 所以当在界面线程同步到了内部线程增加的某个荧光条目后，内部线程不应再调用list.Remove等方法移除已经存在的条目。*/
                    if (this.Experiment.RawData.Count < rawFlrDataCollection.Count)
                    {
                        for (int i = this.Experiment.RawData.Count; i < rawFlrDataCollection.Count; i++)
                        {
                            this.Experiment.RawData.Add(rawFlrDataCollection[i]);
                        }
                    }

                    for (int i = 0; i < this.Experiment.RawData.Count; i++)
                    {
                        // Refreshes only the last four entries. With 10 entries, for example,
                        // indices 6 to 9 are updated and earlier ones are treated as final.
                        // Indexing the source by the local count requires the source to be at
                        // least as long as the local list.
                        if (i > this.Experiment.RawData.Count - 5)
                        {
                            this.Experiment.RawData[i].CycleIndex = rawFlrDataCollection[i].CycleIndex;
                            // A null array on the source leaves the local array as it is, rather
                            // than clearing it.
                            if (rawFlrDataCollection[i].AllStepIntensities != null)
                            {
                                this.Experiment.RawData[i].AllStepIntensities = rawFlrDataCollection[i].AllStepIntensities.DeepClone();
                            }
                            if (rawFlrDataCollection[i].Intensities != null)
                            {
                                this.Experiment.RawData[i].Intensities = rawFlrDataCollection[i].Intensities.DeepClone();
                            }
                            if (rawFlrDataCollection[i].RawIntensities != null)
                            {
                                this.Experiment.RawData[i].RawIntensities = rawFlrDataCollection[i].RawIntensities.DeepClone();
                            }
                            this.Experiment.RawData[i].StageIndex = rawFlrDataCollection[i].StageIndex;
                            this.Experiment.RawData[i].Temp = rawFlrDataCollection[i].Temp;
                        }
                    }
                }
            }
        }

        public void SynchronizeUpperExper(Experiment upperExper)
        {
            // Runtime is synchronized before run info, so the tick counters advance before the
            // temperature lists are merged.
            SynchronizeUpperExperProperties(upperExper.Properties);
            SynchronizeUpperRuntimeInfo(upperExper.RuntimeInfo);
            SynchronizeUpperRunInfo(upperExper.RunInfo);
            SynchronizeUpperFlrInfo(upperExper.RawData, upperExper.RunFlrIntensityVersion);
            if (!ArrayHelper.AreEqual(Experiment.Calibration.Gain.Gains, upperExper.Calibration.Gain.Gains))
            {
                this.Experiment.Calibration.Gain.Gains = upperExper.Calibration.Gain.Gains;
            }
        }

        /// <summary>
        /// 进行通道间校准
        /// </summary>
        public void CaliIntensities()
        {
            // Calibration is skipped when raw data is in use. It also needs at least one raw
            // entry, since Last() throws on an empty sequence. It only runs when every intensity
            // of the last sampling channel in that entry is positive.
            if (!Experiment.IsUseRawData)
            {
                int indx = GetLastSamplingChannelIndex();
                if (Experiment.RawData.Last().Intensities[indx].Min() > 0.0)
                {
                    CalibrationAlg calibrationAlg = new CalibrationAlg();
                    Experiment.CaliIntensities = calibrationAlg.Calibrate(Experiment, CalibrationDataType.Intensity);
                }
            }
        }

        /// <summary>
        /// Sampling channels are treated as 1-based, so the last one minus 1 gives the index, or -1
        /// when there are none. The result is clamped to the channel count, taken from the serial
        /// number or from the instrument when that yields 0. For example, channels {1,3,5} with 4
        /// channels gives 4, clamped to 3.
        /// </summary>
        private int GetLastSamplingChannelIndex()
        {
            int idx = -1;
            Byte[] samplingIndexes = this.Experiment.GetSamplingChannels();
            if (samplingIndexes.Length > 0)
                idx = samplingIndexes.Last() - 1;

            Byte maxChIdx = PcrInstrument.GetInstrumentChannelCount(this.Experiment.RunInfo.SerialNo);
            if (maxChIdx == 0)
            {
                maxChIdx = Convert.ToByte(this.Instrument.ChannelCount);
            }
            if (idx >= maxChIdx)
                idx = maxChIdx - 1;

            return idx;
        }

        /// <summary>
        /// Temperatures are stored as Int16 tenths, with the cast truncating: 95.37 becomes 953.
        /// The three cases are a same-second update in place, an extended plateau, or a new point.
        /// </summary>
        private void UpdateTemp(RuntimeInfo runtimeInfo)
        {
            RuntimeInfo upperRuntimeInfo = runtimeInfo;

            /*始终将这一个点加入到温度曲线当中*/
            RunTemp runTemp = new RunTemp()
            {
                Seconds = _totalRunSeconds,
                CoverTemp = (Int16)(upperRuntimeInfo.CoverTemp * 10),
                TargetTemp = (Int16)(upperRuntimeInfo.TargetTemp * 10),
                RealTemp = (Int16)(upperRuntimeInfo.RealTemp * 10)
            };

            RunTemp lastRunTemp = Experiment.RunInfo.Temps.LastOrDefault();
            if (lastRunTemp != null)
            {
                // A repeated second overwrites the last point instead of adding a duplicate
                // timestamp.
                if (runTemp.Seconds == lastRunTemp.Seconds)
                {
                    lastRunTemp.CoverTemp = runTemp.CoverTemp;
                    lastRunTemp.RealTemp = runTemp.RealTemp;
                    lastRunTemp.TargetTemp = runTemp.TargetTemp;
                    runTemp = null;
                }
                else if (Experiment.RunInfo.Temps.Count > 1 && lastRunTemp.CoverTemp == runTemp.CoverTemp && lastRunTemp.TargetTemp == runTemp.TargetTemp && lastRunTemp.RealTemp == runTemp.RealTemp)
                {
                    RunTemp preProRunTemp = Experiment.RunInfo.Temps[Experiment.RunInfo.Temps.Count - 2];
                    if (preProRunTemp.CoverTemp == runTemp.CoverTemp && preProRunTemp.TargetTemp == runTemp.TargetTemp && preProRunTemp.RealTemp == runTemp.RealTemp)
                    {
                        lastRunTemp.Seconds = runTemp.Seconds;
                        runTemp = null;
                    }
                }
            }

            if (runTemp != null)
                Experiment.RunInfo.Temps.Add(runTemp);
        }

        /// <summary>
        /// Looks up the current stage and step by the instrument's indexes, finds the matching run
        /// unit, and adds any unfinished ramp time. It then sums the remaining units into
        /// LeaveRunSeconds and holds that estimate from rising.
        /// </summary>
        private RunUnitInfo UpdateRuntime(RuntimeInfo runtimeInfo)
        {
            RuntimeInfo upperRuntimeInfo = runtimeInfo;

            /*预热/拍照阶段始终增加第一个单元的扫描阶段时间*/
            RunStage runStage = Experiment.RunInfo.Program.Stages[upperRuntimeInfo.RunStage];
            RunStep runStep = runStage.Steps[upperRuntimeInfo.RunStep];

            // The instrument's cycle count wins over the program. The timeline is re-expanded and
            // the cap reset, so the estimate may jump once.
            if (runStage.CycleCount != upperRuntimeInfo.CycleCount)
            {
                runStage.CycleCount = upperRuntimeInfo.CycleCount;
                _runUnits = RunUnitExtender.Extend(Experiment.RunInfo.Program);
                _lastLeaveRunSeconds = 0;
            }

            RunUnitInfo currRunUnitInfo = null;

            /*注意：升温过程推算目前只采用带超温的策略计算预热阶段时间，如果升温阶段单独统计则会使得预计时间与运行时间差距过大。
             * 因此在预热阶段根据当前温度补一段超温时间*/
            if (upperRuntimeInfo.RunStage == 0 && upperRuntimeInfo.RunStep == 0 && upperRuntimeInfo.RunCycle == 0)
            {
                currRunUnitInfo = _runUnits.First();
                double deltaTemp = Math.Abs(upperRuntimeInfo.RealTemp - currRunUnitInfo.TargetTemp);
                if (deltaTemp > 1.0)
                {
                    int leaveSeconds = (int)Math.Round(currRunUnitInfo.HoldingSeconds + RunUnitExtender.Default.OverTempSeconds + deltaTemp / currRunUnitInfo.RampRate);
                    if (upperRuntimeInfo.RunStepLeaveSeconds < leaveSeconds)
                        upperRuntimeInfo.RunStepLeaveSeconds = leaveSeconds;
                }
            }

            int realRunCycle = upperRuntimeInfo.RunCycle;
            // For a dissociation step, the unit is chosen by matching target temperature within
            // 0.0001, starting from the previous step of the current stage. It falls back to the
            // first such unit, and First() throws if none remain. The cycle is taken from that
            // unit.
            if (runStep.IsDissociation)
            {
                /*当前结点可能为360s变性（temp=90 holding=360所有循环中只有10循环开始才需要使用该时间），因而需要跳过该延时(10s)的计算*/
                RunUnitInfo[] stepUnitInfoArr = _runUnits.SkipWhile(x => x.Stage < upperRuntimeInfo.RunStage || x.Stage == upperRuntimeInfo.RunStage && x.Step < upperRuntimeInfo.RunStep - 1).ToArray();
                currRunUnitInfo = stepUnitInfoArr.FirstOrDefault(x => Math.Abs(x.TargetTemp - upperRuntimeInfo.TargetTemp) < 0.0001);
                if (currRunUnitInfo == null)
                    currRunUnitInfo = stepUnitInfoArr.First();

                realRunCycle = currRunUnitInfo.Cycle;
            }

            // Only the start of the program (stage 0, step 0, cycle 0) skips this lookup, and
            // there the preheat unit chosen above is kept.
            if (!(upperRuntimeInfo.RunStage <= 0 && upperRuntimeInfo.RunStep <= 0) || realRunCycle > 0)
            {
                if (!runStep.IsDissociation)
                {
                    currRunUnitInfo = _runUnits.FirstOrDefault(x => x.Stage == upperRuntimeInfo.RunStage && x.Step == upperRuntimeInfo.RunStep && x.Cycle == realRunCycle);
                    if (currRunUnitInfo != null)
                    {
                        // Adds the part of the ramp not yet covered, for rising or falling ramps
                        // alike. For example, start 60, target 95, real 75, rate 2 and RampSeconds
                        // 17.5 give 17.5 - 7.5 = 10 seconds.
                        if (currRunUnitInfo.StartTemp <= upperRuntimeInfo.RealTemp && upperRuntimeInfo.RealTemp < currRunUnitInfo.TargetTemp)
                        {
                            upperRuntimeInfo.RunStepLeaveSeconds += (int)(Math.Round(currRunUnitInfo.RampSeconds - (upperRuntimeInfo.RealTemp - currRunUnitInfo.StartTemp) / currRunUnitInfo.RampRate));
                        }
                        else if (currRunUnitInfo.StartTemp >= upperRuntimeInfo.RealTemp && upperRuntimeInfo.RealTemp > currRunUnitInfo.TargetTemp)
                        {
                            upperRuntimeInfo.RunStepLeaveSeconds += (int)(Math.Round(currRunUnitInfo.RampSeconds - (currRunUnitInfo.StartTemp - upperRuntimeInfo.RealTemp) / currRunUnitInfo.RampRate));
                        }
                    }
                    else
                    {
                        logger.Error("Cannot find current unit : runtime=" + upperRuntimeInfo);
                    }
                }
            }

            // SkipWhile requires _runUnits to be ordered by stage, cycle and step. It drops
            // earlier stages, earlier cycles of this stage, and this cycle's steps up to and
            // including the current one. The current step's own time then comes only from
            // RunStepLeaveSeconds.
            var remainUnitInfos = _runUnits.SkipWhile(x => x.Stage < upperRuntimeInfo.RunStage || (x.Stage == upperRuntimeInfo.RunStage && x.Cycle < realRunCycle) || (x.Stage == upperRuntimeInfo.RunStage && x.Cycle == realRunCycle && x.Step <= upperRuntimeInfo.RunStep)).ToList();

            /*注意，在计算预计剩余时间时，升温阶段时间中采用超温的策略计算。这样计算出的结果比实际延长。然而超温时间原因其实都是从预热阶段和变性阶段后开始的。
             * 如果在每次升温时都采用超温计算其实是非常不科学的，比如PCR循环的总延长时间就与循环次数成正比了。
             * 解决的办法是在预热阶段、变性阶段启动前的单元补充超温的时间*/
            bool ignoreOverTemp = false;
            // Only the exact string "true" turns off the overshoot allowance in the sum.
            if (AppHelper.UserConfig.GetValue("NoOverShootTime") == "true")
                ignoreOverTemp = true;
            upperRuntimeInfo.LeaveRunSeconds = RunUnitExtender.GetTotalRunSeconds(remainUnitInfos, Experiment.GetSamplingChannels().Length, Experiment.Program.IsTubeMode,ignoreOverTemp) + upperRuntimeInfo.RunStepLeaveSeconds;
            // Keeps the estimate from rising once it is positive. For example, with a last value
            // of 300, a new 305 is reported as 300 and 300 is kept, while a new 290 is accepted
            // and stored.
            if (_lastLeaveRunSeconds > 0 && _lastLeaveRunSeconds < upperRuntimeInfo.LeaveRunSeconds)
            {
                logger.Debug("calculate leave run seconds({0}) < last leave run seconds({1}). ", upperRuntimeInfo.LeaveRunSeconds, _lastLeaveRunSeconds);
                upperRuntimeInfo.LeaveRunSeconds = _lastLeaveRunSeconds;
            }
            else
            {
                _lastLeaveRunSeconds = upperRuntimeInfo.LeaveRunSeconds;
            }
            logger.Debug("LeaveRunSeconds={0},RunStepLeaveSeconds={1},realRunCycle={2}", upperRuntimeInfo.LeaveRunSeconds,
                upperRuntimeInfo.RunStepLeaveSeconds, realRunCycle);

            /*在预热阶段之前需要显示目标温度对应的值*/
            if (upperRuntimeInfo.TargetTemp == 0)
                upperRuntimeInfo.TargetTemp = Experiment.RuntimeInfo.TargetTemp;

            Experiment.RuntimeInfo.UpdateFrom(upperRuntimeInfo);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("current/run/leave:{0}/{1}/{2}", (int)Math.Round(Environment.TickCount / 1000.0), Experiment.RuntimeInfo.RunSeconds, Experiment.RuntimeInfo.LeaveRunSeconds);
            }

            // May be null when no unit matched the reported position, a case that is logged above.
            return currRunUnitInfo;
        }

        #endregion
    }
}
