/*
 * Sends per-channel gains as a count byte followed by one byte per gain. A null array goes out as
 * count 0, and the reader then builds an empty array rather than leaving it null.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 设置各通道增益. 请求: 通道数 (1) + 各增益 (1).
    /// </summary>
    public class SetChannelGainProtocol : BaseProtocol
    {
        public SetChannelGainProtocol()
            : base(ProtocolTypes.SetChannelGain)
        {
        }

        public byte[] Gains { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            byte[] gains = Gains ?? new byte[0];
            writer.WriteByte((byte)gains.Length);
            foreach (byte gain in gains)
                writer.WriteByte(gain);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            Gains = new byte[reader.ReadByte()];
            for (int i = 0; i < Gains.Length; i++)
                Gains[i] = reader.ReadByte();
        }
    }
}
