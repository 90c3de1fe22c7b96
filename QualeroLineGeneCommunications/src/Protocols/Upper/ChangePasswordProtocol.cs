/*
 * Carries a password change as one optional group: the user, then the old password, then the new
 * password. The reply is a single byte cast to and from ChangePasswordResults. Each Write method
 * has a Read twin that must consume fields in exactly the same order, or every later field is
 * misread.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 修改密码. 请求: 有无 (1) + 用户, 旧密码, 新密码 (文本, 明文). 回复: 结果 (1).
    /// </summary>
    public class ChangePasswordProtocol : BaseProtocol
    {
        public ChangePasswordProtocol()
            : base(ProtocolTypes.ChangePassword)
        {
        }

        /// <summary>
        /// 修改的内容 (名字沿用调用者的写法).
        /// </summary>
        public ChangePasswordSet ChangePassowdSet { get; set; }

        public ChangePasswordResults Result { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The presence flag comes first, so a null set costs one byte; ReadRequest tests this
            // flag before it reads anything else.
            writer.WriteBool(ChangePassowdSet != null);
            if (ChangePassowdSet == null) return;
            UpperCodec.WriteUserInfo(writer, ChangePassowdSet.User);
            UpperCodec.WriteText(writer, ChangePassowdSet.OldPassword);
            UpperCodec.WriteText(writer, ChangePassowdSet.NewPassword);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            if (!reader.ReadBool())
            {
                ChangePassowdSet = null;
                return;
            }
            ChangePassowdSet = new ChangePasswordSet();
            ChangePassowdSet.User = UpperCodec.ReadUserInfo(reader);
            // Old then new must stay in this order, because both are plain text blocks and the
            // reader cannot tell them apart.
            ChangePassowdSet.OldPassword = UpperCodec.ReadText(reader);
            ChangePassowdSet.NewPassword = UpperCodec.ReadText(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // Only one byte is sent, so the result values that survive the trip are those from 0
            // to 255.
            writer.WriteByte((byte)Result);
        }

        protected override void ReadReply(PacketReader reader)
        {
            Result = (ChangePasswordResults)reader.ReadByte();
        }
    }
}
