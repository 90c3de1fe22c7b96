/*
 * Sends one user record and gets back an integer result. The request is UpperCodec's user layout,
 * led by a presence flag, so a null User reads back as null; the reply is a single 4-byte integer.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 修改用户 (按 UserID). 请求: 用户. 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class UpdateUserProtocol : BaseProtocol
    {
        public UpdateUserProtocol()
            : base(ProtocolTypes.UpdateUser)
        {
        }

        public UserInfo User { get; set; }

        public int UserUpdateResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // Passwords and salt go as UTF-8 text exactly as they are held in the object.
            UpperCodec.WriteUserInfo(writer, User);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            User = UpperCodec.ReadUserInfo(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(UserUpdateResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            UserUpdateResult = reader.ReadInt32();
        }
    }
}
