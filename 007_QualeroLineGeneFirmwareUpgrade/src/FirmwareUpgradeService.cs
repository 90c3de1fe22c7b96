/*
 * Sends a firmware binary to a device over a serial port at 19200 baud and exposes progress,
 * success and any error as properties another thread can poll. Upgrade opens the port, runs the
 * transfer and closes the port in a finally block. It stores any exception in Error rather than
 * throwing, and sets Progress to 1 last, which is what IsFinished reports. A DataReceived handler
 * collects incoming bytes into a shared list that the transfer reads, first to check the device's
 * header echo and then to treat any further reply as a failure. AbortUpgrade sets a flag that the
 * send loop checks before each chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Qualero.LineGene.Common.Control;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.FirmwareUpgrade
{
    public class FirmwareUpgradeService
    {
        private readonly string portName;
        private readonly string binFilePath;
        private SerialPort _conn;
        private int _totalFileLength;
        private int _sendFileLength;
        private List<byte> _receivedBytes;

        public double Progress { get; private set; }

        public bool IsFinished { get { return Progress == 1; } }

        public bool IsUpgradeSuccess { get; private set; }

        public Exception Error { get; private set; }

        public FirmwareUpgradeService(string portName, string binFilePath)
        {
            this.portName = portName;
            this.binFilePath = binFilePath;
        }

        private bool _isRequestStop = false;
        public void AbortUpgrade()
        {
            // Blocks the caller until Upgrade reaches its final Progress = 1; an aborted run ends
            // with IsUpgradeSuccess false and no Error.
            _isRequestStop = true;
            while (!IsFinished) System.Threading.Thread.Sleep(10);
            _isRequestStop = false;
        }

        public void Upgrade()
        {
            Error = null;
            Progress = 0;
            IsUpgradeSuccess = false;
            try
            {
                Connect();
                try
                {
                    SendUpgradeFile();
                }
                finally
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            Progress = 1;
        }

        private void Connect()
        {
            _receivedBytes = new List<byte>();
            _conn = new SerialPort(portName);
            _conn.BaudRate = 19200;
            _conn.DtrEnable = true;
            _conn.DataBits = 8;
            _conn.StopBits = StopBits.One;
            _conn.ReadTimeout = 3000;
            _conn.WriteTimeout = 3000;
            _conn.ReceivedBytesThreshold = 1;
            // SerialPort raises this on a secondary thread; it appends every available byte to
            // _receivedBytes while SendUpgradeFile polls that list.
            _conn.DataReceived += (sender, e) =>
            {
                while (_conn.BytesToRead > 0)
                    _receivedBytes.Add((byte)_conn.ReadByte());
            };

            _conn.Open();
        }

        private void Disconnect()
        {
            _conn.Close();
        }

        private void SendUpgradeFile()
        {
            int timeout = 0;

            using (FileStream fs = new FileStream(binFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                _totalFileLength = (int)fs.Length;

                const int Length = 400;
                var buffer = new byte[Length];

                string upgradeHeader = "Upgrade";
                int index = upgradeHeader.Length;
                Array.Copy(System.Text.Encoding.ASCII.GetBytes(upgradeHeader), buffer, index);
                // The file length is sent as three base-100 digits, one per byte: 123456 bytes
                // gives 12, 34, 56.
                buffer[index] = (byte)(_totalFileLength / 10000);
                buffer[index + 1] = (byte)(_totalFileLength % 10000 / 100);
                buffer[index + 2] = (byte)(_totalFileLength % 100);

                _conn.Write(buffer, 0, index);
                System.Threading.Thread.Sleep(100);
                _conn.Write(buffer, index, 3);

                timeout = 12000;
                // The device must echo all 10 header bytes back within 12 seconds, polled every
                // 500 ms; a short, long or different echo ends the run with an exception.
                while (timeout > 0 && _receivedBytes.Count < index + 3)
                {
                    System.Threading.Thread.Sleep(500);
                    timeout -= 500;
                }
                if (_receivedBytes.Count != index + 3
                    || !ArrayHelper.AreEqual(
                        buffer.Take(index + 3).ToArray(),
                        _receivedBytes.ToArray()))
                {
                    throw new ApplicationException("Communication Error");
                }

                _receivedBytes.Clear();

                System.Threading.Thread.Sleep(3000);

                int count;
                do
                {
                    if (_isRequestStop) return;
                    count = br.Read(buffer, 0, Length);
                    // A read shorter than 400 bytes marks the last chunk and ends the loop; a file
                    // whose length is an exact multiple of 400 ends on a zero-length read.
                    if (count == 0) break;
                    _conn.Write(buffer, 0, count);
                    System.Threading.Thread.Sleep(290);

                    _sendFileLength += count;
                    // Dividing by length + 1 keeps Progress below 1 during the loop, so IsFinished
                    // stays false until the end; for example, 400 of 1000 bytes gives about
                    // 0.3996.
                    Progress = (double)_sendFileLength / (_totalFileLength + 1);

                    if (_receivedBytes.Count > 0) throw new ApplicationException("Communication Error");
                } while (count == Length);

                System.Threading.Thread.Sleep(3000);

                Progress = 1;
                IsUpgradeSuccess = true;
            }
        }
    }
}
