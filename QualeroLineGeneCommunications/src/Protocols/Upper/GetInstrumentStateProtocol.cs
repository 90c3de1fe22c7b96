/*
 * Has no request body; the reply is a single byte cast to and from InstrumentFaltType.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读连接的仪器的故障. 回复: 故障码 (1).
    /// </summary>
    public class GetInstrumentStateProtocol : BaseProtocol
    {
        public GetInstrumentStateProtocol()
            : base(ProtocolTypes.GetInstrumentState)
        {
        }

        public InstrumentFaltType Falt { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            // Only values from 0 to 255 survive this one-byte encoding.
            writer.WriteByte((byte)Falt);
        }

        protected override void ReadReply(PacketReader reader)
        {
            // The byte is cast straight to the enum, so an undefined value comes through as an
            // unnamed enum value.
            Falt = (InstrumentFaltType)reader.ReadByte();
        }
    }
}
