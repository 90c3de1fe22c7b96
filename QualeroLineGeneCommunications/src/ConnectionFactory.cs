/*
 * Opens a connection at an address after checking that a serial address is not given to a TCP
 * connection, or a TCP address to a serial one.
 */
namespace Qualero.LineGene.Communications
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 按地址打开连接.
    /// </summary>
    public static class ConnectionFactory
    {
        /// <summary>
        /// 用 conn 连到 address (已打开的先关闭). 串口地址要用串口连接, TCP 地址要用 TCP 连接.
        /// </summary>
        public static void Connect(InstrumentAddress address, IConnection conn)
        {
            if (address == null) throw new ArgumentNullException("address");
            if (conn == null) throw new ArgumentNullException("conn");
            // Only the two named connection types are checked; any other IConnection is accepted
            // for either kind of address.
            if ((!address.IsSerial && conn is SerialConnection) || (address.IsSerial && conn is TcpClientConnection))
                throw new ArgumentException(string.Format("Address {0} does not suit a {1}.", address, conn.GetType().Name), "address");
            if (conn.IsOpen)
                conn.Close();
            conn.Open(address);
        }
    }
}
