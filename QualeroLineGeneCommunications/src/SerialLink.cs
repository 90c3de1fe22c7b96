/*
 * Wraps one serial byte channel that is either a SerialPort or, as a fallback on Unix, a
 * PseudoTerminal opened directly; at most one of the two fields is set at a time, and IsOpen is
 * true while either is. Open tries the SerialPort first at the chosen baud rate with 8 data bits,
 * no parity, one stop bit and no handshake, and falls back to the terminal only on an IOException
 * under Unix. Read, Write and DiscardInput dispatch to whichever is open, and Close returns the
 * link to the unopened state so it can be opened again.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.IO;
    using System.IO.Ports;

    /// <summary>
    /// 串口字节链路 (115200 8N1, DTR 打开).
    /// 在 Linux 的 Mono 上, SerialPort 打不开伪终端 (设置调制解调器信号的 ioctl 失败),
    /// 这时改为直接打开该终端设备 (见 <see cref="PseudoTerminal"/>); 伪终端要事先设为 raw 模式.
    /// </summary>
    public class SerialLink : IDisposable
    {
        public const int BaudRate = 115200;

        private SerialPort _port;
        private PseudoTerminal _terminal;
        /// <summary>
        /// Defaults to 115200 and is changed only by the two-argument constructor.
        /// </summary>
        private readonly int _baudRate = BaudRate;

        public SerialLink(string portName)
        {
            if (string.IsNullOrEmpty(portName)) throw new ArgumentNullException("portName");
            PortName = portName;
        }

        /// <summary>
        /// 指定波特率 (如固件升级的 19200).
        /// </summary>
        public SerialLink(string portName, int baudRate)
            : this(portName)
        {
            _baudRate = baudRate;
        }

        public string PortName { get; private set; }

        public bool IsOpen
        {
            get { return _port != null || _terminal != null; }
        }

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("Port is already open: " + PortName);
            SerialPort port = new SerialPort(PortName, _baudRate, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            port.DtrEnable = true;
            // SerialPort writes that cannot finish in 3 seconds throw a TimeoutException; the
            // terminal path has no write timeout.
            port.WriteTimeout = 3000;
            try
            {
                port.Open();
                _port = port;
            }
            catch (IOException ex)
            {
                port.Dispose();
                // Off Unix the original exception is rethrown unchanged; on Unix the failed port
                // is already disposed before the terminal is tried.
                if (Environment.OSVersion.Platform != PlatformID.Unix) throw;
                _terminal = PseudoTerminal.TryOpen(PortName);
                // If the terminal cannot be opened either, the error carries the SerialPort
                // message and keeps that exception as the inner one.
                if (_terminal == null) throw new IOException(string.Format("Cannot open serial port {0}: {1}", PortName, ex.Message), ex);
            }
        }

        /// <summary>
        /// 最多等 timeoutMillseconds 读到一些字节; 超时返回 0.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, int timeoutMillseconds)
        {
            if (_terminal != null)
                return _terminal.Read(buffer, offset, count, timeoutMillseconds);
            SerialPort port = _port;
            if (port == null) throw new IOException("Port is closed: " + PortName);
            // Clamping to at least 1 ms means 0 or any negative value, including -1, gives a short
            // wait rather than no wait or an infinite one.
            port.ReadTimeout = Math.Max(1, timeoutMillseconds);
            try
            {
                return port.Read(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (_terminal != null)
            {
                _terminal.Write(buffer, offset, count);
                return;
            }
            SerialPort port = _port;
            if (port == null) throw new IOException("Port is closed: " + PortName);
            port.Write(buffer, offset, count);
        }

        /// <summary>
        /// 丢弃输入缓冲里还没读的字节.
        /// </summary>
        public void DiscardInput()
        {
            if (_terminal != null)
                _terminal.DiscardInput();
            else if (_port != null)
                _port.DiscardInBuffer();
        }

        public void Close()
        {
            // Each field is closed only if set and then cleared, so a second Close does nothing.
            if (_port != null)
            {
                _port.Close();
                _port = null;
            }
            if (_terminal != null)
            {
                _terminal.Close();
                _terminal = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
