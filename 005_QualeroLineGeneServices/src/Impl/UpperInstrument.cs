/*
 * Drives one instrument through the shared upper-server connection in UpperService.Current.Conn:
 * every command is a protocol object created on that connection and then executed. Instrument
 * status is read through GetInstrumentState, which caches the queried state for 15 seconds unless
 * a refresh is forced, and IsConnected and most status properties go through it. Connect registers
 * the instance as current and starts a background guard loop that polls about every 333 ms, runs
 * pending timeout entries and dispatches selected incoming packets to PacketHandlers. Drying and
 * X-axis adjustment store a completion callback that either the matching response handler or a
 * 120-second timeout entry in the guard action list fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Qualero.LineGene.Communications;
using Qualero.LineGene.Communications.Protocols;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.Impl
{
    /// <summary>
    /// 表示上位机接口
    /// </summary>
    public class UpperInstrument : IInstrumentEx
    {
        /// <summary>
        /// Static, so every instance shares it; the guard loop and packet dispatch log their errors
        /// and discarded packets here.
        /// </summary>
        protected static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last state read from the instrument. Only GetInstrumentState refreshes it, so it may be
        /// up to 15 seconds old.
        /// </summary>
        private InstrumentState _instrumentState;
        /// <summary>
        /// Set from the connect reply and cleared by Close. IsConnected also requires the server
        /// link and the instrument's own reported state.
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// Non-null while a guard loop exists. Connect starts a loop only when this is null, and
        /// the loop sets it back to null when it ends.
        /// </summary>
        private Task _guardTask;
        /// <summary>
        /// Pending checks run by the guard loop on each pass. An entry that returns true or throws
        /// is removed; one that returns false is kept for the next pass.
        /// </summary>
        private IList<Func<bool>> _guardActions = new List<Func<bool>>();

        /// <summary>
        /// Dry completion callback. DryEndRespone invokes and clears it, and the SendDry timeout
        /// clears it.
        /// </summary>
        private Action _dryEndCallback;
        /// <summary>
        /// Forwards to the static InstrumentControlHelper slot, so the pending X-axis callback is
        /// held there rather than per instance.
        /// </summary>
        private Action<int[,]> _adjustXAxisResultCallback { get { return InstrumentControlHelper.AdjustXAxisResultCallback; } set { InstrumentControlHelper.AdjustXAxisResultCallback = value; } }

        /// <summary>
        /// Time of the last successful state query. Together with the 15-second window in
        /// GetInstrumentState, it decides when the cache expires.
        /// </summary>
        private DateTime stateUpdateTime = DateTime.Now;
        /// <summary>
        /// When true, the next GetInstrumentState call queries the instrument regardless of the
        /// cache's age. Connect, Close and SetMustUpdateState set it, and a successful query clears
        /// it.
        /// </summary>
        private bool isMustUpdateState = true;

        /// <summary>
        /// 获取连接的实验仪器地址。
        /// </summary>
        public InstrumentAddress ConnectedAddress
        {
            get
            {
                // GetInstrumentState may send a state query over the connection when the cache is
                // stale, so reading this property can wait on the instrument.
                if (GetInstrumentState() != null) return _instrumentState.ConnectedAddress;
                else return null;
            }
            private set { }
        }

        /// <summary>
        /// 指示是否启动了看护线程
        /// </summary>
        public bool IsGuardTaskStarted { get; set; }

        /// <summary>
        /// 获取是否已连接实验仪器。
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // All three conditions must hold, and the last may trigger a state query. A lost
                // server link, or an instrument reporting itself disconnected, reads as false even
                // after a successful Connect.
                return _isConnected && UpperService.Current.IsConnected && this.IsInstrumentConnected();
            }
            set { }
        }


        public bool IsKeepAlive
        {
            get
            {
                // False when the shared connection is closed or the state query fails.
                if (GetInstrumentState() != null) return _instrumentState.IsKeepAlive;
                else return false;
            }
            set { }
        }

        /// <summary>
        /// 已经运行的分钟数
        /// </summary>
        public int HasRunMinutes { get; private set; }

        /// <summary>
        /// 获取当前仪器的序列号。
        /// </summary>
        public string SerialNo
        {
            get
            {
                if (GetInstrumentState() != null) return _instrumentState.SerialNo;
                else return null;
            }
            set { }
        }

        /// <summary>
        /// 获取当前仪器的板型方式。
        /// </summary>
        public PlateType PlateType
        {
            // InstFeature is null until a Connect reply fills it, so this must only be read after
            // a successful Connect.
            get { return InstFeature.PlateType; }
        }

        /// <summary>
        /// 获取当前仪器通道数量。
        /// </summary>
        public int ChannelCount
        {
            // Same precondition as PlateType: InstFeature must have been set by Connect.
            get { return InstFeature.ChannelCount; }
        }

        /// <summary>
        /// 实验仪器功能列表
        /// </summary>
        public InstrumentFeature InstFeature { get; private set; }

        /// <summary>
        /// PMT值
        /// </summary>
        public PMTInfoCollection PMT { get; private set; }

        /// <summary>
        /// 是否正在烘干。
        /// </summary>
        public bool IsDrying
        {
            get
            {
                if (GetInstrumentState() != null) return _instrumentState.IsDrying;
                else return false;
            }
            set { }
        }


        /// <summary>
        /// 获取当前设备是否处于繁忙状态。
        /// </summary>
        public bool IsBusy
        {
            get
            {
                // Reflects the cached state, so a change on the instrument may show only after the
                // 15-second window or a forced refresh.
                if (GetInstrumentState() != null) return _instrumentState.IsBusy;
                else return false;
            }
            set { }
        }

        /// <summary>
        /// 获取通讯数据处理的集合
        /// </summary>
        public IList<Action<HandlePacketContext>> PacketHandlers { get; private set; }

        /// <summary>
        /// 当前的运行环境
        /// </summary>
        public IExperimentRunContext RunContext { get; private set; }

        /// <summary>
        /// 初始化UpperInstrument类的新实例。
        /// </summary>
        public UpperInstrument()
            : this(new TcpClientConnection())
        {

        }

        /// <summary>
        /// 初始化UpperInstrument类的新实例。
        /// </summary>
        /// <param name="conn">传递连接的对象。</param>
        public UpperInstrument(IConnection conn)
        {
            // For each received packet, handlers run in list order, and the first one that marks
            // the context handled stops the rest.
            this.PacketHandlers = new List<Action<HandlePacketContext>>();
            this.PacketHandlers.Add(AdjustXAxisRespone);
            this.PacketHandlers.Add(this.DryEndRespone);
            this.IsGuardTaskStarted = false;
            this.IsKeepAlive = true;
        }

        /// <summary>
        /// Guards commands that need a live instrument; reading IsConnected here may itself query
        /// the instrument state.
        /// </summary>
        private void CheckConnected()
        {
            if (!this.IsConnected) throw new Exception("Server is not online. Cannot connect server.");
        }

        /// <summary>
        /// 断开与硬件设备的连接
        /// </summary>
        public void Close()
        {
            logger.Debug("close connection");
            // The disconnect command goes over the shared connection, and that connection itself
            // is not closed here.
            var protocol = UpperService.Current.Conn.CreateProtocol<DisconnectUpperInstrumentProtocol>();
            protocol.Execute();
            this.SerialNo = string.Empty;
            this.IsDrying = false;
            // Clearing the flag makes IsConnected false, which ends the guard loop on its next
            // check.
            _isConnected = false;
            // Forces the next state read to query the instrument instead of returning the state
            // cached while connected.
            isMustUpdateState = true;
            // Unregisters this instance, which Connect set as the current instrument.
            UpperService.UpperInstrumentsInfo.SetCurrentInstrument(null);
        }

        
        /// <summary>
        /// 尝试连接指定的仪器地址
        /// </summary>
        /// <param name="address">仪器地址</param>
        /// <returns>若成功连接返回true，否则返回false</returns>
        public bool Connect(InstrumentAddress address)
        {
            this.SerialNo = string.Empty;
            // Values are cleared before the command runs, so a connect that throws leaves them
            // empty rather than holding the previous instrument's values.
            this.HasRunMinutes = 0;
            this.PMT = null;
            this.InstFeature = null;
            var protocol = UpperService.Current.Conn.CreateProtocol<ConnectUpperInstrumentProtocol>();
            // The reply's InsInfo is read directly after Execute, so the call is set to wait for
            // the reply.
            protocol.WaitReply = true;
            protocol.PortName = address.Address;
            protocol.Execute();
            this.SerialNo = protocol.InsInfo.SerialNo;
            this.HasRunMinutes = protocol.InsInfo.HasRunMinutes;
            this.PMT = protocol.InsInfo.PMT;
            this.InstFeature = protocol.InsInfo.InstFeature;
            // Success comes from the instrument's reply, not from Execute returning.
            _isConnected = protocol.InsInfo.IsConnected;
            // Forces a fresh state query so that IsConnected and the status properties describe
            // the newly connected instrument.
            isMustUpdateState = true;
            if (_isConnected)
            {
                // Connect.1.保存连接的UpperInstrument对象
                UpperService.UpperInstrumentsInfo.SetCurrentInstrument(this);
                // A guard loop from an earlier connection is reused. A new one starts only after
                // the previous loop has exited and cleared _guardTask.
                if (_guardTask == null) this.StartGuardTask();
            }

            return _isConnected;
        }

        private void StartGuardTask()
        {
            // Only one guard loop may run per instance.
            if (_guardTask != null) throw new Exception("Guard task is running. Cannot start anthoer guard task.");

            // Pending timeout entries from an earlier loop are dropped here, so their callbacks
            // never run.
            _guardActions.Clear();
            // Task.Start schedules the loop on the thread pool, and the loop then blocks that
            // thread with Thread.Sleep for its whole lifetime.
            _guardTask = new Task(GuardTask);
            _guardTask.Start();
        }

        /// <summary>
        /// 主循环线程
        /// </summary>
        private void GuardTask()
        {
            IsGuardTaskStarted = true;

            // Baseline packet count. A changed count on a later pass means new packets arrived and
            // triggers ProcessReceivedPackets.
            long count = UpperService.Current.Conn.ReceivedPacketCount;

            // Number of consecutive passes without any new packet.
            int disconnectCount = 0; 
            try
            {
                // 开始监听主循环
                while (this.IsConnected)
                {
                    // Timeouts are checked before the sleep, so an expired entry fires at most
                    // about one pass late.
                    ProcessGuardAction();
                    System.Threading.Thread.Sleep(333);
                    // _guardTask may be cleared from outside, or the link may drop while sleeping.
                    // The shared upper service (login, instrument list) is reset only when the link
                    // to the upper server is gone; closing the instrument keeps the login.
                    if ( _guardTask == null || !this.IsConnected )
                    {
                        if (!UpperService.Current.IsConnected) UpperService.ResetUpperService();
                        break;
                    }
                    // An unchanged counter means nothing arrived during this pass, so the quiet
                    // count grows. Any new packet resets it and updates the baseline.
                    if (count == UpperService.Current.Conn.ReceivedPacketCount)
                    {
                        disconnectCount++;
                    }
                    else
                    {
                        disconnectCount = 0;
                        count = UpperService.Current.Conn.ReceivedPacketCount;
                        ProcessReceivedPackets();
                    }
                    // At 333 ms per pass, 5401 quiet passes take about 5401 × 0.333 ≈ 1800
                    // seconds, so roughly 30 minutes without a packet ends the loop, plus any time
                    // spent in state queries.
                    if (disconnectCount > 5400)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the loop closes the shared connection. After that,
                // GetInstrumentState returns null and IsConnected reads false.
                logger.Error(ex);

                if (UpperService.Current.Conn.IsOpen)
                    UpperService.Current.Conn.Close();
            }

            // Cleared after the loop so that a later Connect can start a new guard loop.
            IsGuardTaskStarted = false;
            _guardTask = null;

            // One last pass lets already expired timeouts fire their callbacks. Entries not yet
            // expired stay in the list until the next StartGuardTask clears it.
            ProcessGuardAction();
        }

        private void ProcessGuardAction()
        {
            if (_guardActions.Count > 0)
            {
                // Iterates over a copy so entries can be removed from the list during the loop.
                var actions = _guardActions.ToArray();
                foreach (var action in actions)
                {
                    try
                    {
                        // True means the entry is finished, either timed out or cancelled.
                        if (action()) _guardActions.Remove(action);
                    }
                    catch (Exception ex)
                    {
                        // A throwing entry is dropped so that it does not fail again on every
                        // pass.
                        _guardActions.Remove(action);
                        logger.Error(ex);
                    }
                }
            }
        }

        private void ProcessReceivedPackets()
        {
            // Only packets with these command types are taken for dispatch to PacketHandlers.
            var packets = UpperService.Current.Conn.ReadReceivedPackets(x => x.Command == (byte)ProtocolTypes.RequestAdjustY2 ||
                x.Command == (byte)ProtocolTypes.ResultOfDryBoxTemperature ||
                x.Command == (byte)ProtocolTypes.ControlState ||
                x.Command == (byte)ProtocolTypes.ResultOfAdjustmentXAxis ||
                x.Command == (byte)ProtocolTypes.HealthInstrument ||
                x.Command == (byte)ProtocolTypes.TestFinishedNotify, false);
            // Snapshot of the handlers, so changes to PacketHandlers during dispatch do not affect
            // this run.
            var list = this.PacketHandlers.ToArray();
            foreach (var packet in packets)
            {
                var context = new HandlePacketContext(packet);
                foreach (var handler in list)
                {
                    try
                    {
                        // A handler that throws is logged, and the next handler still gets the
                        // packet.
                        handler(context);
                        if (context.Handled) break;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }

                // A packet that no handler claims is only logged.
                if (!context.Handled)
                {
                    logger.Error("Packet(command={0}) is discard.", (ProtocolTypes)context.Packet.Command);
                }
            }
        }

        /// <summary>
        /// 创建一个实验运行的控制器
        /// </summary>
        /// <param name="exper">实验模型</param>
        /// <returns>运行控制接口</returns>
        public IExperimentRunController CreateController(Experiment exper)
        {
            // The context and the controller reference each other. The context is built first, the
            // controller is created on it, and then the context is linked back.
            var ctx = new ExperimentRunContext(exper, this);
            var ctrler = new ExperimentRunController(ctx);
            ctx.Controller = ctrler;
            // Each call replaces RunContext, so only the most recent controller's context is kept.
            this.RunContext = ctx;
            return ctrler;
        }

        /// <summary>
        /// 上次温度值非正常结束或常压，需要执行烘干操作
        /// </summary>
        /// <returns>true或者false</returns>
        public bool IsNeedDry()
        {
            // False when the connection is closed or the state query fails, so a failed query
            // reads as not needing drying.
            if (GetInstrumentState() != null) return _instrumentState.IsNeedDry;
            else return false;
        }

        /// <summary>
        /// 控制仪器执行烘干操作
        /// </summary>
        public void SendDry(Action dryEndCallback)
        {
            CheckConnected();

            // Stored for DryEndRespone, which calls it when the instrument reports that drying has
            // finished.
            _dryEndCallback = dryEndCallback;
            var protocol = UpperService.Current.Conn.CreateProtocol<SendDryProtocol>();
            protocol.Execute();
            IsDrying = true;
            // After 120 seconds the timeout entry clears the stored callback and calls the
            // captured one. The entry ends early once the instrument state reports not drying, and
            // that state comes from the cache, so it can lag by up to 15 seconds.
            AddResponeTimeout(120, () => { 
                IsDrying = false;
                _dryEndCallback = null; 
                dryEndCallback(); 
            }, () => !IsDrying);
        }

        private void DryEndRespone(HandlePacketContext context)
        {
            // Matches only the dry response with this second body byte; the packet body must hold
            // at least two bytes.
            if (context.Packet.Command == 'd' &&
                context.Packet.Body[1] == 49)
            {
                IsDrying = false;
                context.Handled = true;
                // Null when the timeout has already cleared it or no drying was requested through
                // SendDry.
                if(_dryEndCallback != null)
                {
                    _dryEndCallback();
                    _dryEndCallback = null;
                }
            }
        }
        /// <summary>
        /// 查询仪器的序列号
        /// </summary>
        /// <returns>仪器的序列号</returns>
        public string ReadSerialNo()
        {
            var protocol = UpperService.Current.Conn.CreateProtocol<ReadSerialNoProtocol>();
            protocol.Execute();
            // The cached value is updated from the reply and returned unchanged.
            this.SerialNo = protocol.SerialNo;
            return protocol.SerialNo;
        }

        /// <summary>
        /// 修改仪器的序列号
        /// </summary>
        /// <param name="serialNo">仪器的序列号</param>
        public void SetSerialNo(string serialNo)
        {
            CheckConnected();

            var protocol = UpperService.Current.Conn.CreateProtocol<SetSerialNoProtocol>();
            protocol.SerialNo = serialNo;
            protocol.Execute();
            this.SerialNo = serialNo;
        }

        /// <summary>
        /// 查询仪器的运行次数（分钟）
        /// </summary>
        /// <returns>仪器的运行次数（分钟）</returns>
        public int ReadRunMinutes()
        {
            CheckConnected();

            var protocol = UpperService.Current.Conn.CreateProtocol<ReadRunTimeProtocol>();
            protocol.Execute();
            // The reply is kept in HasRunMinutes as well as returned.
            HasRunMinutes = protocol.RunMinutes;
            return HasRunMinutes;
        }

        /// <summary>
        /// 置零仪器的运行次数（分钟）
        /// </summary>
        public void ClearRunTime()
        {
            CheckConnected();

            var protocol = UpperService.Current.Conn.CreateProtocol<ClearRunTimeProtocol>();
            protocol.Execute();
            // The local value is set to zero without reading it back; ResetRunTime instead reads
            // the value from the instrument.
            HasRunMinutes = 0;
        }

        /// <summary>
        /// 调整Y轴（请求调整通知光密度系数）
        /// </summary>
        public void AdjustYAxis()
        {
            CheckConnected();
            var protocol = UpperService.Current.Conn.CreateProtocol<AdjustYAxisProtocol>();
            protocol.Execute();
        }

        /// <summary>
        /// 调整X轴（带回调函数）
        /// </summary>
        /// <param name="selectedChannels">要调整的通道索引，以0开始</param>
        /// <param name="resultCallback">回调函数</param>
        public void AdjustXAxis(byte[] selectedChannels, Action<int[,]> resultCallback)
        {
            CheckConnected();

            // Set before the command is sent, so a response that arrives quickly finds the
            // callback in place.
            InstrumentControlHelper.AdjustXAxisResultCallback = resultCallback;
            var protocol = UpperService.Current.Conn.CreateProtocol<AdjustXAxisProtocol>();

            // Channel indices map into a fixed 8-element mask. For example, {0, 2} sets
            // selected[0] and selected[2], and an index of 8 or more throws
            // IndexOutOfRangeException before anything is sent.
            var selected = new bool[8];
            foreach (var ch in selectedChannels)
                selected[ch] = true;
            protocol.ChannelSelected = selected;
            protocol.Execute();

            // If no result arrives within 120 seconds, the callback receives null. The entry is
            // cancelled once the helper slot is empty, which the response handler ensures after
            // delivering a result.
            AddResponeTimeout(120, () =>
            {
                InstrumentControlHelper.AdjustXAxisResultCallback = null;
                resultCallback(null);
            }, () => InstrumentControlHelper.AdjustXAxisResultCallback == null);
        }

        private void AdjustXAxisRespone(HandlePacketContext context)
        {
            // Claims every 'v' packet, even when no callback is pending, in which case the parsed
            // result is discarded.
            if (context.Packet.Command == 'v')
            {
                context.Handled = true;
                var result = PacketParser.ParseOriginInfo(context.Packet);
                if (_adjustXAxisResultCallback != null)
                {
                    _adjustXAxisResultCallback(result);
                    // Cleared after the call, so a later packet does not reach the same callback
                    // and the timeout entry sees the slot empty and ends.
                    _adjustXAxisResultCallback = null;
                }
            }
        }

        /// <summary>
        /// 判断是否是调整X轴协议，如果是则返回结果。
        /// </summary>
        /// <param name="result">每个通道参考红线的行坐标</param>
        public void AdjustXAxisRespone(int[,] result)
        {
            // Same delivery as the packet handler, for a result that has already been parsed.
            if (_adjustXAxisResultCallback != null)
            {
                _adjustXAxisResultCallback(result);
                _adjustXAxisResultCallback = null;
            }
        }

        /// <summary>
        /// 查询每个通道的PMT值
        /// </summary>
        /// <returns>每个通道的PMT值列表(UInt16)</returns>
        public PMTInfoCollection ReadPMTInfo()
        {
            CheckConnected();
            var protocol = UpperService.Current.Conn.CreateProtocol<ReadPMTInfoProtocol>();
            // PlateType reads InstFeature, so this requires a prior successful Connect.
            protocol.PlateType = this.PlateType;
            protocol.Execute();
            this.PMT = protocol.PMTInfo;
            return protocol.PMTInfo;
        }

        /// <summary>
        /// 修改每个通道的PMT值
        /// </summary>
        /// <param name="pmtInfo">每个通道的PMT值列表(UInt16)</param>
        public void SetPMTInfo(PMTInfoCollection pmtInfo)
        {
            CheckConnected();

            var protocol = UpperService.Current.Conn.CreateProtocol<SetPMTInfoProtocol>();
            // Same InstFeature precondition as ReadPMTInfo.
            protocol.PlateType = this.PlateType;
            protocol.PMTInfo = pmtInfo;
            protocol.Execute();
            this.PMT = pmtInfo;
        }

        /// <summary>
        /// 修改每个通道的Gain值
        /// </summary>
        /// <param name="gains">每个通道的Gain值列表</param>
        public void SetChannelGain(byte[] gains)
        {
            CheckConnected();

            var protocol = UpperService.Current.Conn.CreateProtocol<SetChannelGainProtocol>();
            protocol.Gains = gains;
            protocol.Execute();
        }

        /// <summary>
        /// 修改每个通道的Coff值
        /// </summary>
        /// <param name="coff">每个通道的Coff值列表</param>
        public void SetChannelCoff(UInt16[] coff)
        {
            CheckConnected();

            var protocol = UpperService.Current.Conn.CreateProtocol<SetChannelCoffProtocol>();
            protocol.coff = coff;
            protocol.Execute();
        }

        /// <summary>
        /// 重置仪器的运行时间
        /// </summary>
        public void ResetRunTime()
        {
            CheckConnected();

            // 发送置零命令
            var protocol = UpperService.Current.Conn.CreateProtocol<ClearRunTimeProtocol>();
            protocol.Execute();

            // 发送查记录命令
            var protocol2 = UpperService.Current.Conn.CreateProtocol<ReadRunTimeProtocol>();
            protocol2.Execute();
            // The count is read back from the instrument rather than assumed to be zero.
            this.HasRunMinutes = protocol2.RunMinutes;
        }

        private InstrumentState GetInstrumentState()
        {
            // With the shared connection closed, no query is attempted and the cached state is
            // left as it is.
            if (!UpperService.Current.Conn.IsOpen) return null;

            // Example: after a state read at t=0, a call at t=10 s returns the cached object,
            // while a call at t=16 s queries again.
            if (!isMustUpdateState && stateUpdateTime.AddSeconds(15) > DateTime.Now)
            {
                return _instrumentState;
            }
            else
            {
                try
                {
                    var protocol = UpperService.Current.Conn.CreateProtocol<ConfirmInstrumentStateProtocol>();
                    protocol.WaitReply = true;
                    protocol.Execute();
                    _instrumentState = protocol.InstrumentState;
                    stateUpdateTime = DateTime.Now;
                    isMustUpdateState = false;
                    return protocol.InstrumentState;
                }
                catch (Exception)
                {
                    // A failed query does not update the cache time or the flag, so the next call
                    // tries again. Callers treat null as not connected or false.
                    return null;
                }
            }
        }

        /// <summary>
        /// 判断健康包返回信息，判断终端是否有外接设备连接。（判断终端是否处于联网状态）
        /// </summary>
        /// <returns></returns>
        public bool IsInstrumentConnected()
        {
            var status = GetInstrumentState();
            // Null covers both a closed connection and a failed query.
            if (status == null) return false;

            return status.IsConnected;
        }

        /// <summary>
        /// 重载创建协议类函数
        /// </summary>
        /// <typeparam name="T">协议</typeparam>
        public T CreateProtocol<T>() where T : IProtocol
        {
            // Same as calling CreateProtocol on the shared connection directly.
            return UpperService.Current.Conn.CreateProtocol<T>();
        }


        private void AddResponeTimeout(int timeoutSeconds, Action timeoutCallback, Func<bool> cancelPredicate = null)
        {
            // TickCount counts milliseconds, so 120 seconds sets a deadline 120000 ms ahead.
            int timeoutTicks = Environment.TickCount + timeoutSeconds * 1000;
            _guardActions.Add(() =>
            {
                // The deadline is checked before the cancel condition, so an entry past its
                // deadline fires its callback even when the cancel condition also holds.
                if (Environment.TickCount > timeoutTicks)
                {
                    timeoutCallback();
                    return true;
                }
                else if (cancelPredicate != null && cancelPredicate()) return true;
                else return false;
            });
        }

        public void SetMustUpdateState()
        {
            // The next state read will query the instrument instead of using the cache.
            isMustUpdateState = true;
        }
    }
}
