/*
 * Checks the instrument connections at the transport level. A serial port with nothing answering
 * times out and leaves the connection usable to close. A missing port or an address of the wrong
 * kind fails to open. Extra serial port names are read from an environment variable. Over TCP, a
 * local listener thread plays the instrument: it answers each request with a reply and an
 * unrequested fault packet. This shows the reply reaching the protocol while the fault waits in
 * the received-packet queue.
 */
namespace Qualero.LineGene.Tests.Communications
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;
    using Xunit;

    /// <summary>
    /// Connection failures end cleanly; the TCP connection speaks the same packets.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void PortWithNothingBehindItTimesOutAndMissingPortFailsToOpen()
        {
            using (PtyPair pty = new PtyPair())
            {
                SerialConnection conn = new SerialConnection();
                // 300 ms, so that the expected timeout comes fast. The elapsed-time range below
                // leaves slack for a slow machine.
                conn.ReadTimeoutMillseconds = 300;
                ConnectionFactory.Connect(InstrumentAddress.CreateSerialAddress(pty.PortA), conn);
                ConnectProtocol connect = conn.CreateProtocol<ConnectProtocol>();
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Throws<TimeoutException>(() => connect.Execute());
                Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);
                // A timeout does not close the connection, and no packet was counted.
                Assert.True(conn.IsOpen);
                Assert.Equal(0, conn.ReceivedPacketCount);
                conn.Close();
                Assert.False(conn.IsOpen);
                // Once closed, the same protocol object fails with CommunicationException rather
                // than a timeout.
                Assert.Throws<CommunicationException>(() => connect.Execute());

                Assert.ThrowsAny<IOException>(() => conn.Open(InstrumentAddress.CreateSerialAddress(pty.PortA + "-missing")));
                Assert.False(conn.IsOpen);
                // A serial connection handed a TCP address is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => ConnectionFactory.Connect(InstrumentAddress.CreateTcpAddress("127.0.0.1"), conn));
            }
        }

        [Fact]
        public void ExtraSerialPortsComeFromTheEnvironment()
        {
            // The previous value is saved and put back in the finally block, so other tests see
            // the environment unchanged.
            string before = Environment.GetEnvironmentVariable(SerialConnection.ExtraPortsVariable);
            try
            {
                // The list is split on ';', and the space after it is trimmed, since the second
                // name is found without it.
                Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, "/tmp/linegene-a; /tmp/linegene-b");
                string[] names = SerialConnection.GetPortNames();
                Assert.Contains("/tmp/linegene-a", names);
                Assert.Contains("/tmp/linegene-b", names);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SerialConnection.ExtraPortsVariable, before);
            }
        }

        [Fact]
        public void TcpConnectionGetsRepliesAndQueuesNotifications()
        {
            // Port 0 lets the system pick a free loopback port, which is read back below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    PacketParser parser = new PacketParser();
                    byte[] buffer = new byte[256];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        foreach (Packet request in parser.Append(buffer, 0, count))
                        {
                            ConnectProtocol reply = new ConnectProtocol { InstrumentVersion = 2, PlateType = PlateType.Pt16, ChannelCount = 2 };
                            // The reply and the fault are written in one buffer, so the client
                            // must split them and route each packet on its own.
                            byte[] bytes = reply.CreateReplyPacket().ToBytes().Concat(PacketBuilder.BuildInstrumentFalt(InstrumentFaltType.MachineCabinetRise).ToBytes()).ToArray();
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            });
            // A background thread cannot keep the test process alive if the join below fails.
            server.IsBackground = true;
            server.Start();
            // A loaded machine can take longer than the default 3 s to connect on loopback.
            TcpClientConnection conn = new TcpClientConnection { ReadTimeoutMillseconds = 15000 };
            try
            {
                ConnectionFactory.Connect(InstrumentAddress.CreateTcpAddress("127.0.0.1:" + port), conn);
                ConnectProtocol connect = conn.CreateProtocol<ConnectProtocol>();
                connect.Execute();
                Assert.Equal(2, connect.InstrumentVersion);
                Assert.Same(PlateType.Pt16, connect.PlateType);

                Packet fault = null;
                // The fault is not awaited by any protocol, so it is polled for up to 3 s.
                // TickCount is in milliseconds.
                int deadline = Environment.TickCount + 3000;
                while (fault == null && Environment.TickCount < deadline)
                {
                    fault = conn.ReadReceivedPackets(p => p.Command == (byte)ProtocolTypes.InstrumentFalt, true).FirstOrDefault();
                    Thread.Sleep(10);
                }
                Assert.NotNull(fault);
                // peeked, so still queued; now taken
                Assert.Single(conn.ReadReceivedPackets(p => true, false));
                Assert.Empty(conn.ReadReceivedPackets(p => true, false));
                // The count covers both packets received, the reply and the fault, though only the
                // fault stayed in the queue.
                Assert.Equal(2, conn.ReceivedPacketCount);
            }
            finally
            {
                conn.Close();
                listener.Stop();
            }
            // Closing the client makes the server's Read return 0, which ends its loop and the
            // thread.
            Assert.True(server.Join(3000));
        }
    }
}
