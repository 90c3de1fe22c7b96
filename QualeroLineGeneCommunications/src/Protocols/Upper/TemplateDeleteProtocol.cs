/*
 * Sends a template ID and gets back an integer result. Both bodies are one 4-byte integer, handled
 * symmetrically by the overrides below.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 删除模板 (记录与文件). 请求: 模板 ID (4). 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class TemplateDeleteProtocol : BaseProtocol
    {
        public TemplateDeleteProtocol()
            : base(ProtocolTypes.TemplateDelete)
        {
        }

        public int TemplateId { get; set; }

        public int TemplateDeleteResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The request body is exactly these 4 bytes.
            writer.WriteInt32(TemplateId);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            TemplateId = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // The reply body is this single Int32, read back unchanged by ReadReply.
            writer.WriteInt32(TemplateDeleteResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            TemplateDeleteResult = reader.ReadInt32();
        }
    }
}
