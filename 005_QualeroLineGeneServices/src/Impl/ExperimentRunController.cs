/*
 * Runs one experiment on an instrument and blocks until it ends. In offline mode it sends the
 * start commands itself and follows the run through the instrument's packets; in online mode it
 * hands the start to an upper service and mirrors that service's copy of the experiment. Run
 * registers OnPacketReceived, starts the run, then waits in WaitRunEnd, which polls flags that the
 * packet handlers set on the receive path: _runCompleted, _receivedRuntimeCount,
 * _unknownErrorCount and the shared context's StopReason. SeeRunningExper follows the same
 * wait-and-finish path without registering a handler or sending start commands. Stop, PlusCycle,
 * MinusCycle and SkipCurrentRunStage act on a run in progress, and ProcessAfterRunEnd saves
 * calibration results or report settings once it is over.
 */
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Communications;
using Qualero.LineGene.Communications.Protocols;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Qualero.LineGene.Algorithms;

namespace Qualero.LineGene.Services.Impl
{
    class ExperimentRunController : IExperimentRunController
    {
        private readonly ExperimentRunContext _context;
        /// <summary>
        /// Receives every accepted fluorescence packet; its
        /// IsReceivedCurrentCycleLastChannelIntensity decides when an offline user stop may end the
        /// run, and whether ProcessAfterRunEnd patches the last cycle.
        /// </summary>
        private ReceivedFluorescenceSerive _flrProcessor;

        protected ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by Stop in offline mode; WaitRunEnd acts on it once the current cycle's last
        /// channel intensity has arrived, so the stopped cycle keeps full data.
        /// </summary>
        private bool _userRequestStop = false;
        /// <summary>
        /// Set by a 'd' packet with reason '0', by a runtime packet for an infinite run unit once
        /// the experiment has results, or by UpdateExperiment when the upper service stops with no
        /// stop reason; WaitRunEnd turns it into StopReason Completed.
        /// </summary>
        private bool _runCompleted = false;
        /// <summary>
        /// Incremented for each runtime ('t') packet; WaitRunEnd treats 30 seconds without a change
        /// as losing the instrument.
        /// </summary>
        private int _receivedRuntimeCount = 0;
        /// <summary>
        /// 发生不可预料的错误次数
        /// </summary>
        private int _unknownErrorCount = 0;
        /// <summary>
        /// Once true, OnPacketReceived skips HandleFluorescence, so 'l' packets go on to the later
        /// checks instead.
        /// </summary>
        private bool _ingorReceivedFlrIntensity = false;
        /// <summary>
        /// Created by the first auto-save of a run and set back to null at each start, so all
        /// auto-saves of one run go to one file named by its start time.
        /// </summary>
        private IModelFile<Experiment> _autoSaveExperFile = null;

        public IExperimentRunContext Context { get { return _context; } }
        /// <summary>
        /// 仪器接口(新协议接口)
        /// </summary>
        private IInstrumentEx InstEx { get { return (IInstrumentEx)Context.Instrument; } }
        /// <summary>
        /// The fluorescence processor is built on the same context that this controller reads and
        /// updates.
        /// </summary>
        public ExperimentRunController(ExperimentRunContext context)
        {
            _context = context;
            _flrProcessor = new ReceivedFluorescenceSerive(context);
        }


