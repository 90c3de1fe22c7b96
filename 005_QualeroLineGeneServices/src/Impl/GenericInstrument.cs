/*
 * Drives one instrument over an IConnection. Connect performs a handshake, reads the serial number
 * and builds the instrument feature, then starts a background guard task. Every 333 ms the guard
 * runs pending guard actions and passes new packets through the PacketHandlers chain; after about
 * eight seconds of silence it resends the handshake and closes the connection if nothing arrives.
 * Drying and X-axis adjustment return at once; their result arrives as a packet handled on the
 * guard thread, or a guard action from AddResponeTimeout calls the callback after 120 seconds or
 * when the guard stops. Command methods throw when not connected.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Communications;
using Qualero.LineGene.Communications.Protocols;
using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Qualero.LineGene.Services.Impl
{
    public class GenericInstrument : IInstrumentEx
    {
        protected static ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Connect, cleared by Close; IsConnected also needs the connection itself open, so
        /// either side can end the session.
        /// </summary>
        private bool _isConnected;
        private IConnection _conn;
        /// <summary>
        /// Non-null while the guard loop runs; the guard sets it to null on exit and Close waits
        /// for that.
        /// </summary>
        private Task _guardTask;
        /// <summary>
        /// Pending completion callbacks, each cleared once invoked, either by its response handler
        /// or by its timeout action.
        /// </summary>
        private Action _dryEndCallback;
        private Action<int[,]> _adjustXAxisResultCallback;

        public InstrumentAddress ConnectedAddress { get; private set; }
        public bool IsGuardTaskStarted { get; set; }
        public IConnection Conn { get { return _conn; } }
        public bool IsConnected { get { return _isConnected && Conn.IsOpen; } }
        public bool IsKeepAlive { get; set; }
        public int HasRunMinutes { get; private set; }
        public string SerialNo { get; private set; }
        public PlateType PlateType { get { return InstFeature.PlateType; } }
        public int ChannelCount { get { return InstFeature.ChannelCount; } }
        public InstrumentFeature InstFeature { get; private set; }
        public PMTInfoCollection PMT { get; private set; }
        public bool IsDrying { get; private set; }
        /// <summary>
        /// A disconnected instrument is never busy, even with IsDrying still set; otherwise drying
        /// or a running experiment makes it busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                if (!IsConnected)
                    return false;
                if (IsDrying)
                    return true;
                if (RunContext != null && RunContext.IsRunning)
                    return true;
                return false;
            }
        }
        public IList<Action<HandlePacketContext>> PacketHandlers { get; private set; }
        public IExperimentRunContext RunContext { get; private set; }

        public GenericInstrument()
            : this(new SerialConnection())
        { }

        /// <summary>
        /// Polled by the guard task; an action returning true is removed. Changes go under a lock
        /// on the list because commands add to it from other threads.
        /// </summary>
        IList<Func<bool>> _guardActions = new List<Func<bool>>();

        /// <summary>
        /// Handlers run in list order and the first one setting Handled stops the chain, so the
        /// X-axis handler sees each packet before the dry handler. An already open connection
        /// counts as connected and gets its guard at once.
        /// </summary>
        public GenericInstrument(IConnection conn)
        {
            PacketHandlers = new List<Action<HandlePacketContext>>();
            PacketHandlers.Add(AdjustXAxisRespone);
            PacketHandlers.Add(DryEndRespone);

            _conn = conn;
            IsKeepAlive = true;
            if (conn.IsOpen)
            {
                _isConnected = true;
                StartGuardTask();
            }
        }

        public bool Connect(InstrumentAddress address)
        {
            // A running guard means a previous session; Close ends it and waits before cached
            // values are reset.
            if (_guardTask != null)
                Close();
            SerialNo = null;
            HasRunMinutes = 0;
            PMT = null;
            IsDrying = false;

            ConnectionFactory.Connect(address, _conn);
            ConnectedAddress = address;
            // Marked connected before the handshake because ReadSerialNo checks IsConnected and
            // would throw otherwise.
            _isConnected = true;
            var protocol = _conn.CreateProtocol<ConnectProtocol>();
            try
            {
                protocol.Execute();
            }
            catch (Exception)
            {
                Close();
                return false;
            }
            try
            {
                ReadSerialNo();
            }
            catch (Exception)
            {
                Close();
                return false;
            }

            // A zero channel count from the handshake falls back to one derived from the serial
            // number, which is why the serial number is read first.
            var channelCount = (byte)(protocol.ChannelCount > 0 ? protocol.ChannelCount : PcrInstrument.GetInstrumentChannelCount(SerialNo));
            _conn.InstFeature = new InstrumentFeature(protocol.InstrumentVersion, protocol.PlateType, channelCount);
            InstFeature = _conn.InstFeature;

            if (_isConnected)
                StartGuardTask();
            return true;
        }

        /// <summary>
        /// A second start while one guard runs throws. Guard actions left from an earlier session
        /// are dropped.
        /// </summary>
        private void StartGuardTask()
        {
            if (_guardTask != null)
                throw new Exception("Guard task is running. Cannot start anthoer guard task.");

            lock (_guardActions) _guardActions.Clear();
            _guardTask = new Task(GuardTask);
            _guardTask.Start();
        }

        /// <summary>
        /// timeoutCount counts idle 333 ms rounds since the packet counter last moved; keep-alive
        /// triggers when it exceeds 24, on the 25th idle round, about 8.3 seconds.
        /// </summary>
        private void GuardTask()
        {
            long receivedPacketCount = _conn.ReceivedPacketCount;
            int timeoutCount = 0;
            try
            {
                while (IsConnected)
                {
                    ProcessGuardAction();
                    Thread.Sleep(333);
                    if (_guardTask == null || IsConnected == false)
                    {
                        break;
                    }

                    if (receivedPacketCount != _conn.ReceivedPacketCount)
                    {
                        timeoutCount = 0;
                        receivedPacketCount = _conn.ReceivedPacketCount;
                        ProcessReceivedPackets();
                    }
                    else
                        timeoutCount++;

                    // Handshake errors are ignored because the packet counter decides: no new
                    // packets closes the connection and ends the guard, any new packet restarts
                    // the count.
                    if (timeoutCount > 8 * 3 && IsKeepAlive && IsConnected)
                    {
                        try
                        {
                            if (Conn.IsOpen)
                            {
                                _conn.Reset();
                                var protocol = Conn.CreateProtocol<ConnectProtocol>();
                                protocol.Execute();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        if (receivedPacketCount == _conn.ReceivedPacketCount)
                        {
                            Conn.Close();
                            break;
                        }
                        else
                        {
                            timeoutCount = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                if (Conn.IsOpen)
                    Conn.Close();
            }
            // Clearing the field releases Close, which spins on it. The final pass then sees a
            // null guard, so each pending timeout fires its callback at once.
            _guardTask = null;
            ProcessGuardAction();
        }

        /// <summary>
        /// Runs over a snapshot taken under the lock, so actions added meanwhile wait for the next
        /// pass. A throwing action is removed and logged, not retried.
        /// </summary>
        private void ProcessGuardAction()
        {
            if (_guardActions.Count > 0)
            {
                Func<bool>[] actions;
                lock (_guardActions) actions = _guardActions.ToArray();
                foreach (var action in actions)
                {
                    try
                    {
                        if (action())
                            lock (_guardActions) _guardActions.Remove(action);
                    }
                    catch (Exception ex)
                    {
                        lock (_guardActions) _guardActions.Remove(action);
                        logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Only packets with commands d, o, l, v and t are taken. The constructor's two handlers
        /// cover 'v' and one kind of 'd'; others are handled only if more handlers join
        /// PacketHandlers, else logged as discarded. A throwing handler is logged and the next one
        /// still gets the packet.
        /// </summary>
        private void ProcessReceivedPackets()
        {
            var packets = Conn.ReadReceivedPackets(x => x.Command == 'd' || x.Command == 'o'
                || x.Command == 'l' || x.Command == 'v' || x.Command == 't', false);
            var actions = PacketHandlers.ToArray();
            foreach (var packet in packets)
            {
                HandlePacketContext context = new HandlePacketContext(packet);
                foreach (var action in actions)
                {
                    try
                    {
                        action(context);
                        if (context.Handled)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }

                if (!context.Handled)
                {
                    logger.Error("Packet(command={0}) is discard.", (ProtocolTypes)context.Packet.Command);
                }
            }
        }

        private void CheckConnected()
        {
            if (!IsConnected)
                throw new Exception("Instrument is not online. Cannot read serial no.");
        }

        public T CreateProtocol<T>() where T : IProtocol
        {
            return _conn.CreateProtocol<T>();
        }

        /// <summary>
        /// Clearing _isConnected first lets the guard loop exit on its next check; the call then
        /// blocks until _guardTask is null, returning at once if no guard runs.
        /// </summary>
        public void Close()
        {
            logger.Debug("close connection");
            _isConnected = false;
            _conn.Close();
            while (_guardTask != null)
                Thread.Sleep(10);
        }

        /// <summary>
        /// Context and controller reference each other, and the context becomes RunContext, which
        /// IsBusy consults.
        /// </summary>
        public IExperimentRunController CreateController(Experiment exper)
        {
            var context = new ExperimentRunContext(exper, this);
            var controller = new ExperimentRunController(context);
            context.Controller = controller;
            RunContext = context;
            return controller;
        }

        public bool IsNeedDry()
        {
            CheckConnected();
            var protocol = _conn.CreateProtocol<ConnectProtocol>();
            protocol.Execute();
            return protocol.IsNeedDry;
        }

        /// <summary>
        /// Drying ends by the dry-end packet, which clears IsDrying so the timeout action drops
        /// out, or after 120 seconds or on guard stop, when the timeout action calls the callback.
        /// Both run on the guard thread.
        /// </summary>
        public void SendDry(Action dryEndCallback)
        {
            CheckConnected();
            _dryEndCallback = dryEndCallback;
            var protocol = _conn.CreateProtocol<SendDryProtocol>();
            protocol.Execute();
            IsDrying = true;
            AddResponeTimeout(120, () =>
            {
                IsDrying = false;
                _dryEndCallback = null;
                dryEndCallback();
            }, () => !IsDrying);
        }

        private void DryEndRespone(HandlePacketContext context)
        {
            // Only a 'd' packet with 0x31 as its second body byte ends drying; other 'd' packets
            // go on to later handlers.
            if (context.Packet.Command == 'd' && context.Packet.Body[1] == 0x31)
            {
                IsDrying = false;

                context.Handled = true;
                if (_dryEndCallback != null)
                {
                    _dryEndCallback();
                    _dryEndCallback = null;
                }
            }
        }

        public void SetChannelCoff(ushort[] coff)
        {
            CheckConnected();
            var protocol = _conn.CreateProtocol<SetChannelCoffProtocol>();
            protocol.coff = coff;
            protocol.Execute();
        }

        public string ReadSerialNo()
        {
            CheckConnected();
            var protocol = _conn.CreateProtocol<ReadSerialNoProtocol>();
            protocol.Execute();
            SerialNo = protocol.SerialNo;
            return SerialNo;
        }

        public void SetSerialNo(string serialNo)
        {
            CheckConnected();
            var protocol = Conn.CreateProtocol<SetSerialNoProtocol>();
            protocol.SerialNo = serialNo;
            protocol.Execute();
            SerialNo = serialNo;
        }

        public int ReadRunMinutes()
        {
            CheckConnected();
            var protocol = _conn.CreateProtocol<ReadRunTimeProtocol>();
            protocol.Execute();
            HasRunMinutes = protocol.RunMinutes;
            return HasRunMinutes;
        }

        public void ClearRunTime()
        {
            CheckConnected();
            var protocol = Conn.CreateProtocol<ClearRunTimeProtocol>();
            protocol.Execute();
            HasRunMinutes = 0;
        }

        public void AdjustYAxis()
        {
            CheckConnected();
            var protocol = Conn.CreateProtocol<AdjustYAxisProtocol>();
            protocol.Execute();
        }

        /// <summary>
        /// Each entry of selectedChannels indexes eight channel slots, so {0, 2} selects the first
        /// and third; an index of 8 or more throws. The callback gets the parsed origin matrix, or
        /// null after 120 seconds or on guard stop.
        /// </summary>
        public void AdjustXAxis(byte[] selectedChannels, Action<int[,]> resultCallback)
        {
            CheckConnected();
            _adjustXAxisResultCallback = resultCallback;

            var protocol = Conn.CreateProtocol<AdjustXAxisProtocol>();
            var tempBools = new bool[8];
            foreach (var selected in selectedChannels)
                tempBools[selected] = true;
            protocol.ChannelSelected = tempBools;
            protocol.Execute();
            AddResponeTimeout(120, () =>
            {
                _adjustXAxisResultCallback = null;
                resultCallback(null);
            }, () => _adjustXAxisResultCallback == null);
        }

        private void AdjustXAxisRespone(HandlePacketContext context)
        {
            // Every 'v' packet is marked handled and parsed even when no adjustment is pending.
            if (context.Packet.Command == 'v')
            {
                context.Handled = true;
                int[,] originInfo = PacketParser.ParseOriginInfo(context.Packet);
                if (_adjustXAxisResultCallback != null)
                {
                    _adjustXAxisResultCallback(originInfo);
                    _adjustXAxisResultCallback = null;
                }
            }
        }

        public PMTInfoCollection ReadPMTInfo()
        {
            CheckConnected();
            var protocol = Conn.CreateProtocol<ReadPMTInfoProtocol>();
            protocol.Execute();
            PMT = protocol.PMTInfo;
            return protocol.PMTInfo;
        }

        public void SetPMTInfo(PMTInfoCollection pmtInfo)
        {
            CheckConnected();
            var protocol = Conn.CreateProtocol<SetPMTInfoProtocol>();
            protocol.PMTInfo = pmtInfo;
            protocol.Execute();
            PMT = pmtInfo;
        }

        public void SetChannelGain(byte[] gains)
        {
            CheckConnected();
            var protocol = Conn.CreateProtocol<SetChannelGainProtocol>();
            protocol.Gains = gains;
            protocol.Execute();
        }

        /// <summary>
        /// Unlike ClearRunTime, which sets the cached minutes to zero, this reads the count back
        /// from the instrument.
        /// </summary>
        public void ResetRunTime()
        {
            CheckConnected();
            var protocol = _conn.CreateProtocol<ClearRunTimeProtocol>();
            protocol.Execute();

            var protocol1 = _conn.CreateProtocol<ReadRunTimeProtocol>();
            protocol1.Execute();
            HasRunMinutes = protocol1.RunMinutes;
        }

        public bool IsInstrumentConnected()
        {
            return IsConnected;
        }

        /// <summary>
        /// The deadline is TickCount in milliseconds, e.g. 120 seconds adds 120000. The timeout
        /// check comes first: the callback fires when the guard has stopped or the deadline passed;
        /// otherwise the action is dropped once cancelPredicate holds, else kept.
        /// </summary>
        private void AddResponeTimeout(int timeoutSeconds, Action timeoutCallback, Func<bool> cancelPredicate = null)
        {
            var timeoutTicks = Environment.TickCount + timeoutSeconds * 1000;
            lock (_guardActions) _guardActions.Add(() =>
            {
                if (_guardTask == null || Environment.TickCount > timeoutTicks)
                {
                    timeoutCallback();
                    return true;
                }
                else if (cancelPredicate != null && cancelPredicate())
                    return true;
                else
                    return false;
            });
        }

        public void SetMustUpdateState() { }
    }
}
