/*
 * Sends per-channel coefficients as a count byte followed by one little-endian UInt16 each. A null
 * array goes out as count 0, and the reader then builds an empty array rather than leaving it
 * null.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 设置各通道系数. 请求: 通道数 (1) + 各系数 (2).
    /// </summary>
    public class SetChannelCoffProtocol : BaseProtocol
    {
        public SetChannelCoffProtocol()
            : base(ProtocolTypes.SetChannelCoff)
        {
        }

        public ushort[] coff { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            ushort[] values = coff ?? new ushort[0];
            writer.WriteByte((byte)values.Length);
            foreach (ushort value in values)
                writer.WriteUInt16(value);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            coff = new ushort[reader.ReadByte()];
            for (int i = 0; i < coff.Length; i++)
                coff[i] = reader.ReadUInt16();
        }
    }
}