        /// <summary>
        /// 运行实验
        /// </summary>
        public void Run()
        {
            //报告开始实验开始事件
            if (AppHelper.IsStartupFromMetroUI)
            {
                CommunicateWithMetroUIHelper.InstatanceRunningExperStart(_context.Experiment.Properties.Name);
            }

            // Clearing the file makes the first auto-save of this run create a new file instead of
            // writing into the previous run's file.
            _autoSaveExperFile = null;

            // Flags are reset before the handler is registered, so packets from the new run are
            // not judged against state from an earlier run.
            _userRequestStop = false;
            _runCompleted = false;
            _receivedRuntimeCount = 0;
            // While StopReason is Unknown the waits in WaitRunEnd and UpdateExperiment keep going;
            // any other value, set here by handlers, Stop or SetExperimentStopReason, ends them.
            _context.StopReason = ExperimentStopReason.Unknown;
            _context.SetRunState(RunStatus.Running);
            try
            {
                // Registered inside the try, so the finally removes it even if a later step
                // throws, and before StartRun, so packets sent as soon as the instrument starts
                // are already handled.
                AddReceivedPacketHandler();
                // Sleep is restored in ProcessAfterRunEnd.
                WinSysHelper.DisableSystemSleep();

                // With the local version at 0, the first fluorescence version above zero reported
                // by the upper service is treated as new data and calibrated in UpdateExperiment.
                Context.Experiment.RunFlrIntensityVersion = 0;
                try
                {
                    // A failed start does not leave Run: it sets StopReason, so WaitRunEnd's loop
                    // ends at once and the stop command, message and cleanup below still run.
                    // Communication and timeout errors map to Communication, any other exception
                    // to StartRunException.
                    StartRun();
                }
                catch (CommunicationException e1)
                {
                    logger.Error(e1);
                    _context.StopReason = ExperimentStopReason.Communication;
                }
                catch (TimeoutException e2)
                {
                    logger.Error(e2);
                    _context.StopReason = ExperimentStopReason.Communication;
                }
                catch (Exception e)
                {
                    logger.Error(e);
                    _context.StopReason = ExperimentStopReason.StartRunException;
                }


                logger.Info("Experiment start.");
                try
                {
                    // If the wait throws, offline mode sends StopRun and waits for its reply; an
                    // error from that is swallowed so the message, cleanup and finally still run.
                    WaitRunEnd();
                }
                catch (Exception e)
                {
                    logger.Error("Stop run because of exception:" + e.ToString());
                    try
                    {
                        if (!AppHelper.IsOnlineMode)//在线模式下由上层服务特意处理
                        {
                            //stop run
                            var stopRun = InstEx.CreateProtocol<StopRunProtocol>();
                            stopRun.WaitReply = true;
                            stopRun.Execute();
                        }
                     
                    }
                    catch (Exception)
                    {
                    }
                }

                // The message key is built from the enum name, e.g. "ExperimentStopReason."
                // followed by the name of UserStop.
                if (_context.StopReason != ExperimentStopReason.Completed)//上层保证了提示信息
                    _context.Experiment.RunInfo.Message = I18nHelper.GetMessage(string.Format("ExperimentStopReason.{0}", I18nHelper.GetEnumName(_context.StopReason)));
                // Removed before ProcessAfterRunEnd so no new packet changes the experiment while
                // it is finished; the finally removes it again for exits by exception. Delegates
                // made from the same method and instance compare equal, so a newly created
                // delegate matches the registered one.
                RemoveReceivedPacketHandler();
                ProcessAfterRunEnd();
            }
            finally
            {
                if (AppHelper.IsStartupFromMetroUI)
                {
                    CommunicateWithMetroUIHelper.InstatanceRunningExperStop();
                }
                RemoveReceivedPacketHandler();
                // Set in the finally, so every exit from Run, including one by exception, reaches
                // Stopped.
                _context.SetRunState(RunStatus.Stopped);
                logger.Info("Experiment stop.(StopReason={0})", Context.StopReason);
            }
        }


