/*
 * Sends a firmware image to an instrument over a 19200-baud serial link and reports progress to a
 * caller polling from another thread. Upgrade opens the link, which starts a background reader
 * filling a shared receive buffer. It then sends a ten-byte header that the instrument must echo
 * exactly, and streams the file in 400-byte chunks; any byte received while streaming ends the run
 * with an error. Progress, IsUpgradeSuccess and Error are the outputs, and Progress reaches 1 only
 * when Upgrade returns, by any path, which is what AbortUpgrade waits for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Communications;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class FirmwareUpgradeService
    {
        /* 固件升级步骤：
         * 1. 建立串口通信
         * 2. 升级指令：一组10字节数据 结构为："Upgrade" + 3字节升级文件总字节数（每字节表示两位十进制数），仪器须原样回传
         * 3. 分块发送固件数据
         */

        private readonly string portName;
        private readonly string binFilePath;

        /// <summary>
        /// Fraction of the file sent; it stays below 1 during transfer because of the division in
        /// SendUpgradeFile.
        /// </summary>
        public double Progress { get; private set; }
        public bool IsFinished { get { return Progress == 1; } }
        public bool IsUpgradeSuccess { get; private set; }
        /// <summary>
        /// Upgrade catches every exception and stores it here instead of throwing; null after a run
        /// that raised none.
        /// </summary>
        public Exception Error { get; private set; }

        public FirmwareUpgradeService(string portName, string binFilePath)
        {
            this.portName = portName;
            this.binFilePath = binFilePath;
        }

        private SerialLink _conn;
        private int _totalFileLength;
        private int _sendFileLength;
        /// <summary>
        /// Shared between the background reader thread, which locks it while appending, and
        /// SendUpgradeFile.
        /// </summary>
        private List<byte> _receivedBytes;

        /// <summary>
        /// Checked between chunks; when set, SendUpgradeFile returns early without marking success.
        /// </summary>
        private bool _isRequestStop = false;

        /// <summary>
        /// Blocks the caller, polling every 10 ms, until Upgrade sets Progress to 1, then clears
        /// the flag so the next Upgrade starts unstopped.
        /// </summary>
        public void AbortUpgrade()
        {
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
                    // The link is closed even when sending throws, which also ends the reader
                    // thread's loop.
                    Disconnect();
                }
            }
            catch (Exception exp)
            {
                Error = exp;
            }
            // Set on every path, including abort and failure, so IsFinished becomes true and
            // AbortUpgrade can return.
            Progress = 1;
        }

        private void Connect()
        {

            //连接仪器,波特率为19200
            _receivedBytes = new List<byte>();
            _conn = new SerialLink(portName, 19200);
            _conn.Open();
            // Every incoming byte is buffered; the handshake checks the echo and any byte during
            // data transfer counts as an error. SerialLink (which also opens a pseudo-terminal)
            // has no DataReceived event, so a background reader fills the buffer until it closes.
            var link = _conn;
            // The thread captures this link object rather than the field, so it stops once this
            // link closes or a read throws.
            new Thread(() => { var b = new byte[64]; try { while (link.IsOpen) { int n = link.Read(b, 0, b.Length, 100); lock (_receivedBytes) _receivedBytes.AddRange(b.Take(n)); } } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private void Disconnect()
        {
            _conn.Close();
        }

        private void SendUpgradeFile()
        {
            var errorCount = 0;
            const int bufferSize = 400;
            using (var fileStream = new FileStream(binFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var br = new BinaryReader(fileStream))
                {
                    _totalFileLength = (int)fileStream.Length;
                    var buff = new byte[bufferSize];
                    var firstPart = "Upgrade";
                    int firstPartSize = firstPart.Length;

                    Array.Copy(Encoding.ASCII.GetBytes(firstPart), buff, firstPartSize);
                    // Encodes the length as three base-100 digits, e.g. 123456 bytes gives 12, 34,
                    // 56.
                    buff[firstPartSize] = (byte)(_totalFileLength / 10000);
                    buff[firstPartSize + 1] = (byte)((_totalFileLength % 10000) / 100);
                    buff[firstPartSize + 2] = (byte)(_totalFileLength % 100);
                    // The name and the length go out as two writes 100 ms apart; together they are
                    // the 10 bytes the instrument must echo.
                    _conn.Write(buff, 0, firstPartSize);
                    Thread.Sleep(100);
                    _conn.Write(buff, firstPartSize, 3);

                    // Waits up to 12 seconds, checking every 500 ms, for at least 10 echoed bytes.
                    errorCount = 12000;
                    while (errorCount > 0 && _receivedBytes.Count < firstPartSize + 3)
                    {
                        Thread.Sleep(500);
                        errorCount -= 500;
                    }
                    // Exactly 10 bytes equal to the header are required; fewer, more or different
                    // bytes are treated as the wrong instrument.
                    if (_receivedBytes.Count != firstPartSize + 3 || !ArrayHelper.AreEqual<byte>(buff.Take(firstPartSize + 3).ToArray(), _receivedBytes.ToArray()))
                    {
                        throw new ApplicationException(I18nHelper.GetMessage("FirmwareUpgrade.InvalidInstrument"));
                    }

                    // Clearing the echo means any byte buffered during transfer is an unexpected
                    // reply.
                    _receivedBytes.Clear();
                    Thread.Sleep(3000);
                    int readCount = 0;
                    do
                    {
                        // An abort returns here with IsUpgradeSuccess still false; Upgrade then
                        // closes the link and sets Progress to 1.
                        if (_isRequestStop) return;

                        readCount = br.Read(buff, 0, bufferSize);
                        if (readCount == 0)
                        {
                            break;
                        }
                        _conn.Write(buff, 0, readCount);
                        Thread.Sleep(290);

                        _sendFileLength += readCount;
                        // Dividing by total + 1 keeps this below 1, e.g. 400 of 400 bytes gives
                        // 400/401, so IsFinished stays false until the final assignment.
                        Progress = (double)_sendFileLength / (double)(_totalFileLength + 1);
                        if (_receivedBytes.Count > 0) throw new ApplicationException(I18nHelper.GetMessage("FirmwareUpgrade.InvalidInstrument"));
                    }
                    while (readCount == bufferSize);
                    Thread.Sleep(3000);
                    Progress = 1;
                    IsUpgradeSuccess = true;
                }
            }
        }
    }
}
