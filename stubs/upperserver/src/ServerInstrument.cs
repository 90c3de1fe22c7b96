// Stand-in for the upper server: one PCR instrument attached to it, simulated. It keeps the
// instrument's settings, dries, adjusts the X axis and runs an experiment on a fast clock so that
// a client polling the running experiment sees it progress and end.
namespace Qualero.LineGene.Stubs.UpperServer
{
    using System;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;

    /// <summary>
    /// A simulated instrument. A run plays the program one step per tick: the runtime information
    /// moves to the step, and after the tick a scanning step adds one fluorescence reading. Stage
    /// indexes are those of the program (melting stages are not split); a step held forever
    /// (int.MaxValue seconds) lasts until a stop or a skip.
    /// </summary>
    public class ServerInstrument
    {
        public const int ChannelCount = 8;
        private const double Baseline = 300;
        private const double Plateau = 9000;
        private const double UnknownQuantity = 1e4;
        private const int ColumnPitch = 90;

        private readonly object _sync = new object();
        private readonly UpperServerSettings _settings;
        private readonly Action<ServerInstrument, Packet> _notify;
        private readonly InstrumentFeature _feature;

        private string _serialNo;
        private int _runMinutes = 120;
        private PMTInfoCollection _pmt;
        private byte[] _gains = new byte[] { 4, 4, 4, 4, 4, 4, 4, 4 };
        private ushort[] _coff = new ushort[0];
        private bool _isDrying;
        private bool _isNeedDry;
        private bool _isRackOpen;
        private int[,] _xAxisResult;

        private Experiment _runExper;
        private Thread _runThread;
        private volatile bool _stopRequested;
        private volatile bool _skipRequested;

        /// <param name="notify">Sends a notification packet to the clients connected to the instrument.</param>
        public ServerInstrument(InstrumentSetting setting, UpperServerSettings settings, Action<ServerInstrument, Packet> notify)
        {
            _settings = settings;
            _notify = notify;
            PortName = setting.PortName;
            _serialNo = setting.SerialNo;
            PlateType plateType = setting.WellCount == 96 ? PlateType.Pt96 : setting.WellCount == 48 ? PlateType.Pt48 : PlateType.Pt16;
            _feature = new InstrumentFeature(4, plateType, (byte)(setting.SerialNo[0] - '0'));
            _pmt = new PMTInfoCollection();
            _pmt.Add(new PMTInfo { Sensitivity = 100 });
            if (_feature.ChannelCount >= 6) _pmt.Add(new PMTInfo { Sensitivity = 100 });
        }

        public string PortName { get; private set; }

        public InstrumentFeature Feature
        {
            get { return _feature; }
        }

        public bool IsRunning
        {
            get
            {
                lock (_sync)
                    return _runExper != null && _runExper.RunState == RunStatus.Running;
            }
        }

        public string SerialNo
        {
            get { lock (_sync) return _serialNo; }
            set { lock (_sync) _serialNo = value; }
        }

        public int RunMinutes
        {
            get { lock (_sync) return _runMinutes; }
            set { lock (_sync) _runMinutes = value; }
        }

        public PMTInfoCollection PMT
        {
            get { lock (_sync) return _pmt; }
            set { lock (_sync) _pmt = value; }
        }

        public byte[] Gains
        {
            get { lock (_sync) return _gains; }
            set { lock (_sync) _gains = value; }
        }

        public ushort[] Coff
        {
            get { lock (_sync) return _coff; }
            set { lock (_sync) _coff = value; }
        }

        /// <summary>
        /// Whether the sample rack is out.
        /// </summary>
        public bool IsRackOpen
        {
            get { lock (_sync) return _isRackOpen; }
            set { lock (_sync) _isRackOpen = value; }
        }

        public InstrumentFaltType Falt
        {
            get { return InstrumentFaltType.None; }
        }

        public InstrumentState GetState()
        {
            lock (_sync)
            {
                bool isRunning = _runExper != null && _runExper.RunState == RunStatus.Running;
                return new InstrumentState
                {
                    SerialNo = _serialNo,
                    ConnectedAddress = InstrumentAddress.CreateSerialAddress(PortName),
                    IsConnected = true,
                    IsKeepAlive = true,
                    IsBusy = isRunning || _isDrying,
                    IsDrying = _isDrying,
                    IsNeedDry = _isNeedDry,
                    InstFeature = _feature,
                };
            }
        }

        /// <summary>
        /// Drying ends after the set time with a drying-end notification. False when busy.
        /// </summary>
        public bool StartDry()
        {
            lock (_sync)
            {
                if (_isDrying || (_runExper != null && _runExper.RunState == RunStatus.Running))
                    return false;
                _isDrying = true;
            }
            Timer timer = null;
            timer = new Timer(x =>
            {
                lock (_sync)
                {
                    _isDrying = false;
                    _isNeedDry = false;
                }
                _notify(this, PacketBuilder.BuildDryOrRunEnd('1'));
                timer.Dispose();
            }, null, (int)(_settings.DrySeconds * 1000), Timeout.Infinite);
            return true;
        }

