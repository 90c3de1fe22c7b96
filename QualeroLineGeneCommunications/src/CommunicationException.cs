/*
 * Exception for communication failures, with the two usual constructors plus the protected
 * serialization constructor a [Serializable] exception needs. BaseConnection, BaseProtocol,
 * PacketParser and PacketReader throw it for link, write, refusal and body-format errors.
 */
namespace Qualero.LineGene.Communications
{
    using System;

    /// <summary>
    /// 通信错误: 连接断开、写入失败、回复格式不对或仪器拒绝执行命令.
    /// 等不到回复时抛出的是 TimeoutException.
    /// </summary>
    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message)
            : base(message)
        {
        }

        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CommunicationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
