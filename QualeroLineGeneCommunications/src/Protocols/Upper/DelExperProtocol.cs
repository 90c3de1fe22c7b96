/*
 * Sends an experiment ID and a delete mode, and gets back an integer result. The request is an
 * Int32 followed by one boolean byte; the reply is a bare Int32.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 删除实验: 移入回收站, 或真的删除. 请求: 实验 ID (4), 是否真的删除 (1). 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class DelExperProtocol : BaseProtocol
    {
        public DelExperProtocol()
            : base(ProtocolTypes.DelExper)
        {
        }

        /// <summary>
        /// A 4-byte ID; any value is passed through unchecked at this layer.
        /// </summary>
        public int ExperID { get; set; }

        /// <summary>
        /// 真的删除 (否则只标记为已删除). 名字沿用调用者的写法.
        /// </summary>
        public bool realDelete { get; set; }

        public int DelExperResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteInt32(ExperID);
            // The boolean goes after the ID; ReadRequest reads them in the same order, so swapping
            // either side would misread the packet.
            writer.WriteBool(realDelete);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            ExperID = reader.ReadInt32();
            realDelete = reader.ReadBool();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(DelExperResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            DelExperResult = reader.ReadInt32();
        }
    }
}
