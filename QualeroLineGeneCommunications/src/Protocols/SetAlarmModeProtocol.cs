/*
 * Sets the buzzer. The request is two bytes, an enable flag followed by the beep duration in
 * seconds (0 to 255), read back in the same order.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 设置蜂鸣器. 请求: 是否启用 (1) + 鸣叫秒数 (1).
    /// </summary>
    public class SetAlarmModeProtocol : BaseProtocol
    {
        public SetAlarmModeProtocol()
            : base(ProtocolTypes.SetAlarmMode)
        {
        }

        public bool IsAlarmEnabled { get; set; }

        public byte AlarmSeconds { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(IsAlarmEnabled);
            writer.WriteByte(AlarmSeconds);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            IsAlarmEnabled = reader.ReadBool();
            AlarmSeconds = reader.ReadByte();
        }
    }
}
