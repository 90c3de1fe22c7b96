/*
 * Has no request body; the reply is a list of template records. Each record has its own presence
 * flag, and the list is a count with -1 meaning null.
 */
namespace Qualero.LineGene.Communications
{
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 查询上层服务上的模板. 回复: 模板记录表.
    /// </summary>
    public class TemplateQueryProtocol : BaseProtocol
    {
        public TemplateQueryProtocol()
            : base(ProtocolTypes.TemplateQuery)
        {
        }

        public List<TemplateInfo> TemplateQueryResult { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            // Records are written in list order and read back in that order.
            UpperCodec.WriteList(writer, TemplateQueryResult, UpperCodec.WriteTemplateInfo);
        }

        protected override void ReadReply(PacketReader reader)
        {
            TemplateQueryResult = UpperCodec.ReadList(reader, UpperCodec.ReadTemplateInfo);
        }
    }
}
