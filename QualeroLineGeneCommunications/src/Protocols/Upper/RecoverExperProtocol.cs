/*
 * Sends an experiment ID and gets back an integer result. Both bodies are a single 4-byte integer,
 * written and read in matching order.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 从回收站恢复实验. 请求: 实验 ID (4). 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class RecoverExperProtocol : BaseProtocol
    {
        public RecoverExperProtocol()
            : base(ProtocolTypes.RecoverExper)
        {
        }

        public int ExperID { get; set; }

        public int RecoverExperResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The whole request body is these 4 bytes.
            writer.WriteInt32(ExperID);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            ExperID = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // The reply body is exactly this one Int32.
            writer.WriteInt32(RecoverExperResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            RecoverExperResult = reader.ReadInt32();
        }
    }
}
