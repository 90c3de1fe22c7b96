/*
 * Reads the instrument's total run time. The reply body is the minute count as a little-endian
 * Int32, and the request has no body here.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 读仪器累计运行时间. 回复: 分钟数 (4).
    /// </summary>
    public class ReadRunTimeProtocol : BaseProtocol
    {
        public ReadRunTimeProtocol()
            : base(ProtocolTypes.ReadRunTime)
        {
        }

        public int RunMinutes { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(RunMinutes);
        }

        protected override void ReadReply(PacketReader reader)
        {
            RunMinutes = reader.ReadInt32();
        }
    }
}
