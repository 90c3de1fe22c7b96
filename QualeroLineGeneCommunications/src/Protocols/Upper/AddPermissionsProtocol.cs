/*
 * Adds one permission for a user in online mode. The request starts with a presence byte. When the
 * permission is null, only that 0 byte is sent; otherwise the user ID (Int32) and the permission
 * text written by UpperCodec follow. The reply is a single Int32 result, 1 for success and 0 for
 * failure.
 */
namespace Qualero.LineGene.Communications
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 给用户加一项权限. 请求: 有无 (1) + 用户 ID (4), 权限 (文本). 回复: 结果 (4, 1 为成功, 0 为失败).
    /// </summary>
    public class AddPermissionsProtocol : BaseProtocol
    {
        public AddPermissionsProtocol()
            : base(ProtocolTypes.AddPermissions)
        {
        }

        public UserPermission UserPermission { get; set; }

        public int UserPermissionResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteBool(UserPermission != null);
            // Nothing follows the 0 presence byte, which matches the early return in ReadRequest.
            if (UserPermission == null) return;
            writer.WriteInt32(UserPermission.UserID);
            UpperCodec.WriteText(writer, UserPermission.Permission);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            // A 0 presence byte means no more request data, so reading stops there and the
            // property is set to null.
            if (!reader.ReadBool())
            {
                UserPermission = null;
                return;
            }
            UserPermission = new UserPermission();
            UserPermission.UserID = reader.ReadInt32();
            // Must read the text in the same form that UpperCodec.WriteText produced on the
            // sending side.
            UserPermission.Permission = UpperCodec.ReadText(reader);
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(UserPermissionResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            UserPermissionResult = reader.ReadInt32();
        }
    }
}
