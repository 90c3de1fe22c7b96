/*
 * Sends a new user record to the upper service and gets back an integer result. The request body
 * is UpperCodec's user encoding, so a null User goes as a single absent flag and reads back as
 * null. The reply is a plain 4-byte integer, written and read in the same order on both ends.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 新增用户 (密码已按盐散列). 请求: 用户. 回复: 结果 (4, 1 为成功, 0 为用户名已存在等).
    /// </summary>
    public class AddUserProtocol : BaseProtocol
    {
        public AddUserProtocol()
            : base(ProtocolTypes.AddUser)
        {
        }

        public UserInfo User { get; set; }

        public int UserInfoResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            UpperCodec.WriteUserInfo(writer, User);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            User = UpperCodec.ReadUserInfo(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(UserInfoResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            UserInfoResult = reader.ReadInt32();
        }
    }
}
