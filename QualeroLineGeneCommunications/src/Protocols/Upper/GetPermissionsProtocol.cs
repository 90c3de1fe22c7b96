/*
 * Sends a user ID and gets back a list of permission strings. The reply is UpperCodec's text list:
 * a count, or -1 for null, then each item as a UTF-8 block that keeps null items.
 */
namespace Qualero.LineGene.Communications
{
    using System.Collections.Generic;

    /// <summary>
    /// 读用户的权限. 请求: 用户 ID (4). 回复: 权限表 (文本).
    /// </summary>
    public class GetPermissionsProtocol : BaseProtocol
    {
        public GetPermissionsProtocol()
            : base(ProtocolTypes.GetPermissions)
        {
        }

        public int UserID { get; set; }

        public List<string> PermissionResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            writer.WriteInt32(UserID);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            UserID = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            // The strings are written in list order; a null item is written as length -1 and reads
            // back as null.
            UpperCodec.WriteTexts(writer, PermissionResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            PermissionResult = UpperCodec.ReadTexts(reader);
        }
    }
}
