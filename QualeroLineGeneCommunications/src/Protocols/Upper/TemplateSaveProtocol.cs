/*
 * Sends one template record and gets back an integer result. The record uses UpperCodec's template
 * layout with a leading presence flag, so a null TemplateInfo reads back as null; the reply is a
 * bare Int32.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 保存模板记录 (新的或按 TemplateID 修改). 请求: 模板记录. 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class TemplateSaveProtocol : BaseProtocol
    {
        public TemplateSaveProtocol()
            : base(ProtocolTypes.TemplateSave)
        {
        }

        public TemplateInfo TemplateInfo { get; set; }

        public int TemplateSaveResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // Fields go in the fixed order of WriteTemplateInfo, and ReadTemplateInfo must mirror
            // it.
            UpperCodec.WriteTemplateInfo(writer, TemplateInfo);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            TemplateInfo = UpperCodec.ReadTemplateInfo(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(TemplateSaveResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            TemplateSaveResult = reader.ReadInt32();
        }
    }
}
