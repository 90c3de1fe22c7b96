/*
 * Adds or removes one cycle in the current stage. The request is a single bool byte, 1 to add and
 * 0 to remove, read back in the same way.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 当前阶段增加或减少一个循环. 请求: 1 增加, 0 减少.
    /// </summary>
    public class PlusAndMinusCycleProtocol : BaseProtocol
    {
        public PlusAndMinusCycleProtocol()
            : base(ProtocolTypes.PlusAndMinusCycle)
        {
        }

        public bool IsPlusCycle { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(IsPlusCycle);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            IsPlusCycle = reader.ReadBool();
        }
    }
}