        private void StartRun()
        {
            // Read once and used in both the online and the offline branch.
            var alarmSetting = BuzzerAlarmSettingHelper.ReadAlarmSetting();
            // Online, the upper service drives the instrument; this call then blocks in
            // UpdateExperiment until that service reports the run stopped, a stop reason times
            // out, or too many empty replies arrive, so the WaitRunEnd that follows usually finds
            // _runCompleted or StopReason already set.
            if (AppHelper.IsOnlineMode)
            {
                Context.Instrument.ReadPMTInfo();
                Context.Instrument.ReadRunMinutes();
                // CheckControlPermission later compares this UserID with the current user's.
                Context.Experiment.Properties.UserID = UpperService.CurrentUserSet.UserInfo.UserID.ToString();
                Context.Experiment.Properties.UserName = UpperService.CurrentUserSet.UserInfo.UserName;
                UpperService.Current.RunExperServProvider.StartRunUpper(Context, alarmSetting);

                UpdateExperiment();
            }
            else
            {

                var program = Context.Experiment.RunInfo.Program;

                //先STOP RUN.
                var stopRun = InstEx.CreateProtocol<StopRunProtocol>();
                // A stop is sent first so the instrument leaves any earlier run before it gets the
                // new settings.
                stopRun.Execute();

                Context.Instrument.ReadPMTInfo();

                //send light
                var sendLight = InstEx.CreateProtocol<SendLightProtocol>();
                sendLight.PlateType = InstEx.PlateType;
                sendLight.GainSetting = Context.Experiment.GainSetting;
                sendLight.Experiment = Context.Experiment;

                // Reference gain measurements send per-channel independent gain; all other
                // experiments send reference gain.
                if (ExperimentPurpose.IsReferenceGainMeasurement(Context.Experiment))
                    sendLight.RealGainType = GainType.PerChannelIndepence;
                else
                {
                    sendLight.RealGainType = GainType.ReferenceGain;

                    //在实验的gainType为PerChannelIndepence情况下仍然可能用统一增益（通过设置Calibration.Gain.Gains使用统一增益）
                    if (ExperimentEditor.CanUseAutoGain(Context.Experiment)
                        && Context.Experiment.Calibration.Gain.GainType == GainType.PerChannelIndepence)
                    {
                        // When auto gain is allowed but the calibration says per-channel gain,
                        // every entry of Gains is set in place to AppConsts.DefaultGain before the
                        // light command runs, which changes the experiment's calibration data
                        // itself.
                        for (int i = 0; i < Context.Experiment.Calibration.Gain.Gains.Length; i++)
                            Context.Experiment.Calibration.Gain.Gains[i] = AppConsts.DefaultGain;
                    }
                }

                sendLight.Execute();

                //set buzzer
                var bep = InstEx.CreateProtocol<SetAlarmModeProtocol>();
                bep.IsAlarmEnabled = alarmSetting.IsAlarmEnabled;
                bep.AlarmSeconds = (byte)alarmSetting.AlarmSeconds;
                bep.Execute();

                //temp control	
                var tempControl = InstEx.CreateProtocol<SetCoverTempOrTubeVolumeProtocol>();
                tempControl.IsCoverEnabled = program.IsCoverEnabled;
                tempControl.CoverTemp = program.CoverTemp;
                tempControl.TubeVolume = program.TubeVolume;
                tempControl.Execute();

                //send run stage
                var runStageProtocol = InstEx.CreateProtocol<SendRunStageProtocol>();

                // One SendRunStage command per entry of RunStage01s, in list order, reusing one
                // protocol object; each gets the same fast-mode flag.
                foreach (var item in _context.RunStage01s)
                {
                    runStageProtocol.RunStage = item;
                    runStageProtocol.IsFastMode = program.IsFastControl;
                    runStageProtocol.Execute();
                }

                //Run				
                var start = InstEx.CreateProtocol<StartRunProtocol>();
                start.IsTubeMode = program.IsTubeMode;
                start.Execute();
                // Read after the start command, where the online branch reads it before handing
                // over.
                Context.Instrument.ReadRunMinutes();

            }
        }

        private void UpdateExperiment()
        {
            // Counts consecutive null replies; a non-null reply resets it. Exceptions also add to
            // it, but only a null reply checks it, and more than 100 at about one second each ends
            // the wait with StartRunException.
            const int errorCountThreshold = 100;
            Experiment updatedExper = null;
            int errorCount = 0;

            //为了防止仪器忽然中断，客户端收不到运行完成信息而客户端的等待实验结束阻塞，设置超时。
            //StopReason有被设置或者服务器设置了运行完成后，一定时间内还无法获取Experiment就会跳出循环
            bool isTimeoutBegan = false;
            // Counts down one per loop pass of about one second, starting only once StopReason
            // leaves Unknown; e.g. after a user stop the loop gives up about 120 seconds later if
            // the service never reports Stopped.
            int waitEndTimeout = 120;//秒

            do
            {
                System.Threading.Thread.Sleep(1000);

                // Once started, the countdown never stops, even if StopReason is later reset.
                if (_context.StopReason != ExperimentStopReason.Unknown)
                {
                    isTimeoutBegan = true;
                }

                if (isTimeoutBegan)
                {
                    waitEndTimeout--;
                    if (waitEndTimeout <= 0)
                    {
                        break;
                    }
                }

                try
                {
                    updatedExper = UpperService.Current.RunExperServProvider.GetRunningExperiment();
                    if (updatedExper == null)
                    {
                        errorCount++;
                        if (errorCount > errorCountThreshold)
                        {
                            _context.StopReason = ExperimentStopReason.StartRunException;
                            logger.Error("Stop run because of too many error.");
                            break;
                        }
                        else
                        {
                            // In a do-while, continue jumps to the condition, which loops again
                            // because updatedExper is null.
                            continue;
                        }
                    }
                    else if (errorCount != 0)
                    {
                        errorCount = 0;
                    }


                    //一定要在_context.SynchronizeUpperExper(updatedExper);操作之前

                    bool needCaliIntensities = false;
                    // Checked against the local version before it is overwritten; e.g. local 3 and
                    // upper 5 mark new data, equal versions do not.
                    if (_context.Experiment.RunFlrIntensityVersion < updatedExper.RunFlrIntensityVersion)
                    {
                        //有新的荧光数据，需要校准
                        needCaliIntensities = true;
                    }

                    _context.SynchronizeUpperExper(updatedExper);

                    // Only normal experiments are calibrated; calibration-purpose runs keep raw
                    // intensities.
                    if (needCaliIntensities && ExperimentPurpose.IsNormalExperiment(_context.Experiment))
                    {
                        _context.CaliIntensities();
                    }

                    if (updatedExper.RunState == RunStatus.Stopped)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    errorCount++;
                    logger.Info(ex.Message); ; ; ;
                }
            } while (updatedExper == null || updatedExper.RunState != RunStatus.Stopped);


            // Ending with no stop reason means the service reported Stopped on its own, which
            // counts as completed; a timeout or error end leaves a reason set and no completion.
            if (Context.StopReason == ExperimentStopReason.Unknown)
            {
                _runCompleted = true;
            }
        }

