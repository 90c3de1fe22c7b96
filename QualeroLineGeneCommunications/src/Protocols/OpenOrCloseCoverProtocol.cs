/*
 * Online-mode command that opens or closes the sample rack. The request is a single bool byte, 1
 * to open and 0 to close, read back in the same way.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 在线模式下经上层服务打开或关闭仪器的样品架. 请求: 1 打开, 0 关闭.
    /// </summary>
    public class OpenOrCloseCoverProtocol : BaseProtocol
    {
        public OpenOrCloseCoverProtocol()
            : base(ProtocolTypes.OpenOrCloseCover)
        {
        }

        public bool IsOpen { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(IsOpen);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            IsOpen = reader.ReadBool();
        }
    }
}