        /// <summary>
        /// After the set time the result (per channel the position over column 1 and over the last
        /// column; 0 for a channel not selected) is sent as a notification and kept for
        /// <see cref="TakeXAxisResult"/>.
        /// </summary>
        public void StartAdjustXAxis(bool[] channelSelected)
        {
            int[,] result = new int[ChannelCount, 2];
            for (int c = 0; c < ChannelCount; c++)
            {
                bool selected = c < channelSelected.Length && channelSelected[c];
                result[c, 0] = selected ? 100 + 10 * c : 0;
                result[c, 1] = selected ? result[c, 0] + (_feature.PlateType.ColumnCount - 1) * ColumnPitch : 0;
            }
            lock (_sync)
                _xAxisResult = null;
            Timer timer = null;
            timer = new Timer(x =>
            {
                lock (_sync)
                    _xAxisResult = result;
                _notify(this, PacketBuilder.BuildOriginInfo(result));
                timer.Dispose();
            }, null, (int)(_settings.XAxisSeconds * 1000), Timeout.Infinite);
        }

        /// <summary>
        /// The X-axis result once, or null while there is none.
        /// </summary>
        public int[,] TakeXAxisResult()
        {
            lock (_sync)
            {
                int[,] result = _xAxisResult;
                _xAxisResult = null;
                return result;
            }
        }

        /// <summary>
        /// Starts the experiment; false when the instrument is busy. <paramref name="onEnd"/> gets the
        /// experiment when the run ends.
        /// </summary>
        public bool StartRun(Experiment exper, Action<Experiment> onStart, Action<Experiment> onEnd)
        {
            lock (_sync)
            {
                if (_isDrying || (_runExper != null && _runExper.RunState == RunStatus.Running))
                    return false;
                if (exper.RunInfo.Program == null)
                    exper.RunInfo.Program = exper.Program.DeepClone();
                exper.RunInfo.SerialNo = _serialNo;
                exper.RunInfo.StartTime = DateTime.Now;
                exper.RunInfo.EndTime = DateTime.MinValue;
                exper.RunInfo.Temps.Clear();
                exper.RawData = new RawFlrDataCollection();
                exper.RunFlrIntensityVersion = 0;
                exper.RunState = RunStatus.Running;
                onStart(exper);
                _runExper = exper;
                _stopRequested = false;
                _skipRequested = false;
                _runThread = new Thread(() => RunLoop(exper, onEnd));
                _runThread.IsBackground = true;
                _runThread.Name = "Run on " + PortName;
                _runThread.Start();
                return true;
            }
        }

        /// <summary>
        /// A copy of the experiment running (or last run) on the instrument; null before any run.
        /// </summary>
        public Experiment GetRunningExperiment()
        {
            lock (_sync)
            {
                if (_runExper == null)
                    return null;
                Experiment copy = _runExper.DeepClone();
                copy.RuntimeInfo.UpdateFrom(_runExper.RuntimeInfo);
                return copy;
            }
        }

        public void StopRun()
        {
            _stopRequested = true;
        }

        public void SkipCurrentStage()
        {
            _skipRequested = true;
        }

        /// <summary>
        /// One cycle more (at most 99) or less (not below the cycle running) in the stage running.
        /// </summary>
        public void PlusOrMinusCycle(bool isPlus)
        {
            lock (_sync)
            {
                if (_runExper == null || _runExper.RunState != RunStatus.Running)
                    return;
                RunStage stage = _runExper.RunInfo.Program.Stages[_runExper.RuntimeInfo.RunStage];
                if (isPlus && stage.CycleCount < 99)
                    stage.CycleCount++;
                else if (!isPlus && stage.CycleCount > _runExper.RuntimeInfo.RunCycle)
                    stage.CycleCount--;
            }
        }

        /// <summary>
        /// Waits until the run thread has ended (tests).
        /// </summary>
        public bool WaitRunEnd(int timeoutMillseconds)
        {
            Thread thread = _runThread;
            return thread == null || thread.Join(timeoutMillseconds);
        }

