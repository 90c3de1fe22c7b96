/*
 * Writes the instrument serial number. The request is a length-prefixed UTF-8 string of at most
 * 255 bytes, with null written as empty, read back in the same form.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 写仪器序列号. 请求: 序列号 (字符串).
    /// </summary>
    public class SetSerialNoProtocol : BaseProtocol
    {
        public SetSerialNoProtocol()
            : base(ProtocolTypes.SetSerialNo)
        {
        }

        public string SerialNo { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteString(SerialNo);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            SerialNo = reader.ReadString();
        }
    }
}
