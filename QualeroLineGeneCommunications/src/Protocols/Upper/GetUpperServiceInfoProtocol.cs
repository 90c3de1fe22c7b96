/*
 * Has no request body; the reply is an optional group of name, IP text, a 4-byte PortName and a
 * running flag, each read back in the order written.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读上层服务的信息. 回复: 有无 (1) + 名称, IP (文本), 端口 (4), 是否有实验在运行 (1).
    /// </summary>
    public class GetUpperServiceInfoProtocol : BaseProtocol
    {
        public GetUpperServiceInfoProtocol()
            : base(ProtocolTypes.GetUpperServiceInfo)
        {
        }

        public UpperServiceInfo UpperServiceInfo { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteBool(UpperServiceInfo != null);
            // When the info is null only the false flag is sent, and ReadReply returns null
            // without reading further.
            if (UpperServiceInfo == null) return;
            UpperCodec.WriteText(writer, UpperServiceInfo.UpperServiceName);
            UpperCodec.WriteText(writer, UpperServiceInfo.UpperServiceIP);
            // PortName is an integer here, so it goes as 4 bytes and not as a text block.
            writer.WriteInt32(UpperServiceInfo.PortName);
            writer.WriteBool(UpperServiceInfo.IsRunning);
        }

        protected override void ReadReply(PacketReader reader)
        {
            if (!reader.ReadBool())
            {
                UpperServiceInfo = null;
                return;
            }
            // A new object is built for each reply that has the flag set.
            UpperServiceInfo = new UpperServiceInfo();
            UpperServiceInfo.UpperServiceName = UpperCodec.ReadText(reader);
            UpperServiceInfo.UpperServiceIP = UpperCodec.ReadText(reader);
            UpperServiceInfo.PortName = reader.ReadInt32();
            UpperServiceInfo.IsRunning = reader.ReadBool();
        }
    }
}
