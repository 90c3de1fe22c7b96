/*
 * Encodes the X-axis adjustment request as a single channel-mask byte; only the request has a body
 * here. The adjustment result arrives afterwards in a separate 'v' notification.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// X 轴校正. 请求: 通道选择位 (1, 第 i 位为通道 i). 结果随后以 'v' 包送来.
    /// </summary>
    public class AdjustXAxisProtocol : BaseProtocol
    {
        public AdjustXAxisProtocol()
            : base(ProtocolTypes.AdjustXAxis)
        {
            ChannelSelected = new bool[8];
        }

        /// <summary>
        /// 8 个通道各自是否校正.
        /// </summary>
        public bool[] ChannelSelected { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            int mask = 0;
            // Entries past the eighth are ignored because one byte holds eight bits. Example:
            // channels 0 and 2 selected give mask 0b101 = 5.
            for (int i = 0; i < ChannelSelected.Length && i < 8; i++)
            {
                if (ChannelSelected[i]) mask |= 1 << i;
            }
            writer.WriteByte((byte)mask);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            int mask = reader.ReadByte();
            // Always rebuilds an eight-entry array, whatever length the property had before.
            ChannelSelected = new bool[8];
            for (int i = 0; i < 8; i++)
                ChannelSelected[i] = (mask & (1 << i)) != 0;
        }
    }
}
