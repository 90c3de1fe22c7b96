/*
 * Handshake whose reply body is six bytes: version, a three-byte plate type, channel count and the
 * dry flag. Writer and reader use the same order, and the request has no body here.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 握手. 回复: 版本 (1), 板类型 (3), 通道数 (1, 0 表示按序列号推算), 是否需要烘干 (1).
    /// </summary>
    public class ConnectProtocol : BaseProtocol
    {
        public ConnectProtocol()
            : base(ProtocolTypes.Connect)
        {
        }

        public int InstrumentVersion { get; set; }

        public PlateType PlateType { get; set; }

        public byte ChannelCount { get; set; }

        /// <summary>
        /// 上次运行非正常结束等, 需要先烘干.
        /// </summary>
        public bool IsNeedDry { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            // Only the low byte is sent, so a version above 255 does not survive a round trip.
            writer.WriteByte((byte)InstrumentVersion);
            writer.WritePlateType(PlateType);
            // A value of 0 tells the host to derive the channel count from the serial number.
            writer.WriteByte(ChannelCount);
            writer.WriteBool(IsNeedDry);
        }

        protected override void ReadReply(PacketReader reader)
        {
            InstrumentVersion = reader.ReadByte();
            PlateType = reader.ReadPlateType();
            ChannelCount = reader.ReadByte();
            IsNeedDry = reader.ReadBool();
        }
    }
}
