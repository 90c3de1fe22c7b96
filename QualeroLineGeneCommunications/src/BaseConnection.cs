/*
 * Runs one background reader per open link, which feeds received bytes to a PacketParser and
 * routes each complete packet. The reply that a pending Send waits for is handed over through the
 * monitor on _sync, notification packets go into a bounded queue that ReadReceivedPackets drains,
 * and any other packet is dropped. Send holds _sendLock for a whole request, so at most one
 * command awaits a reply at a time. Subclasses supply only the raw link operations. Close wakes a
 * waiting sender so it fails at once rather than timing out.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Commons.Log;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 连接的公共部分: 读线程把收到的字节拼成包, 回复交给等待的请求, 通知包排队.
    /// 子类只管打开、读、写、关闭底层链路.
    /// </summary>
    public abstract class BaseConnection : IConnection
    {
        protected static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        public const int DefaultReadTimeoutMillseconds = 3000;

        /// <summary>
        /// 通知队列最多保留的包数; 超出时丢弃最早的.
        /// </summary>
        public const int MaxQueuedPackets = 10000;

        /// <summary>
        /// 读线程每次等待数据的时间.
        /// </summary>
        private const int PollMillseconds = 100;

        /// <summary>
        /// _sync guards the parser, the queue, the awaited command and the reply, and it is also
        /// the monitor that Send waits on and the reader pulses.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _sendLock = new object();
        private readonly List<Packet> _queued = new List<Packet>();
        private readonly PacketParser _parser = new PacketParser();
        private Thread _readThread;
        private volatile bool _isOpen;
        private int _awaitedCommand = -1;
        private Packet _reply;
        private long _receivedPacketCount;

        protected BaseConnection()
        {
            ReadTimeoutMillseconds = DefaultReadTimeoutMillseconds;
        }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public InstrumentFeature InstFeature { get; set; }

        public long ReceivedPacketCount
        {
            get { return Interlocked.Read(ref _receivedPacketCount); }
        }

        /// <summary>
        /// 等待回复的最长时间 (毫秒).
        /// </summary>
        public int ReadTimeoutMillseconds { get; set; }

        public void Open(InstrumentAddress address)
        {
            if (address == null) throw new ArgumentNullException("address");
            Close();
            OpenLink(address);
            // State left by an earlier session is cleared before the new reader starts, so stale
            // bytes or packets cannot be taken for replies on the new link.
            lock (_sync)
            {
                _parser.Reset();
                _queued.Clear();
                _awaitedCommand = -1;
                _reply = null;
            }
            _isOpen = true;
            _readThread = new Thread(ReadLoop);
            _readThread.IsBackground = true;
            _readThread.Name = "Connection reader " + address;
            _readThread.Start();
            logger.Debug("Opened {0}", address);
        }

        public void Close()
        {
            // Take a snapshot of the thread before clearing the flag; clearing it makes ReadLoop
            // leave within about one poll period.
            Thread readThread = _readThread;
            bool wasOpen = _isOpen;
            _isOpen = false;
            // CloseLink runs only when the link was open, so a repeated Close, or a Close after
            // the reader already shut a lost link, skips it.
            if (wasOpen)
            {
                try
                {
                    CloseLink();
                }
                catch (Exception ex)
                {
                    logger.Warn("Error while closing the link: " + ex.Message);
                }
            }
            // Join is skipped on the reader thread itself, which cannot wait for its own end;
            // otherwise it waits up to 2000 ms.
            if (readThread != null && readThread != Thread.CurrentThread)
                readThread.Join(2000);
            _readThread = null;
            lock (_sync)
            {
                // Wakes a Send blocked in Monitor.Wait so it sees the closed state and throws
                // instead of waiting out its timeout.
                Monitor.PulseAll(_sync);
            }
        }

        public void Reset()
        {
            lock (_sync)
            {
                _parser.Reset();
            }
            if (_isOpen)
                DiscardLinkInput();
        }

        public T CreateProtocol<T>() where T : IProtocol
        {
            T protocol = Activator.CreateInstance<T>();
            protocol.Connection = this;
            return protocol;
        }

        public Packet Send(Packet request, bool waitReply)
        {
            if (request == null) throw new ArgumentNullException("request");
            lock (_sendLock)
            {
                if (!_isOpen) throw new CommunicationException("Connection is not open.");
                lock (_sync)
                {
                    // The awaited command is set before the write, so a reply that arrives before
                    // this thread starts waiting is still captured.
                    _awaitedCommand = waitReply ? request.Command : -1;
                    _reply = null;
                }
                try
                {
                    WriteLink(request.ToBytes());
                }
                catch (Exception ex)
                {
                    lock (_sync) _awaitedCommand = -1;
                    throw new CommunicationException(string.Format("Failed to send command '{0}'.", (char)request.Command), ex);
                }
                if (!waitReply) return null;

                lock (_sync)
                {
                    // The time left is computed as a difference of TickCount values, which stays
                    // correct when TickCount wraps. For example, with 3000 ms and a wake after
                    // 1200 ms, the next wait is 1800 ms.
                    int deadline = Environment.TickCount + ReadTimeoutMillseconds;
                    while (_reply == null && _isOpen)
                    {
                        int left = deadline - Environment.TickCount;
                        if (left <= 0) break;
                        Monitor.Wait(_sync, left);
                    }
                    Packet reply = _reply;
                    _reply = null;
                    _awaitedCommand = -1;
                    if (reply != null) return reply;
                    if (!_isOpen)
                        throw new CommunicationException(string.Format("Connection closed while waiting for the reply to '{0}'.", (char)request.Command));
                    throw new TimeoutException(string.Format("No reply to command '{0}' within {1} ms.", (char)request.Command, ReadTimeoutMillseconds));
                }
            }
        }

        public IEnumerable<Packet> ReadReceivedPackets(Func<Packet, bool> filter, bool isPeek)
        {
            if (filter == null) throw new ArgumentNullException("filter");
            lock (_sync)
            {
                // The matches are copied out in queue order, so the caller can enumerate the
                // result after the lock is released.
                List<Packet> packets = _queued.Where(filter).ToList();
                if (!isPeek && packets.Count > 0)
                    _queued.RemoveAll(x => packets.Contains(x));
                return packets;
            }
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            while (_isOpen)
            {
                int count;
                try
                {
                    // The short poll bounds how long the reader takes to notice that Close cleared
                    // _isOpen.
                    count = ReadLink(buffer, PollMillseconds);
                }
                catch (Exception ex)
                {
                    // An error while still open means the link was lost, so the connection marks
                    // itself closed. An error after Close is the expected result of closing the
                    // link and is ignored.
                    if (_isOpen)
                    {
                        logger.Error("Connection lost: " + ex.Message);
                        _isOpen = false;
                        try { CloseLink(); } catch (Exception) { }
                    }
                    break;
                }
                if (count <= 0) continue;

                lock (_sync)
                {
                    // Parsing and routing share one lock, so a reply cannot be set between Send's
                    // check and its Wait.
                    foreach (Packet packet in _parser.Append(buffer, 0, count))
                        OnPacketReceived(packet);
                }
            }
            lock (_sync)
            {
                // This final pulse wakes a waiting Send after the reader ends, for example on a
                // lost link, so the sender reports the closed connection.
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// 在 _sync 锁内调用.
        /// </summary>
        private void OnPacketReceived(Packet packet)
        {
            Interlocked.Increment(ref _receivedPacketCount);
            // While a reply is awaited, the first packet with that command becomes the reply, even
            // if it is a notification. Later packets with that command fall to the branches below.
            if (packet.Command == _awaitedCommand && _reply == null)
            {
                _reply = packet;
                Monitor.PulseAll(_sync);
            }
            else if (ProtocolTypesHelper.IsNotification(packet.Command))
            {
                _queued.Add(packet);
                // With the cap at 10000, adding the 10001st packet removes the oldest, so the
                // queue keeps the newest 10000.
                if (_queued.Count > MaxQueuedPackets)
                    _queued.RemoveAt(0);
            }
            else
            {
                logger.Debug("Reply to '{0}' came with nobody waiting; dropped.", (char)packet.Command);
            }
        }

        protected abstract void OpenLink(InstrumentAddress address);

        /// <summary>
        /// 最多等 timeoutMillseconds 读到一些字节; 超时返回 0, 链路断开时抛出异常.
        /// </summary>
        protected abstract int ReadLink(byte[] buffer, int timeoutMillseconds);

        protected abstract void WriteLink(byte[] data);

        protected abstract void DiscardLinkInput();

        protected abstract void CloseLink();
    }
}
