/*
 * Sends an optional query made of a deleted-records flag and a list of conditions, and gets back a
 * list of experiment records. The request nests presence flags: one for the whole query, then one
 * inside each list item. Each condition also tags its value with a kind byte. The reply list uses
 * count -1 for null, and each record carries its own presence flag.
 */
namespace Qualero.LineGene.Communications
{
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 查询上层服务上的实验. 请求: 有无 (1) + 是否查已删除的 (1), 查询条件表. 回复: 实验记录表.
    /// </summary>
    public class ExperQueryProtocol : BaseProtocol
    {
        public ExperQueryProtocol()
            : base(ProtocolTypes.ExperQuery)
        {
        }

        public UpperExperQueryCond UpperExperQueryCond { get; set; }

        public List<ExperFileInfo> ExperQueryResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(UpperExperQueryCond != null);
            // When the query is null only the flag is written, and ReadRequest stops after reading
            // it.
            if (UpperExperQueryCond == null) return;
            writer.WriteBool(UpperExperQueryCond.isDeleted);
            // A null condition list is encoded as count -1 and reads back as null, separate from
            // an empty list.
            UpperCodec.WriteList(writer, UpperExperQueryCond.queryConds, UpperCodec.WriteQueryCond);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            if (!reader.ReadBool())
            {
                UpperExperQueryCond = null;
                return;
            }
            UpperExperQueryCond = new UpperExperQueryCond();
            UpperExperQueryCond.isDeleted = reader.ReadBool();
            UpperExperQueryCond.queryConds = UpperCodec.ReadList(reader, UpperCodec.ReadQueryCond);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // Records are written in list order and read back in that same order.
            UpperCodec.WriteList(writer, ExperQueryResult, UpperCodec.WriteExperFileInfo);
        }

        protected override void ReadReply(PacketReader reader)
        {
            ExperQueryResult = UpperCodec.ReadList(reader, UpperCodec.ReadExperFileInfo);
        }
    }
}
