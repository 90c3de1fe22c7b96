/*
 * Starts a run using the stages already downloaded. The request is a single bool byte for tube
 * mode, read back in the same way.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 按已下发的阶段开始运行. 请求: 是否试管模式 (1; 按管内样本温度控温).
    /// </summary>
    public class StartRunProtocol : BaseProtocol
    {
        public StartRunProtocol()
            : base(ProtocolTypes.StartRun)
        {
        }

        public bool IsTubeMode { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(IsTubeMode);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            IsTubeMode = reader.ReadBool();
        }
    }
}
