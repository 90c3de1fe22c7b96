/*
 * Implements BaseConnection's link hooks (open, read, write, drain and close) over TCP. OpenLink
 * splits an optional ":port" suffix off the address or falls back to DefaultPort, then connects
 * within ReadTimeoutMillseconds. It stores the client and its stream in two fields that the other
 * hooks read. Once CloseLink has set those fields to null, ReadLink and WriteLink throw
 * IOException and DiscardLinkInput does nothing.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 经 TCP 连到上层服务 (在线模式); 地址为 "主机" 或 "主机:端口".
    /// </summary>
    public class TcpClientConnection : BaseConnection
    {
        /// <summary>
        /// Null until OpenLink succeeds and again after CloseLink; the other hooks treat null as a
        /// closed link.
        /// </summary>
        private TcpClient _client;
        private NetworkStream _stream;

        static TcpClientConnection()
        {
            // Runs once, before the type is first used; later changes affect only subsequent
            // OpenLink calls.
            DefaultPort = 9660;
        }

        /// <summary>
        /// 地址里没有端口时用的端口.
        /// </summary>
        public static int DefaultPort { get; set; }

        protected override void OpenLink(InstrumentAddress address)
        {
            if (address.IsSerial) throw new ArgumentException("A TCP connection needs a TCP address: " + address, "address");
            string host = address.Address;
            int port = DefaultPort;
            int colon = host.LastIndexOf(':');
            if (colon > 0)
            {
                if (!int.TryParse(host.Substring(colon + 1), out port))
                    throw new ArgumentException("Invalid port in address: " + address.Address, "address");
                host = host.Substring(0, colon);
            }

            TcpClient client = new TcpClient();
            try
            {
                // Wait returning false means the connect timed out; the TimeoutException is caught
                // by the general handler below, which closes the client and rethrows.
                if (!client.ConnectAsync(host, port).Wait(ReadTimeoutMillseconds))
                    throw new TimeoutException(string.Format("Cannot connect to {0}:{1} within {2} ms.", host, port, ReadTimeoutMillseconds));
            }
            catch (AggregateException ex)
            {
                client.Close();
                // A failed connect surfaces as an AggregateException from Wait, so the inner
                // exception is unwrapped into an IOException.
                throw new IOException(string.Format("Cannot connect to {0}:{1}: {2}", host, port, ex.InnerException.Message), ex.InnerException);
            }
            catch (Exception)
            {
                client.Close();
                throw;
            }
            // Disables Nagle's algorithm so small writes go out without waiting to coalesce.
            client.NoDelay = true;
            _client = client;
            _stream = client.GetStream();
        }

        protected override int ReadLink(byte[] buffer, int timeoutMillseconds)
        {
            TcpClient client = _client;
            if (client == null) throw new IOException("Connection is closed.");
            // Poll takes microseconds, so 500 ms becomes 500000. A return of 0 therefore means
            // only that no data arrived within the timeout.
            if (!client.Client.Poll(timeoutMillseconds * 1000, SelectMode.SelectRead)) return 0;
            int count = _stream.Read(buffer, 0, buffer.Length);
            // After Poll reports the socket readable, a zero-byte read means the peer closed the
            // connection. This case is turned into an exception so it can't be mistaken for a
            // timeout.
            if (count == 0) throw new IOException("Connection closed by the server.");
            return count;
        }

        protected override void WriteLink(byte[] data)
        {
            NetworkStream stream = _stream;
            if (stream == null) throw new IOException("Connection is closed.");
            stream.Write(data, 0, data.Length);
        }

        protected override void DiscardLinkInput()
        {
            TcpClient client = _client;
            if (client == null) return;
            byte[] buffer = new byte[4096];
            // Drains only bytes already received and never waits for more. Reading at most
            // Available bytes keeps Read from blocking.
            while (client.Available > 0)
                _stream.Read(buffer, 0, Math.Min(buffer.Length, client.Available));
        }

        protected override void CloseLink()
        {
            TcpClient client = _client;
            // The fields are cleared before Close so the other hooks see a closed link.
            _client = null;
            _stream = null;
            if (client != null) client.Close();
        }
    }
}
