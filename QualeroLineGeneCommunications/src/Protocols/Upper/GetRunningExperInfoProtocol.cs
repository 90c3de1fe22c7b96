/*
 * Has no request body; the reply is the experiment as a file-format block, followed by its runtime
 * information as a separate optional group. The reader combines the two halves again.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 读连接的仪器上正在运行 (或刚运行完) 的实验. 回复: 实验 (没有时为 null), 再是它的运行时信息
    /// (实验序列化时不带运行时信息).
    /// </summary>
    public class GetRunningExperInfoProtocol : BaseProtocol
    {
        public GetRunningExperInfoProtocol()
            : base(ProtocolTypes.GetRunningExperInfo)
        {
        }

        public Experiment Exper { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            UpperCodec.WriteExperiment(writer, Exper);
            // A null experiment also sends a null runtime group, so the reader always finds two
            // fields.
            UpperCodec.WriteRuntimeInfo(writer, Exper == null ? null : Exper.RuntimeInfo);
        }

        protected override void ReadReply(PacketReader reader)
        {
            Exper = UpperCodec.ReadExperiment(reader);
            RuntimeInfo runtime = UpperCodec.ReadRuntimeInfo(reader);
            // Runtime data is merged only when both parts arrived. IsAutoGaining is then assigned
            // explicitly after UpdateFrom.
            if (Exper != null && runtime != null)
            {
                Exper.RuntimeInfo.UpdateFrom(runtime);
                Exper.RuntimeInfo.IsAutoGaining = runtime.IsAutoGaining;
            }
        }
    }
}
