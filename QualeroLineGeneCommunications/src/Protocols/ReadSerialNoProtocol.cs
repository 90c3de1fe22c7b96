/*
 * Reads the instrument serial number. The reply body is a length-prefixed UTF-8 string of at most
 * 255 bytes, with null written as empty; the request has no body here.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 读仪器序列号. 回复: 序列号 (字符串).
    /// </summary>
    public class ReadSerialNoProtocol : BaseProtocol
    {
        public ReadSerialNoProtocol()
            : base(ProtocolTypes.ReadSerialNo)
        {
        }

        public string SerialNo { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteString(SerialNo);
        }

        protected override void ReadReply(PacketReader reader)
        {
            SerialNo = reader.ReadString();
        }
    }
}
