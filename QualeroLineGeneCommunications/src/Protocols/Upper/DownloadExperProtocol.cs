/*
 * Sends an experiment ID and gets back the raw bytes of an experiment file. The reply uses
 * UpperCodec's length-prefixed block, so null and empty content stay distinct on the wire.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 下载实验文件. 请求: 实验 ID (4). 回复: 实验文件的内容 (字节块, 没有时为 null).
    /// </summary>
    public class DownloadExperProtocol : BaseProtocol
    {
        public DownloadExperProtocol()
            : base(ProtocolTypes.DownloadExper)
        {
        }

        public int ExperID { get; set; }

        public byte[] DownloadExperResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteInt32(ExperID);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            ExperID = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // A null array is written as length -1 and reads back as null; an empty array is
            // written as length 0 and reads back empty.
            UpperCodec.WriteBlock(writer, DownloadExperResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            DownloadExperResult = UpperCodec.ReadBlock(reader);
        }
    }
}
