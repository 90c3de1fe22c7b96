/*
 * Encodes and decodes the login exchange: the request carries the user record followed by the
 * plate type as a 32-bit integer, and the reply carries an optional login result. Each Write
 * method and its Read counterpart handle fields in the same order, so a change to one must be
 * mirrored in the other to keep the byte stream aligned.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 登录. 请求: 用户 (用户名与明文密码), 板的孔数 (4).
    /// 回复: 有无 (1) + 结果 (1), 当前用户 (用户 + 权限表), 可用的仪器表.
    /// </summary>
    public class UserLoginProtocol : BaseProtocol
    {
        public UserLoginProtocol()
            : base(ProtocolTypes.UserLogin)
        {
        }

        public UserInfo User { get; set; }

        /// <summary>
        /// 板的孔数.
        /// </summary>
        public int PlateType { get; set; }

        public UserLoginResult UserLoginResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            UpperCodec.WriteUserInfo(writer, User);
            writer.WriteInt32(PlateType);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            User = UpperCodec.ReadUserInfo(reader);
            PlateType = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // A leading flag marks whether a result follows; when it is false nothing else is
            // written, and ReadReply then sets the result to null.
            writer.WriteBool(UserLoginResult != null);
            if (UserLoginResult == null) return;
            // The result is sent as one byte, so enum values outside 0–255 would not survive this
            // cast and the matching read.
            writer.WriteByte((byte)UserLoginResult.Result);
            CurrentUserSet set = UserLoginResult.CurrentUserSet;
            // The current-user block has its own presence flag, but the instrument list after it
            // is written whether or not that block is present.
            writer.WriteBool(set != null);
            if (set != null)
            {
                UpperCodec.WriteUserInfo(writer, set.UserInfo);
                UpperCodec.WriteTexts(writer, set.UserPermissions);
            }
            UpperCodec.WriteInstruments(writer, UserLoginResult.AvailableInstruments);
        }

        protected override void ReadReply(PacketReader reader)
        {
            if (!reader.ReadBool())
            {
                UserLoginResult = null;
                return;
            }
            UserLoginResult = new UserLoginResult();
            UserLoginResult.Result = (UserLoginResults)reader.ReadByte();
            if (reader.ReadBool())
            {
                CurrentUserSet set = new CurrentUserSet();
                set.UserInfo = UpperCodec.ReadUserInfo(reader);
                set.UserPermissions = UpperCodec.ReadTexts(reader);
                UserLoginResult.CurrentUserSet = set;
            }
            UserLoginResult.AvailableInstruments = UpperCodec.ReadInstruments(reader);
        }
    }
}
