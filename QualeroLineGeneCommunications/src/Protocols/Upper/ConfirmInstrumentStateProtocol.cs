/*
 * Has no request body; the reply is one instrument state in UpperCodec's encoding. A null state is
 * written as a single absent flag and reads back as null.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读经上层服务连接的仪器的状态. 回复: 仪器状态 (没有连接仪器时 IsConnected 为 false).
    /// </summary>
    public class ConfirmInstrumentStateProtocol : BaseProtocol
    {
        public ConfirmInstrumentStateProtocol()
            : base(ProtocolTypes.ConfirmInstrumentState)
        {
        }

        public InstrumentState InstrumentState { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            // Serial number, address, flags and features all come from WriteInstrumentState in a
            // fixed order.
            UpperCodec.WriteInstrumentState(writer, InstrumentState);
        }

        protected override void ReadReply(PacketReader reader)
        {
            InstrumentState = UpperCodec.ReadInstrumentState(reader);
        }
    }
}
