/*
 * Sends the template file as a byte block followed by its record, and gets back an integer result.
 * The request has two fields in sequence. Because the block has a length prefix, the reader knows
 * where the record starts.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 上传模板文件 (按类别与名字存放). 请求: 文件内容 (字节块), 模板记录. 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class TemplateUploadProtocol : BaseProtocol
    {
        public TemplateUploadProtocol()
            : base(ProtocolTypes.TemplateUpload)
        {
        }

        public byte[] TemplateFileBinary { get; set; }

        /// <summary>
        /// 模板记录 (名字沿用调用者的写法).
        /// </summary>
        public TemplateInfo templateInfo { get; set; }

        public int TemplateUploadResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The block must come before the record, because ReadRequest reads them in this order.
            UpperCodec.WriteBlock(writer, TemplateFileBinary);
            UpperCodec.WriteTemplateInfo(writer, templateInfo);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            // A length of -1 gives null content; a length larger than the bytes left throws a
            // CommunicationException.
            TemplateFileBinary = UpperCodec.ReadBlock(reader);
            templateInfo = UpperCodec.ReadTemplateInfo(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(TemplateUploadResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            TemplateUploadResult = reader.ReadInt32();
        }
    }
}
