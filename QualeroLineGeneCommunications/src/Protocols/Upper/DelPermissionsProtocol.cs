/*
 * Sends a user ID and gets back an integer result; both bodies are a single 4-byte integer,
 * written and read symmetrically by the overrides below.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 删除用户的全部权限. 请求: 用户 ID (4). 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class DelPermissionsProtocol : BaseProtocol
    {
        public DelPermissionsProtocol()
            : base(ProtocolTypes.DelPermissions)
        {
        }

        public int UserID { get; set; }

        public int DelUserPermissionResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The whole request body is this one Int32, so the body is exactly 4 bytes.
            writer.WriteInt32(UserID);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            UserID = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(DelUserPermissionResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            DelUserPermissionResult = reader.ReadInt32();
        }
    }
}