        private void RunLoop(Experiment exper, Action<Experiment> onEnd)
        {
            RunProgram program = exper.RunInfo.Program;
            int runSeconds = 0;
            for (int stageIndex = 0; stageIndex < program.Stages.Count && !_stopRequested; stageIndex++)
            {
                RunStage stage = program.Stages[stageIndex];
                _skipRequested = false;
                for (int cycle = 1; cycle <= Math.Max(1, CycleCount(stage)) && !_stopRequested && !_skipRequested; cycle++)
                {
                    for (int stepIndex = 0; stepIndex < stage.Steps.Count && !_stopRequested && !_skipRequested; stepIndex++)
                    {
                        RunStep step = stage.Steps[stepIndex];
                        lock (_sync)
                        {
                            RuntimeInfo runtime = exper.RuntimeInfo;
                            runtime.RunStage = stageIndex;
                            runtime.RunStep = stepIndex;
                            runtime.RunCycle = cycle;
                            runtime.CycleCount = stage.CycleCount;
                            runtime.TargetTemp = step.TargetTemp;
                            runtime.RealTemp = step.TargetTemp;
                            runtime.CoverTemp = program.IsCoverEnabled ? program.CoverTemp : step.TargetTemp;
                            runtime.CoverState = program.IsCoverEnabled ? 1 : 0;
                            runtime.RunSeconds = runSeconds;
                            runtime.RunStepLeaveSeconds = Hold(step);
                            runtime.LeaveRunSeconds = LeaveSeconds(program, stageIndex, cycle, stepIndex);
                            exper.RunInfo.Temps.Add(new RunTemp
                            {
                                Seconds = runSeconds,
                                CoverTemp = (short)Math.Round(runtime.CoverTemp * 10),
                                TargetTemp = (short)Math.Round(step.TargetTemp * 10),
                                RealTemp = (short)Math.Round(step.TargetTemp * 10),
                            });
                        }

                        Thread.Sleep(_settings.TickMillseconds);
                        while (step.HoldingSeconds == int.MaxValue && !_stopRequested && !_skipRequested)
                            Thread.Sleep(_settings.TickMillseconds);
                        if (_stopRequested || _skipRequested)
                            break;
                        runSeconds += Hold(step);

                        if (step.IsScan)
                        {
                            lock (_sync)
                            {
                                exper.RawData.Add(Read(exper, stageIndex, cycle, step.TargetTemp));
                                exper.RunFlrIntensityVersion++;
                            }
                        }
                    }
                }
            }

            lock (_sync)
            {
                exper.RunState = RunStatus.Stopped;
                exper.RunInfo.EndTime = DateTime.Now;
                exper.RuntimeInfo.LeaveRunSeconds = 0;
                _runMinutes += runSeconds / 60;
                onEnd(exper);
            }
        }

        private int CycleCount(RunStage stage)
        {
            lock (_sync)
                return stage.CycleCount;
        }

        private static int Hold(RunStep step)
        {
            return step.HoldingSeconds == int.MaxValue ? 0 : step.HoldingSeconds;
        }

        private static int LeaveSeconds(RunProgram program, int stageIndex, int cycle, int stepIndex)
        {
            int seconds = 0;
            for (int s = stageIndex; s < program.Stages.Count; s++)
            {
                RunStage stage = program.Stages[s];
                for (int c = s == stageIndex ? cycle : 1; c <= Math.Max(1, stage.CycleCount); c++)
                {
                    for (int i = (s == stageIndex && c == cycle) ? stepIndex : 0; i < stage.Steps.Count; i++)
                        seconds += Hold(stage.Steps[i]);
                }
            }
            return seconds;
        }

        /// <summary>
        /// One reading of the sampled channels: a well with a task on the channel's dye amplifies
        /// along a sigmoid that rises one log2(10) cycles earlier per ten-fold more copies (1e6
        /// copies at cycle 15; unknowns count as 1e4); negative controls, water, unused tasks and
        /// other wells stay at the baseline.
        /// </summary>
        private static RawFlrData Read(Experiment exper, int stageIndex, int cycle, double temp)
        {
            int wellCount = exper.GetWellCount();
            RawFlrData data = new RawFlrData(ChannelCount, wellCount);
            data.StageIndex = (byte)stageIndex;
            data.CycleIndex = cycle;
            data.Temp = temp;
            for (int c = 0; c < ChannelCount; c++)
                data.ChannelTemp[c] = temp;
            foreach (byte channel in exper.GetSamplingChannels().Where(x => x >= 1 && x <= ChannelCount))
            {
                for (int w = 0; w < wellCount; w++)
                {
                    AssayTask task = exper.Plate.Wells[w].FindAssayTasks(t => t.Assay != null && t.Assay.Dye != null && t.Assay.Dye.Channel == channel).FirstOrDefault();
                    double value = Baseline + w % 7;
                    if (task != null && task.TaskType != AssayTaskType.Negative && task.TaskType != AssayTaskType.Water && task.TaskType != AssayTaskType.None)
                    {
                        double quantity = task.KnownConcentration > 0 ? task.KnownConcentration : UnknownQuantity;
                        double midpoint = 15 + (6 - Math.Log10(quantity)) * Math.Log(10, 2);
                        value += Plateau / (1 + Math.Exp(-(cycle - midpoint) * Math.Log(2)));
                    }
                    data.Intensities[channel - 1][w] = Math.Round(value);
                    data.RawIntensities[channel - 1][w] = Math.Round(value);
                }
            }
            return data;
        }
    }
}
