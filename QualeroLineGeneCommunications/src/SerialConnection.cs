/*
 * Connects to an instrument over a serial port by implementing the base connection's link
 * operations on top of a SerialLink. OpenLink accepts only serial addresses and stores the link
 * only after Open succeeds; reads, writes and input discards go through that stored link, and
 * CloseLink clears the field before closing the link. Each operation copies the field into a local
 * first, so a concurrent CloseLink cannot null it between the check and the call.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 经串口直连仪器.
    /// </summary>
    public class SerialConnection : BaseConnection
    {
        /// <summary>
        /// 环境变量: 另外要列出的串口名 (如伪终端), 以分号分隔.
        /// </summary>
        public const string ExtraPortsVariable = "LINEGENE_SERIAL_PORTS";

        private SerialLink _link;

        /// <summary>
        /// 本机的串口名, 加上环境变量 LINEGENE_SERIAL_PORTS 列出的.
        /// </summary>
        public static string[] GetPortNames()
        {
            List<string> names = new List<string>();
            try
            {
                names.AddRange(SerialPort.GetPortNames());
            }
            catch (Exception ex)
            {
                // A failure to list system ports is only logged, so the environment-variable
                // entries are still returned.
                logger.Warn("Cannot list serial ports: " + ex.Message);
            }
            string extra = Environment.GetEnvironmentVariable(ExtraPortsVariable);
            if (!string.IsNullOrEmpty(extra))
            {
                // For LINEGENE_SERIAL_PORTS set to " /dev/pts/3 ; ;/dev/pts/3", trimming drops the
                // blank entry and the duplicate check keeps /dev/pts/3 once; names already listed
                // by the system are not repeated.
                foreach (string name in extra.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = name.Trim();
                    if (trimmed.Length > 0 && !names.Contains(trimmed)) names.Add(trimmed);
                }
            }
            return names.ToArray();
        }

        protected override void OpenLink(InstrumentAddress address)
        {
            if (!address.IsSerial) throw new ArgumentException("A serial connection needs a serial address: " + address, "address");
            SerialLink link = new SerialLink(address.Address);
            link.Open();
            _link = link;
        }

        protected override int ReadLink(byte[] buffer, int timeoutMillseconds)
        {
            SerialLink link = _link;
            if (link == null) throw new System.IO.IOException("Port is closed.");
            // The whole buffer is offered to each read; the result is the number of bytes
            // received, or 0 on timeout.
            return link.Read(buffer, 0, buffer.Length, timeoutMillseconds);
        }

        protected override void WriteLink(byte[] data)
        {
            SerialLink link = _link;
            if (link == null) throw new System.IO.IOException("Port is closed.");
            link.Write(data, 0, data.Length);
        }

        protected override void DiscardLinkInput()
        {
            SerialLink link = _link;
            // Discarding input before opening or after closing does nothing instead of throwing.
            if (link != null) link.DiscardInput();
        }

        protected override void CloseLink()
        {
            SerialLink link = _link;
            _link = null;
            if (link != null) link.Close();
        }
    }
}
