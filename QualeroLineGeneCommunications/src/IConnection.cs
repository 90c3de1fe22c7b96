namespace Qualero.LineGene.Communications
{
    using System;
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 到仪器 (串口) 或上层服务 (TCP) 的连接.
    /// 请求一次一个, 等同一命令字节的回复; 主动送来的通知包排队, 由 ReadReceivedPackets 取走.
    /// </summary>
    public interface IConnection
    {
        bool IsOpen { get; }

        /// <summary>
        /// 连上后握手得到的仪器特征.
        /// </summary>
        InstrumentFeature InstFeature { get; set; }

        /// <summary>
        /// 收到的完整包的总数 (回复和通知都算); 用来判断对方是否还在.
        /// </summary>
        long ReceivedPacketCount { get; }

        void Open(InstrumentAddress address);

        void Close();

        /// <summary>
        /// 丢弃还没读的输入与拼了一半的包 (对方长时间无响应时用).
        /// </summary>
        void Reset();

        /// <summary>
        /// 创建绑定到本连接的协议对象.
        /// </summary>
        T CreateProtocol<T>() where T : IProtocol;

        /// <summary>
        /// 发出请求; waitReply 时等待并返回同一命令字节的回复, 否则返回 null.
        /// 等不到回复抛出 TimeoutException, 连接出错抛出 CommunicationException.
        /// </summary>
        Packet Send(Packet request, bool waitReply);

        /// <summary>
        /// 取出排队的通知包中符合 filter 的 (按到达顺序); isPeek 为 true 时留在队列里.
        /// </summary>
        IEnumerable<Packet> ReadReceivedPackets(Func<Packet, bool> filter, bool isPeek);
    }
}
