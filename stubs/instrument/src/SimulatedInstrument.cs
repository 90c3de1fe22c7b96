// Stand-in for the real-time PCR instrument: answers every request of the program's instrument
// protocol on a serial port and, when a run is started, plays it on a simulated clock —
// runtime ('t'), fluorescence ('l') and run-end ('d') packets — plus drying, X-axis results,
// faults on request and the raw firmware-upgrade handshake.
namespace Qualero.LineGene.Stubs.Instrument
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;

    /// <summary>
    /// The simulated instrument. One loop thread reads the port, answers requests and advances the
    /// run; other threads only queue actions (faults, stop).
    /// </summary>
    public class SimulatedInstrument : IDisposable
    {
        /// <summary>
        /// Real milliseconds between runtime packets (besides one at every step start).
        /// </summary>
        public const int RuntimeIntervalMillseconds = 250;

        private const double CoverRate = 2.0;
        private const double FastRampRate = 4.0;
        private const double NormalRampRate = 2.5;
        private const double DrySeconds = 60;
        private const int ColumnPitch = 90;
        private static readonly byte[] UpgradeToken = Encoding.ASCII.GetBytes("Upgrade");

        private readonly InstrumentSettings _settings;
        private readonly PlateModel _plate;
        private readonly InstrumentFeature _feature;
        private readonly int _physicalChannelCount;
        private readonly PacketParser _parser = new PacketParser();
        private readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();
        private readonly List<RunStageData> _stages = new List<RunStageData>();
        private SerialLink _link;
        private Thread _thread;
        private volatile bool _stopRequested;

        // instrument state
        private string _serialNo;
        private double _runSeconds;
        private PMTInfoCollection _pmt;
        private byte[] _gains = new byte[] { 4, 4, 4, 4, 4, 4, 4, 4 };
        private ushort[] _coff = new ushort[0];
        private byte[] _sampledChannels = new byte[] { 0 };
        private double _gainZoom = 2;
        private bool _isNeedDry;
        private bool _isCoverEnabled;
        private double _coverSetTemp = 105;
        private double _tubeVolume;
        private bool _isTubeMode;
        private bool _isFastMode;
        private double _blockTemp = 25;
        private double _coverTemp = 25;

        // run state
        private enum Phase { Idle, CoverHeating, Ramp, Hold, Drying }
        private Phase _phase = Phase.Idle;
        private int _stage;
        private int _cycle;
        private int _step;
        private double _holdLeft;
        private double _meltTemp;
        private double _dryLeft;
        private int[,] _pendingOrigin;
        private double _originDelay;

        // firmware upgrade
        private int _tokenMatched;
        private byte[] _upgradeHeader;
        private int _upgradeHeaderCount;
        private long _upgradeExpected = -1;
        private int _lastUpgradeTick;

        public SimulatedInstrument(InstrumentSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
            _serialNo = settings.SerialNo;
            _isNeedDry = settings.IsNeedDry;
            PlateType plateType = settings.WellCount == 96 ? PlateType.Pt96 : settings.WellCount == 48 ? PlateType.Pt48 : PlateType.Pt16;
            _feature = new InstrumentFeature(settings.Version, plateType, (byte)settings.ReportedChannelCount);
            _physicalChannelCount = settings.ReportedChannelCount > 0 ? settings.ReportedChannelCount
                : (settings.SerialNo.Length > 0 && char.IsDigit(settings.SerialNo[0]) ? settings.SerialNo[0] - '0' : 1);
            _plate = new PlateModel(settings.WellCount, settings.Quantities, settings.OnlyListedWells, settings.Seed);
            _pmt = new PMTInfoCollection();
            _pmt.Add(new PMTInfo { Sensitivity = 100 });
            if (_physicalChannelCount >= 6) _pmt.Add(new PMTInfo { Sensitivity = 100 });
        }

        /// <summary>
        /// Where progress is written (null: nowhere).
        /// </summary>
        public TextWriter Log { get; set; }

        public bool IsRunning
        {
            get { return _phase == Phase.CoverHeating || _phase == Phase.Ramp || _phase == Phase.Hold; }
        }

        /// <summary>
        /// Firmware bytes received after the last upgrade header.
        /// </summary>
        public long FirmwareBytesReceived { get; private set; }

        /// <summary>
        /// Opens the port and starts the loop on a background thread.
        /// </summary>
        public void Start()
        {
            OpenPort();
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "Simulated instrument";
            _thread.Start();
        }

        /// <summary>
        /// Opens the port and runs the loop on the calling thread until Stop.
        /// </summary>
        public void Run()
        {
            OpenPort();
            Loop();
        }

        public void Stop()
        {
            _stopRequested = true;
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join(3000);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Reports a fault at the next loop pass.
        /// </summary>
        public void RequestFault(InstrumentFaltType falt)
        {
            _actions.Enqueue(() =>
            {
                Write("fault " + falt);
                Send(PacketBuilder.BuildInstrumentFalt(falt));
            });
        }

        private void OpenPort()
        {
            _link = new SerialLink(_settings.PortName);
            _link.Open();
            Write(string.Format("listening on {0}: serial {1}, version {2}, {3} wells, {4} channels, time x{5}",
                _settings.PortName, _serialNo, _feature.Version, _settings.WellCount, _feature.ChannelCount, _settings.TimeScale));
        }

        private void Loop()
        {
            byte[] buffer = new byte[4096];
            int lastTick = Environment.TickCount;
            int lastRuntime = lastTick;
            try
            {
                while (!_stopRequested)
                {
                    int count = _link.Read(buffer, 0, buffer.Length, 20);
                    if (count > 0) OnBytes(buffer, count);

                    Action action;
                    while (_actions.TryDequeue(out action))
                        action();

                    int now = Environment.TickCount;
                    double simSeconds = (now - lastTick) / 1000.0 * _settings.TimeScale;
                    lastTick = now;
                    Advance(simSeconds);
                    if (IsRunning && now - lastRuntime >= RuntimeIntervalMillseconds)
                    {
                        SendRuntime();
                        lastRuntime = now;
                    }
                }
            }
            catch (IOException ex)
            {
                Write("port closed: " + ex.Message);
            }
            finally
            {
                _link.Close();
            }
        }

        private void Write(string message)
        {
            TextWriter log = Log;
            if (log != null)
            {
                lock (log) log.WriteLine("[instrument] " + message);
            }
        }

        private void Send(Packet packet)
        {
            byte[] bytes = packet.ToBytes();
            _link.Write(bytes, 0, bytes.Length);
        }

        #region requests

        private void OnBytes(byte[] buffer, int count)
        {
            int start = 0;
            if (_upgradeExpected >= 0 || _upgradeHeader != null)
            {
                start = OnUpgradeBytes(buffer, 0, count);
                if (start >= count) return;
            }
            for (int i = start; i < count; i++)
            {
                _tokenMatched = buffer[i] == UpgradeToken[_tokenMatched] ? _tokenMatched + 1 : (buffer[i] == UpgradeToken[0] ? 1 : 0);
                if (_tokenMatched == UpgradeToken.Length)
                {
                    _tokenMatched = 0;
                    _parser.Reset();
                    _upgradeHeader = new byte[UpgradeToken.Length + 3];
                    Array.Copy(UpgradeToken, _upgradeHeader, UpgradeToken.Length);
                    _upgradeHeaderCount = UpgradeToken.Length;
                    _lastUpgradeTick = Environment.TickCount;
                    OnUpgradeBytes(buffer, i + 1, count);
                    return;
                }
            }
            foreach (Packet packet in _parser.Append(buffer, start, count - start))
                OnRequest(packet);
        }

        /// <summary>
        /// Firmware upgrade: "Upgrade" + 3 length bytes (base-100 digits) are echoed, then the
        /// file is taken in silently. Returns the index of the first byte not consumed.
        /// </summary>
        private int OnUpgradeBytes(byte[] buffer, int offset, int count)
        {
            if (Environment.TickCount - _lastUpgradeTick > 5000)
            {
                Write("firmware upgrade abandoned after " + FirmwareBytesReceived + " bytes");
                _upgradeHeader = null;
                _upgradeExpected = -1;
                return offset;
            }
            _lastUpgradeTick = Environment.TickCount;
            int i = offset;
            if (_upgradeHeader != null)
            {
                while (i < count && _upgradeHeaderCount < _upgradeHeader.Length)
                    _upgradeHeader[_upgradeHeaderCount++] = buffer[i++];
                if (_upgradeHeaderCount < _upgradeHeader.Length) return i;

                byte[] echo = (byte[])_upgradeHeader.Clone();
                if (_settings.IsBadUpgradeEcho) echo[echo.Length - 1] ^= 0xFF;
                _link.Write(echo, 0, echo.Length);
                int n = UpgradeToken.Length;
                _upgradeExpected = _upgradeHeader[n] * 10000 + _upgradeHeader[n + 1] * 100 + _upgradeHeader[n + 2];
                _upgradeHeader = null;
                FirmwareBytesReceived = 0;
                Write("firmware upgrade: expecting " + _upgradeExpected + " bytes");
            }
            int take = (int)Math.Min(count - i, _upgradeExpected - FirmwareBytesReceived);
            FirmwareBytesReceived += take;
            i += take;
            if (FirmwareBytesReceived >= _upgradeExpected)
            {
                Write("firmware received: " + FirmwareBytesReceived + " bytes");
                _upgradeExpected = -1;
            }
            return i;
        }

        private void OnRequest(Packet request)
        {
            BaseProtocol protocol = BaseProtocol.Create(request.Command);
            if (protocol == null)
            {
                Write("ignored notification-type packet " + request);
                return;
            }
            try
            {
                protocol.ParseRequest(request);
            }
            catch (CommunicationException ex)
            {
                Write("bad request " + request + ": " + ex.Message);
                Send(BaseProtocol.CreateErrorReplyPacket(request.Command, BaseProtocol.ReplyBadRequest));
                return;
            }
            byte status = Handle(protocol);
            Send(status == BaseProtocol.ReplyOk ? protocol.CreateReplyPacket() : BaseProtocol.CreateErrorReplyPacket(request.Command, status));
        }

        private byte Handle(BaseProtocol protocol)
        {
            bool busy = IsRunning || _phase == Phase.Drying;
            switch (protocol.Command)
            {
                case ProtocolTypes.Connect:
                    ConnectProtocol connect = (ConnectProtocol)protocol;
                    connect.InstrumentVersion = _feature.Version;
                    connect.PlateType = _feature.PlateType;
                    connect.ChannelCount = _feature.ChannelCount;
                    connect.IsNeedDry = _isNeedDry;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.ReadSerialNo:
                    ((ReadSerialNoProtocol)protocol).SerialNo = _serialNo;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SetSerialNo:
                    _serialNo = ((SetSerialNoProtocol)protocol).SerialNo;
                    Write("serial number set to " + _serialNo);
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.ReadRunTime:
                    ((ReadRunTimeProtocol)protocol).RunMinutes = (int)(_runSeconds / 60);
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.ClearRunTime:
                    _runSeconds = 0;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.ReadPMTInfo:
                    ReadPMTInfoProtocol readPmt = (ReadPMTInfoProtocol)protocol;
                    readPmt.PMTInfo = new PMTInfoCollection();
                    foreach (PMTInfo pmt in _pmt) readPmt.PMTInfo.Add(new PMTInfo { Sensitivity = pmt.Sensitivity });
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SetPMTInfo:
                    _pmt = ((SetPMTInfoProtocol)protocol).PMTInfo;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SetChannelGain:
                    // taken during a run too: the program's auto gain sets new gains after the first cycles
                    if (_phase == Phase.Drying) return BaseProtocol.ReplyBusy;
                    _gains = ((SetChannelGainProtocol)protocol).Gains;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SetChannelCoff:
                    _coff = ((SetChannelCoffProtocol)protocol).coff;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.AdjustYAxis:
                    return busy ? BaseProtocol.ReplyBusy : BaseProtocol.ReplyOk;
                case ProtocolTypes.AdjustXAxis:
                    if (busy) return BaseProtocol.ReplyBusy;
                    bool[] selected = ((AdjustXAxisProtocol)protocol).ChannelSelected;
                    // per channel: the head's position over column 1 and over the last column
                    _pendingOrigin = new int[8, 2];
                    for (int c = 0; c < 8; c++)
                    {
                        _pendingOrigin[c, 0] = selected[c] ? 100 + 10 * c : 0;
                        _pendingOrigin[c, 1] = selected[c] ? _pendingOrigin[c, 0] + (_feature.PlateType.ColumnCount - 1) * ColumnPitch : 0;
                    }
                    _originDelay = 2;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SendDry:
                    if (busy) return BaseProtocol.ReplyBusy;
                    _phase = Phase.Drying;
                    _dryLeft = DrySeconds;
                    Write("drying");
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SendLight:
                    if (busy) return BaseProtocol.ReplyBusy;
                    SendLightProtocol light = (SendLightProtocol)protocol;
                    _sampledChannels = light.SampledChannels.Where(x => x < _physicalChannelCount).ToArray();
                    if (light.ChannelGains.Length > 0) _gains = light.ChannelGains;
                    if (light.GainSetting.GainZoom > 0) _gainZoom = light.GainSetting.GainZoom;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SetAlarmMode:
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SetCoverTempOrTubeVolume:
                    if (busy) return BaseProtocol.ReplyBusy;
                    SetCoverTempOrTubeVolumeProtocol cover = (SetCoverTempOrTubeVolumeProtocol)protocol;
                    _isCoverEnabled = cover.IsCoverEnabled;
                    _coverSetTemp = cover.CoverTemp;
                    _tubeVolume = cover.TubeVolume;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SendRunStage:
                    if (busy) return BaseProtocol.ReplyBusy;
                    SendRunStageProtocol sendStage = (SendRunStageProtocol)protocol;
                    RunStageData stage = (RunStageData)sendStage.RunStage;
                    if (stage.StageIndex == 0) _stages.Clear();
                    if (stage.StageIndex != _stages.Count || stage.Steps.Count == 0) return BaseProtocol.ReplyBadRequest;
                    _stages.Add(stage);
                    _isFastMode = sendStage.IsFastMode;
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.StartRun:
                    if (busy) return BaseProtocol.ReplyBusy;
                    if (_stages.Count == 0) return BaseProtocol.ReplyBadRequest;
                    _isTubeMode = ((StartRunProtocol)protocol).IsTubeMode;
                    StartRun();
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.StopRun:
                    if (IsRunning)
                    {
                        Write("run stopped at stage " + _stage + ", cycle " + _cycle);
                        _phase = Phase.Idle;
                    }
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.PlusAndMinusCycle:
                    if (!IsRunning || _phase == Phase.CoverHeating) return BaseProtocol.ReplyBadRequest;
                    RunStageData current = _stages[_stage];
                    if (((PlusAndMinusCycleProtocol)protocol).IsPlusCycle)
                        current.CycleCount = Math.Min(99, current.CycleCount + 1);
                    else
                        current.CycleCount = Math.Max(_cycle + 1, current.CycleCount - 1);
                    Write("stage " + _stage + " now has " + current.CycleCount + " cycles");
                    return BaseProtocol.ReplyOk;
                case ProtocolTypes.SkipCurrentRunStage:
                    if (!IsRunning || _phase == Phase.CoverHeating) return BaseProtocol.ReplyBadRequest;
                    Write("stage " + _stage + " skipped");
                    NextStage();
                    return BaseProtocol.ReplyOk;
                default:
                    return BaseProtocol.ReplyBadRequest;
            }
        }

        #endregion

        #region run

        private void StartRun()
        {
            _stage = 0;
            _cycle = 0;
            _step = 0;
            Write(string.Format("run started: {0} stage(s), channels {1}, cover {2} ({3:0.0} °C), tube {4} ({5:0.0} µL)",
                _stages.Count, string.Join(",", _sampledChannels.Select(x => (x + 1).ToString()).ToArray()),
                _isCoverEnabled ? "on" : "off", _coverSetTemp, _isTubeMode ? "mode" : "off", _tubeVolume));
            if (_isCoverEnabled && Math.Abs(_coverTemp - _coverSetTemp) > 1)
            {
                _phase = Phase.CoverHeating;
                SendRuntime();
            }
            else
            {
                BeginStep();
            }
        }

        /// <summary>
        /// Runs the simulated clock forward; several steps may pass in one call.
        /// </summary>
        private void Advance(double seconds)
        {
            if (_pendingOrigin != null)
            {
                _originDelay -= seconds;
                if (_originDelay <= 0)
                {
                    Send(PacketBuilder.BuildOriginInfo(_pendingOrigin));
                    _pendingOrigin = null;
                }
            }
            if (IsRunning) _runSeconds += seconds;
            if (_isCoverEnabled && _phase != Phase.Idle && _phase != Phase.Drying)
                _coverTemp = Toward(_coverTemp, _coverSetTemp, CoverRate * seconds);
            else
                _coverTemp = Toward(_coverTemp, 25, 0.5 * seconds);

            int guard = 0;
            while (seconds > 1e-9 && guard++ < 10000)
            {
                switch (_phase)
                {
                    case Phase.Idle:
                        _blockTemp = Toward(_blockTemp, 25, NormalRampRate * seconds);
                        return;
                    case Phase.Drying:
                        _dryLeft -= seconds;
                        if (_dryLeft <= 0)
                        {
                            _phase = Phase.Idle;
                            _isNeedDry = false;
                            Write("drying finished");
                            Send(PacketBuilder.BuildDryOrRunEnd('1'));
                        }
                        return;
                    case Phase.CoverHeating:
                        if (Math.Abs(_coverTemp - _coverSetTemp) <= 1)
                        {
                            BeginStep();
                            continue;
                        }
                        return;
                    case Phase.Ramp:
                        {
                            double target = CurrentTarget();
                            double rate = CurrentRampRate();
                            double need = Math.Abs(target - _blockTemp) / rate;
                            if (need > seconds)
                            {
                                _blockTemp = Toward(_blockTemp, target, rate * seconds);
                                return;
                            }
                            _blockTemp = target;
                            seconds -= need;
                            _phase = Phase.Hold;
                            continue;
                        }
                    case Phase.Hold:
                        {
                            RunStep step = CurrentStep();
                            if (step.HoldingSeconds == int.MaxValue) return;
                            if (_holdLeft > seconds)
                            {
                                _holdLeft -= seconds;
                                return;
                            }
                            seconds -= _holdLeft;
                            _holdLeft = 0;
                            EndHold();
                            continue;
                        }
                }
            }
        }

        private void BeginStep()
        {
            RunStep step = CurrentStep();
            _meltTemp = IsMeltStep(step) ? (step.ExtionTargetTemp.HasValue ? step.ExtionTargetTemp.Value : _blockTemp) : 0;
            _holdLeft = step.HoldingSeconds;
            _phase = Phase.Ramp;
            SendRuntime();
        }

        private void EndHold()
        {
            RunStep step = CurrentStep();
            if (IsMeltStep(step))
            {
                ReadFluorescence(true);
                bool up = step.TargetTemp >= _meltTemp;
                double next = _meltTemp + (up ? step.StepTemp.Value : -step.StepTemp.Value);
                if (up ? next <= step.TargetTemp + 1e-6 : next >= step.TargetTemp - 1e-6)
                {
                    _meltTemp = next;
                    _holdLeft = step.HoldingSeconds;
                    _phase = Phase.Ramp;
                    return;
                }
            }
            else if (step.IsScan)
            {
                ReadFluorescence(false);
            }
            NextStep();
        }

        private void NextStep()
        {
            RunStageData stage = _stages[_stage];
            _step++;
            if (_step >= stage.Steps.Count)
            {
                _step = 0;
                _cycle++;
                if (_cycle >= stage.CycleCount)
                {
                    NextStage();
                    return;
                }
            }
            BeginStep();
        }

        private void NextStage()
        {
            _stage++;
            _cycle = 0;
            _step = 0;
            if (_stage >= _stages.Count)
            {
                _phase = Phase.Idle;
                _stage = _stages.Count - 1;
                Write("run completed");
                Send(PacketBuilder.BuildDryOrRunEnd('0'));
                return;
            }
            BeginStep();
        }

        private void ReadFluorescence(bool isMelt)
        {
            foreach (byte channel in _sampledChannels)
            {
                byte gain = channel < _gains.Length ? _gains[channel] : (byte)PlateModel.DefaultGain;
                FluorescenceInfo info = new FluorescenceInfo();
                info.Stage = _stages[_stage].StageIndex;
                info.Cycle = isMelt ? 0 : _cycle;
                info.Channel = channel;
                info.Gain = gain;
                info.Temp = _blockTemp;
                info.ChannelTemp = _blockTemp;
                info.Flrs = isMelt
                    ? _plate.ReadMelt(channel, _blockTemp, gain, _gainZoom, AppConsts.RawFlrCount)
                    : _plate.ReadAmplification(channel, _cycle, gain, _gainZoom, AppConsts.RawFlrCount);
                info.k = 1.0;
                Send(PacketBuilder.BuildFluorescence(info, _feature));
            }
        }

        private void SendRuntime()
        {
            RuntimeInfo info = new RuntimeInfo();
            if (_phase == Phase.CoverHeating)
            {
                info.CoverState = 1;
            }
            else
            {
                RunStageData stage = _stages[_stage];
                info.RunStage = stage.StageIndex;
                info.RunStep = _step;
                info.RunCycle = _cycle;
                info.CycleCount = stage.CycleCount;
                info.TargetTemp = CurrentTarget();
                RunStep step = CurrentStep();
                info.RunStepLeaveSeconds = step.HoldingSeconds == int.MaxValue ? 0 : (int)Math.Ceiling(_holdLeft);
                info.CoverState = (byte)(_isCoverEnabled ? 2 : 0);
            }
            info.RealTemp = _blockTemp;
            info.CoverTemp = _coverTemp;
            Send(PacketBuilder.BuildRuntimeInfo(info));
        }

        private RunStep CurrentStep()
        {
            return _stages[_stage].Steps[_step];
        }

        private double CurrentTarget()
        {
            RunStep step = CurrentStep();
            return IsMeltStep(step) ? _meltTemp : step.TargetTemp;
        }

        private double CurrentRampRate()
        {
            RunStep step = CurrentStep();
            if (step.RampRate > 0) return step.RampRate;
            return _isFastMode ? FastRampRate : NormalRampRate;
        }

        private static bool IsMeltStep(RunStep step)
        {
            return step.IsDissociation && step.IsScan && step.StepTemp.HasValue && step.StepTemp.Value > 0;
        }

        private static double Toward(double value, double target, double maxChange)
        {
            if (Math.Abs(target - value) <= maxChange) return target;
            return value + Math.Sign(target - value) * maxChange;
        }

        #endregion
    }
}
