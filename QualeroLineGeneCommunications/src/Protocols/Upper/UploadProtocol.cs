/*
 * Sends one experiment and gets back an integer result. The experiment travels as a
 * length-prefixed block holding experiment-file bytes. A null Experiment is sent as length -1 and
 * reads back as null, and bytes that fail to deserialize raise a CommunicationException.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 上传实验 (Properties.ExperID 是已有记录的 ID 时更新它). 请求: 实验. 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class UploadProtocol : BaseProtocol
    {
        public UploadProtocol()
            : base(ProtocolTypes.UploadExper)
        {
        }

        public Experiment Experiment { get; set; }

        public int UploadExperResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The model is serialized into memory first, so its length is known before the block
            // is written.
            UpperCodec.WriteExperiment(writer, Experiment);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            Experiment = UpperCodec.ReadExperiment(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(UploadExperResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            UploadExperResult = reader.ReadInt32();
        }
    }
}
