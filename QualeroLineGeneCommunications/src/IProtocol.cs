namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 一条协议 (一次请求与它的回复).
    /// </summary>
    public interface IProtocol
    {
        IConnection Connection { get; set; }

        /// <summary>
        /// 是否等待回复 (默认 true); 不等待时回复字段不会被填写.
        /// </summary>
        bool WaitReply { get; set; }

        /// <summary>
        /// 发出请求, 等到回复时填写回复字段.
        /// </summary>
        void Execute();
    }
}
