/*
 * Holds the application's current instrument and discovers instruments on serial ports. Current is
 * created lazily on first read, choosing the implementation by AppHelper.IsOnlineMode, and can be
 * replaced by assignment. EnumInstrument probes each port with a connect command and a
 * serial-number read, reports each responding instrument through a callback, and retries failed
 * ports with longer timeouts. GetInstrumentChannelCount derives a channel count from the first
 * digit of a serial number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Communications;
using Qualero.LineGene.Communications.Protocols;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.Impl;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// pcr instrument
    /// </summary>
    public static class PcrInstrument
    {
        private static IInstrument _current;

        public static IInstrument Current
        {
            get
            {
                // The mode is read only when no instrument exists yet; a later mode change has no
                // effect until Current is set to null.
                if (_current == null)
                    if (AppHelper.IsOnlineMode)
                    {
                        _current = new UpperInstrument();
                    }
                    else
                    {
                        _current = new GenericInstrument();
                    }
                return _current;
            }
            set
            {
                _current = value;
            }
        }

        /// <summary>
        /// Runs on the calling thread and passes the serial number first and the port name second
        /// to instrumentFound.
        /// </summary>
        public static void EnumInstrument(Action<string,string> instrumentFound, System.ComponentModel.CancelEventArgs cancel)
        {
            // One connection object is reused for every port, so ports are probed one at a time.
            SerialConnection conn = new SerialConnection(); //端口检测，连接线程专用串口连接对象
            ConnectProtocol InstConnected = conn.CreateProtocol<ConnectProtocol>();
            ReadSerialNoProtocol readSerialNo = conn.CreateProtocol<ReadSerialNoProtocol>();//读取仪器编号的检测命令创建；

            var portNames = SerialConnection.GetPortNames();
            // Maps each failed port to the step it failed at: 1 opening, 2 connect command, 3
            // serial-number read.
            var failedPortNames = new Dictionary<string, int>();

            Action<IEnumerable<string>> detect = new Action<IEnumerable<string>>(delegate(IEnumerable<string> names)
                {
                    foreach (var portName in names)
                    {
                        // Cancellation is checked only before each port, not during a probe.
                        if (cancel.Cancel) return;
                        try
                        {
                            conn.Open(InstrumentAddress.CreateSerialAddress(portName));
                        }
                        catch (Exception)
                        {
                            failedPortNames.Add(portName,1);
                            continue;//打开串口失败则检测下一个串口
                        }
                        try
                        {
                            try
                            {
                                InstConnected.Execute();
                            }
                            catch (Exception)
                            {
                                failedPortNames.Add(portName, 2);
                                // continue leaves through the finally below, so the port is closed
                                // before the next one is tried.
                                continue;//连接指令失败则检测下一个串口
                            }
                            try
                            {
                                readSerialNo.Execute();
                            }
                            catch (Exception)
                            {
                                failedPortNames.Add(portName, 3);
                                continue;//读取仪器编号失败则检测下一个串口
                            }
                        }
                        finally
                        {
                            if (conn.IsOpen) conn.Close();
                        }
                        // Reported only after both commands succeeded and the port has been
                        // closed.
                        instrumentFound(readSerialNo.SerialNo, portName);
                    }
                });

            conn.ReadTimeoutMillseconds = 1000;
            detect(portNames);
            if (failedPortNames.Count() > 0)
            {
                // Second pass with a 2 s timeout: retries ports that opened but failed a command;
                // ports that failed to open are dropped.
                portNames = failedPortNames.Keys.Where(x => failedPortNames[x] > 1).OrderBy(x => x).ToArray();
                failedPortNames.Clear();
                conn.ReadTimeoutMillseconds = 2000;
                detect(portNames);
            }
            if (failedPortNames.Count() > 0)
            {
                // Third pass with a 3 s timeout: only ports whose serial-number read failed in the
                // second pass; a port failing the connect command again is not retried.
                portNames = failedPortNames.Keys.Where(x => failedPortNames[x] > 2).OrderBy(x => x).ToArray();
                failedPortNames.Clear();
                conn.ReadTimeoutMillseconds = 3000;
                detect(portNames);
            }
        }

        /// <summary>
        /// 获取仪器通道数
        /// </summary>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        public static byte GetInstrumentChannelCount(string serialNo)
        {
            if (string.IsNullOrEmpty(serialNo)) throw new ArgumentNullException("serialNo");
            // Matches on the first character only, e.g. "4..." gives 4; any other leading
            // character gives 0.
            if (serialNo.StartsWith("2")) return 2;
            else if (serialNo.StartsWith("4")) return 4;
            else if (serialNo.StartsWith("5")) return 5;
            else if (serialNo.StartsWith("6")) return 6;
            else if (serialNo.StartsWith("8")) return 8;
            else return 0;
        }
    }

}
