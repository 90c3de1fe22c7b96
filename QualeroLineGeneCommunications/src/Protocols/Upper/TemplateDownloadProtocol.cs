/*
 * Sends a template ID and gets back the template file bytes as a length-prefixed block. That keeps
 * null content (length -1) apart from empty content (length 0).
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 下载模板文件. 请求: 模板 ID (4). 回复: 文件内容 (字节块, 没有时为 null).
    /// </summary>
    public class TemplateDownloadProtocol : BaseProtocol
    {
        public TemplateDownloadProtocol()
            : base(ProtocolTypes.TemplateDownload)
        {
        }

        public int TemplateId { get; set; }

        public byte[] TemplateDownloadResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteInt32(TemplateId);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            TemplateId = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // Content is written one byte at a time after its length. Before the block is read,
            // its length is checked against the bytes left in the packet.
            UpperCodec.WriteBlock(writer, TemplateDownloadResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            TemplateDownloadResult = UpperCodec.ReadBlock(reader);
        }
    }
}
