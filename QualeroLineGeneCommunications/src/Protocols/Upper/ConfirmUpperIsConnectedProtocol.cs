/*
 * Has no request body; the reply is a single boolean that WriteBool writes and ReadBool reads
 * back.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 确认与上层服务的连接. 回复: 上层服务是否认为本客户端仍在连接 (已登录) (1).
    /// </summary>
    public class ConfirmUpperIsConnectedProtocol : BaseProtocol
    {
        public ConfirmUpperIsConnectedProtocol()
            : base(ProtocolTypes.ConfirmUpperIsConnected)
        {
        }

        public bool IsConnected { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteBool(IsConnected);
        }

        protected override void ReadReply(PacketReader reader)
        {
            IsConnected = reader.ReadBool();
        }
    }
}
