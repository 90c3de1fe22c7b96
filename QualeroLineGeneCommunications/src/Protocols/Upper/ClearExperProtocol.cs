/*
 * Sends a list of experiment IDs to clear and gets back a 4-byte count. The request reuses
 * UpperCodec's integer list, and the reply is a bare Int32.
 */
namespace Qualero.LineGene.Communications
{
    using System.Collections.Generic;

    /// <summary>
    /// 清空回收站中的实验. 请求: 实验 ID 表. 回复: 清掉的个数 (4).
    /// </summary>
    public class ClearExperProtocol : BaseProtocol
    {
        public ClearExperProtocol()
            : base(ProtocolTypes.ClearExper)
        {
        }

        public List<int> ExperIDs { get; set; }

        public int ClearExperResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // A null list is sent as count -1 and read back as null, unlike an empty list, which
            // is sent as count 0 and reads back empty.
            UpperCodec.WriteInts(writer, ExperIDs);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            ExperIDs = UpperCodec.ReadInts(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(ClearExperResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            ClearExperResult = reader.ReadInt32();
        }
    }
}
