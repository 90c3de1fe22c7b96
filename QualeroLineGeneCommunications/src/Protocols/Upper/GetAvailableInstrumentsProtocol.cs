/*
 * Sends one refresh flag and gets back a map from port name to instrument state. The reply is a
 * count followed by key/state pairs. When decoding, the pairs are gathered into a new Dictionary,
 * so duplicate port names in one reply end with the last pair winning.
 */
namespace Qualero.LineGene.Communications
{
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读上层服务上的仪器. 请求: 是否让上层服务重新查找仪器 (1). 回复: 仪器表 (端口名 → 状态).
    /// </summary>
    public class GetAvailableInstrumentsProtocol : BaseProtocol
    {
        public GetAvailableInstrumentsProtocol()
            : base(ProtocolTypes.GetAvailableInstruments)
        {
        }

        public bool IsNeedRefresh { get; set; }

        public Dictionary<string, InstrumentState> AvailableInstruments { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The request body is this single boolean byte.
            writer.WriteBool(IsNeedRefresh);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            IsNeedRefresh = reader.ReadBool();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            UpperCodec.WriteInstruments(writer, AvailableInstruments);
        }

        protected override void ReadReply(PacketReader reader)
        {
            // A count of -1 reads back as a null dictionary rather than an empty one.
            AvailableInstruments = UpperCodec.ReadInstruments(reader);
        }
    }
}