        /// <summary>
        /// 等到实验运行结束
        /// </summary>
        private void WaitRunEnd()
        {

            // Poll period in ms; it also sets the step added to the runtime watchdog each pass.
            const int waitExceptionInterval = 100;
            const int autoSaveInterval = 30000;//自动保存间隔(ms)


            // TickCount is in ms; the first auto-save happens 30 s after the wait begins.
            int autoSaveCounter = System.Environment.TickCount;//自动保存计数器-开始时间
            long lastRuntimeCount = _receivedRuntimeCount;
            int dueSeconds = 0;
            while (!_runCompleted && Context.StopReason == ExperimentStopReason.Unknown)
            {

                if (_userRequestStop)
                {
                    //在线运行用户请求停止，不需要等待荧光数据到达-上层会通过Stop(Reason)来停止
                    if (AppHelper.IsOnlineMode) break;

                    if (_flrProcessor.IsReceivedCurrentCycleLastChannelIntensity)
                    {
                        logger.Debug("User stop experiment.last channel intensity is received.");
                        _ingorReceivedFlrIntensity = true;//最后一个通道的荧光强度信息已经接收到了,不再接收仪器传递的荧光信息
                        _context.StopReason = ExperimentStopReason.UserStop;
                        break;
                    }
                }

                // A lost connection ends the wait at once with Communication and skips the stop
                // command below, which needs a connection anyway.
                if (!Context.Instrument.IsConnected)
                {
                    _context.StopReason = ExperimentStopReason.Communication;
                    return;
                }

                System.Threading.Thread.Sleep(waitExceptionInterval);


                //定时运行时间一直不刷新
                if (lastRuntimeCount == _receivedRuntimeCount)
                {
                    // Although named in seconds, this holds ms: each 100 ms pass without a new
                    // runtime packet adds 100, and any new packet resets it to 0.
                    dueSeconds += waitExceptionInterval;
                }
                else
                {
                    dueSeconds = 0;
                    lastRuntimeCount = _receivedRuntimeCount;
                }


                // E.g. after 301 passes with no runtime packet the value is 30100, over 30000, and
                // the wait returns with StopReason unchanged and no stop command sent.
                if (dueSeconds > 30000) //运行时间更新时间间隔>30000ms
                {
                    logger.Error("Stop run because of disconnect from instrument.");
                    return;
                }
                // More than 10 handler exceptions or unrecognised communication faults end the
                // loop; being still connected and not completed, an offline run then gets a stop
                // command below.
                if (_unknownErrorCount > 10)
                {
                    logger.Error("Stop run because of too many unhandled exception.");
                    _context.StopReason = ExperimentStopReason.Unknown;
                    break;
                }

                // E.g. a counter of 1000000 triggers a save once TickCount passes 1030000; a
                // failed save is only logged, and the counter is still reset, so the next try
                // comes 30 s later.
                if (autoSaveCounter + autoSaveInterval < System.Environment.TickCount)
                {
                    try
                    {
                        AutoSaveExperiment(Context.Experiment);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("AutoSaveExperiment Error:" + ex.ToString());
                    }

                    autoSaveCounter = System.Environment.TickCount;
                }
            }

            // Reached after a user stop, a stop reason from elsewhere or the error limit; the
            // instrument is still running and is stopped here offline, while online the upper
            // service stops it.
            if (!_runCompleted && Context.Instrument.IsConnected)
            {
                //当 用户请求停止时 ，_runCompleted 为false,当上层服务StopReason被设置时也是false的情况。
                //此时都仍然是在运行，需要停止
                if (!AppHelper.IsOnlineMode)
                {
                    try
                    {
                        var stopRun = InstEx.CreateProtocol<StopRunProtocol>();
                        stopRun.Execute();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }


            }

            //有时，开始协议已经无法执行了，因为仪器已经把运行完成结果发过来了。
            if (_runCompleted)
            {
                // Completion overrides any stop reason set while the wait was running.
                _context.StopReason = ExperimentStopReason.Completed;
            }
        }


        private void AddReceivedPacketHandler()
        {
            // Inserted at the front of PacketHandlers instead of appended after the existing
            // handlers.
            InstEx.PacketHandlers.Insert(0, OnPacketReceived);
        }

        private void RemoveReceivedPacketHandler()
        {
            InstEx.PacketHandlers.Remove(OnPacketReceived);
        }

        #region 运行中的实验状态监视
        /// <summary>
        /// 运行实验
        /// </summary>
        public void SeeRunningExper()
        {
            //报告开始实验开始事件
            if (AppHelper.IsStartupFromMetroUI)//UI没有执行启动服务，需要由客户端报告开始实验
            {
                CommunicateWithMetroUIHelper.InstatanceRunningExperStart(_context.Experiment.Properties.Name);
            }

            // Same reset as in Run; no packet handler is registered here, so every flag change
            // comes from UpdateExperiment.
            _autoSaveExperFile = null;

            _userRequestStop = false;
            _runCompleted = false;
            _receivedRuntimeCount = 0;
            _context.StopReason = ExperimentStopReason.Unknown;
            _context.SetRunState(RunStatus.Running);
            try
            {
                WinSysHelper.DisableSystemSleep();

                Context.Experiment.RunFlrIntensityVersion = 0;
                try
                {
                    // Follows an experiment already running on the upper service instead of
                    // sending start commands.
                    UpdateExperiment();
                }
                catch (CommunicationException e1)
                {
                    logger.Error(e1);
                    _context.StopReason = ExperimentStopReason.Communication;
                }
                catch (TimeoutException e2)
                {
                    logger.Error(e2);
                    _context.StopReason = ExperimentStopReason.Communication;
                }
                catch (Exception e)
                {
                    logger.Error(e);
                    _context.StopReason = ExperimentStopReason.StartRunException;
                }


                logger.Info("Experiment start.");
                try
                {
                    WaitRunEnd();
                }
                catch (Exception e)
                {
                    // Unlike Run, no stop command is sent when the wait throws.
                    logger.Error("Stop run because of exception:" + e.ToString());
                }

                if (_context.StopReason != ExperimentStopReason.Completed)//上层保证了提示信息
                    _context.Experiment.RunInfo.Message = I18nHelper.GetMessage(string.Format("ExperimentStopReason.{0}", I18nHelper.GetEnumName(_context.StopReason)));

                ProcessAfterRunEnd();
            }
            finally
            {
                if (AppHelper.IsStartupFromMetroUI)
                {
                    CommunicateWithMetroUIHelper.InstatanceRunningExperStop();
                }
                _context.SetRunState(RunStatus.Stopped);
                logger.Info("Experiment stop.(StopReason={0})", Context.StopReason);
            }
        }
        #endregion
        /// <summary>
        /// Returns true only if the current user has the "exper:run" permission and is the user
        /// recorded on the experiment.
        /// </summary>
        public bool CheckControlPermission()
        {
            //只有当进了开始实验界面后才可以检测到Experiment，所以 NeedLoginController 不能检测控制权限
            if (!UpperService.CurrentUserSet.UserPermissions.Contains("exper:run"))
            {
                return false;
            }


            // Compares the stored UserID string with the current user's ID converted to text.
            if (!Context.Experiment.Properties.UserID.Equals(UpperService.CurrentUserSet.UserInfo.UserID.ToString()))
            {
                return false;
            }
            return true;
        }
        #region 运行中的实验操作
        /// <summary>
        /// 停止实验
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="isWaitUntilStop">等待停止</param>
        public void Stop(ExperimentStopReason reason, bool isWaitUntilStop = true)
        {
            logger.Debug("User request stop experiment.");
            // Online, the stop command is sent without waiting for a reply and StopReason becomes
            // UserStop, which starts UpdateExperiment's 120-second countdown.
            if (AppHelper.IsOnlineMode)
            {
                var stopRun = InstEx.CreateProtocol<StopRunProtocol>();
                stopRun.WaitReply = false;  //Stop Run 后仪器会立即回复
                stopRun.Execute();
                _context.StopReason = ExperimentStopReason.UserStop;

                // Spins in 10 ms steps until the experiment's run state becomes Stopped.
                if (isWaitUntilStop)
                {
                    //等到服务器监控线程获取到实验运行完成的状态
                    // _runCompleted 可能会为true 即成功完成
                    while (Context.Experiment.RunState != RunStatus.Stopped)
                        System.Threading.Thread.Sleep(10);
                }
            }
            else
            {
                // Offline, only the flag is set; WaitRunEnd decides when the run actually ends.
                _userRequestStop = true;

                if (isWaitUntilStop)
                {
                    // Spins until the run is no longer running, so it must be called from a thread
                    // other than the one blocked in Run.
                    while (Context.IsRunning)
                        System.Threading.Thread.Sleep(10);
                }
            }

        }

        /// <summary>
        /// 增加当前周期
        /// </summary>
        public void PlusCycle()
        {
            if (!Context.IsRunning) return;

            //为防止协议之间的间隔，造成修改了别的阶段的周期数，所以预外存储下当前阶段索引，并作条件处理
            int currentRunStage = Context.Experiment.RuntimeInfo.RunStage;

            // Sent even when the local count below is left unchanged.
            PlusAndMinusCycleProtocol p = InstEx.CreateProtocol<PlusAndMinusCycleProtocol>();
            p.IsPlusCycle = true;
            p.Execute();


            //修改上位机数据的一致性,仪器状态染回可能会慢于手工操作
            if (Context.Experiment.RuntimeInfo.RunStage == currentRunStage &&
                Context.Experiment.RunInfo.Program.Stages[currentRunStage].CycleCount < 99)
            {
                // Local count is raised only if the stage did not change while the command ran and
                // the count is below 99; e.g. 98 becomes 99, 99 stays 99.
                Context.Experiment.RunInfo.Program.Stages[currentRunStage].CycleCount++;
            }
        }
        /// <summary>
        /// 减少当前周期
        /// </summary>
        public void MinusCycle()
        {
            if (!Context.IsRunning) return;

            //为防止协议之间的间隔，造成修改了别的阶段的周期数，所以预外存储下当前阶段索引，并作条件处理
            int currentRunStage = Context.Experiment.RuntimeInfo.RunStage;

            PlusAndMinusCycleProtocol p = InstEx.CreateProtocol<PlusAndMinusCycleProtocol>();
            p.IsPlusCycle = false;
            p.Execute();

            //修改上位机数据的一致性,仪器状态响应可能会慢于手工操作
            if (Context.Experiment.RuntimeInfo.RunStage == currentRunStage &&
                Context.Experiment.RuntimeInfo.RunCycle < Context.Experiment.RunInfo.Program.Stages[currentRunStage].CycleCount)
            {
                // Local count is lowered only while the current cycle index is below it; e.g.
                // RunCycle 4 with count 5 gives 4, while RunCycle 5 with count 5 stays 5.
                Context.Experiment.RunInfo.Program.Stages[currentRunStage].CycleCount--;
            }
        }
        /// <summary>
        /// 跳过本运行阶段
        /// </summary>
        public void SkipCurrentRunStage()
        {
            if (!Context.IsRunning) return;

            // On the last stage a skip becomes a user stop, which by default waits for the run to
            // end.
            if (Context.Experiment.RuntimeInfo.RunStage == Context.Experiment.RunInfo.Program.Stages.Count - 1)
                Stop(ExperimentStopReason.UserStop);
            else
            {
                var skipCurrentRunStage = InstEx.CreateProtocol<SkipCurrentRunStageProtocol>();
                skipCurrentRunStage.Execute();
            }
        }
        #endregion

        /// <summary>
        /// Checks are tried in order and the first that returns true ends processing; each returns
        /// pc.Handled, so a packet already marked handled on entry stops at the first check.
        /// </summary>
        private void OnPacketReceived(HandlePacketContext pc)
        {
            try
            {
                if (HandleRuntimeInfo(pc))
                    return;

                //可以接收荧光数据，且上次荧光强度已经接收
                if (!_ingorReceivedFlrIntensity && HandleFluorescence(pc))
                    return;


                if (HandleDryOrRunEnd(pc))
                    return;


                //由于协议解析错误处理，执行协议引发的错误的返回数据先由DLL的消息处理者处理了
                if (HandleInstrumentFalt(pc))
                    return;
                // Communication fault packets are only examined in online mode.
                if (AppHelper.IsOnlineMode)
                {
                    if (HandleCommunicationFalt(pc))
                        return;
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions are counted instead of rethrown; WaitRunEnd ends the run when
                // the count passes 10.
                _unknownErrorCount++;
                logger.Error(ex);
            }
        }

        private bool HandleInstrumentFalt(HandlePacketContext pc)
        {
            // Every 'o' fault is stored on the context and marked handled; only fatal ones stop
            // the run.
            if (pc.Packet.Command == 'o')
            {
                var falt = PacketParser.ParseInstrumentFalt(pc.Packet);
                pc.Handled = true;
                _context.Falt = falt;
                if (InstrumentFaltHelper.IsFatal(falt))
                {
                    _context.StopReason = ExperimentStopReason.InstrumentFalt;
                }
            }
            return pc.Handled;
        }
        private bool HandleDryOrRunEnd(HandlePacketContext pc)
        {
            if (pc.Packet.Command == 'd')
            {
                char reason = PacketParser.ParseDryOrRunEnd(pc.Packet);
                // Only reason '0' marks completion; any other reason leaves the packet unhandled
                // for the later checks.
                if (reason == '0')
                {
                    pc.Handled = true;
                    _runCompleted = true;
                }
            }
            return pc.Handled;
        }
        private bool HandleRuntimeInfo(HandlePacketContext pc)
        {

            if (pc.Packet.Command == 't')
            {
                var runtime = PacketParser.ParseRuntimeInfo(pc.Packet, InstEx.InstFeature);

                if (logger.IsDebugEnabled)
                    logger.Debug("HandleRuntimeInfo runtime=" + runtime.ToString());
                // Stage and step are narrowed to bytes because the conversion takes byte
                // references.
                byte runStep = (byte)runtime.RunStep;
                byte runStage = (byte)runtime.RunStage;
                //MultiStage事件是合并的，需要转为真正的RunStage编号
                RunStage01.ConvertStageAndStepIndex(_context.RunStage01s, ref runStage, ref runStep);
                runtime.RunStage = runStage;
                runtime.RunStep = runStep;
                // Stage and step are converted before syncing, so the context sees real stage
                // numbers instead of merged multi-stage ones.
                var currRunUnit = _context.SynchronizeRuntimeInfo(runtime);

                pc.Handled = true;

                // Counted after syncing; this feeds WaitRunEnd's 30-second watchdog.
                _receivedRuntimeCount++;
                //for  Group  Infinate
                if (currRunUnit != null && currRunUnit.IsInfinite && _context.Experiment.HasResult())
                {
                    // An infinite run unit never finishes by itself, so it counts as complete once
                    // the experiment has results.
                    _runCompleted = true;
                }
            }
            return pc.Handled;
        }
        /// <summary>
        /// 处理接收到的荧光数据
        /// </summary>
        /// <param name="pc"></param>
        /// <returns></returns>
        private bool HandleFluorescence(HandlePacketContext pc)
        {

            if (pc.Packet.Command == 'l')
            {
                FluorescenceInfo fltInfo = PacketParser.ParseFluorescence(pc.Packet, InstEx.InstFeature);

                //MultiStage事件是合并的，需要转为真正的RunStage编号
                byte stepIndex = 0;
                // Step starts at 0 because the packet carries only a stage; the conversion may
                // change both.
                byte stageIndex = fltInfo.Stage;
                RunStage01.ConvertStageAndStepIndex(_context.RunStage01s, ref stageIndex, ref stepIndex);
                fltInfo.Stage = stageIndex;
                fltInfo.Step = stepIndex;

                // Indexed with the converted stage, so Program.Stages must contain that index.
                RunStage runStage = Context.Experiment.RunInfo.Program.Stages[stageIndex];
                //对于带溶解曲线阶段的多阶段事件特殊处理
                //仪器返回的溶解曲线阶段的数据的Cycle=0，但是对于软件界面显示Cycle应该为累计所有阶段的cycle+1
                if (runStage.StageType == RunStageType.SolubilityCurving)
                {
                    // For a melt-curve stage the cycle comes from the last raw record of that
                    // stage: same temperature keeps its cycle index, a new one adds 1. E.g. last
                    // cycle 7 at 85.0 gives 8 for a packet at 85.5 and 7 for one at 85.0; with no
                    // earlier record the parsed cycle stays.
                    RawFlrData lastCycle = Context.Experiment.RawData.
                        Where(x => x.StageIndex == stageIndex).LastOrDefault();//上一次所有通道的数据

                    if (lastCycle != null)
                    {
                        fltInfo.Cycle = lastCycle.CycleIndex;

                        if (lastCycle.Temp != fltInfo.Temp)
                            fltInfo.Cycle++;
                    }
                }
                // Stage, cycle and channel are logged 1-based.
                logger.Info("received fluorescence.stage={0},cycle={1},channel={2}",
                            fltInfo.Stage + 1,
                            fltInfo.Cycle + 1,
                            fltInfo.Channel + 1);
                // Channels at or beyond the valid channel count are dropped but still marked
                // handled.
                if (fltInfo.Channel < Context.Experiment.GetValidChannelCount())
                    _flrProcessor.Process(fltInfo);


                pc.Handled = true;
            }
            return pc.Handled;
        }
        /// <summary>
        /// 实验完成后的处理
        /// </summary>
        void ProcessAfterRunEnd()
        {

            // Undoes the sleep block set at the start of Run or SeeRunningExper.
            WinSysHelper.RestoreSystemSleepState();
            if (_context.StopReason == ExperimentStopReason.Completed)
            {
                // On completion, calibration-purpose runs save their results; both crosstalk kinds
                // use the same save call.
                if (ExperimentPurpose.IsBaselineMeasurement(_context.Experiment))
                {
                    CaliBackgroundHelper.Save(_context.Experiment, _context.Experiment.GainSetting);
                }
                else if (ExperimentPurpose.IsCrosstalkCorrectionParameterMeasurement(_context.Experiment))
                {
                    CaliCrosstalkHelper.Save(_context.Experiment, _context.Experiment.GainSetting);
                }
                else if (ExperimentPurpose.IsCrosstalkGainParameterMeasurement(_context.Experiment))
                {
                    CaliCrosstalkHelper.Save(_context.Experiment, _context.Experiment.GainSetting);
                }
                else if (ExperimentPurpose.IsReferenceGainMeasurement(_context.Experiment))
                {
                    ReferenceGainHelper.Save(_context.Experiment);
                }
                else if (!ExperimentPurpose.IsWellCalMeasurement(_context.Experiment))
                {
                    //补上报告和融解曲线设置
                    Experiment exper = _context.Experiment;

                    // Other non-well-calibration runs get the absolute and melt report settings; a
                    // load failure is only logged and the run still finishes.
                    try
                    {
                        exper.Report.Setting = ReportConfigHelper.LoadSetting(ReportType.Absolute, true);
                        exper.Report.MeltSetting = ReportConfigHelper.LoadSetting(ReportType.Melt, true);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Failed to set setting of report, error:" + ex.Message);
                    }
                }
            }
            else
            {
                // A run that ended early with its last cycle incomplete has that cycle's
                // intensities patched.
                if (!_flrProcessor.IsReceivedCurrentCycleLastChannelIntensity)
                {
                    _flrProcessor.PatchLastCycleIntensities();
                }
            }

        }

        private void AutoSaveExperiment(Experiment exper)
        {
            logger.Debug("AutoSaveExperiment");

            if (_autoSaveExperFile == null)
            {
                // The file name is the run's start time in yyyyMMddHHmmss form plus the localized
                // experiment file extension, inside the configured auto-save folder.
                string autoSaveFilePath = AppHelper.Config.GetAutoSaveDir();
                autoSaveFilePath = System.IO.Path.Combine(autoSaveFilePath, exper.RunInfo.StartTime.ToString("yyyyMMddHHmmss") + I18nHelper.GetMessage("PcrFileExt.Experiment"));

                _autoSaveExperFile = ExperimentFileHelper.GetFile(autoSaveFilePath);
            }
            _autoSaveExperFile.Save(exper);

        }


        public void SetExperimentStopReason(ExperimentStopReason reason)
        {
            // Any value other than Unknown ends WaitRunEnd's loop and starts UpdateExperiment's
            // countdown.
            _context.StopReason = reason;
        }
        /// <summary>
        /// 通信错误
        /// </summary>
        /// <param name="pc"></param>
        /// <returns></returns>
        private bool HandleCommunicationFalt(HandlePacketContext pc)
        {
            if (pc.Packet.Command == (char)ProtocolTypes.CommunicationFalt)
            {
                // The first body byte names the failed kind; an instrument fault stops the run,
                // any other is counted toward WaitRunEnd's limit of 10.
                var id = (char)pc.Packet.Body[0];
                pc.Handled = true;
                if (id.Equals((char)ProtocolTypes.InstrumentFalt))
                {
                    _context.StopReason = ExperimentStopReason.InstrumentFalt;
                }
                else
                {
                    _unknownErrorCount++;
                }

            }
            return pc.Handled;
        }



    }
}
