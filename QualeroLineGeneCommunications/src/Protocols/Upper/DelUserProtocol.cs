/*
 * Sends a user ID and gets back an integer result. Both request and reply are one 4-byte integer,
 * read in the order they are written.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 删除用户. 请求: 用户 ID (4). 回复: 结果 (4, 1 为成功).
    /// </summary>
    public class DelUserProtocol : BaseProtocol
    {
        public DelUserProtocol()
            : base(ProtocolTypes.DelUser)
        {
        }

        public int UserID { get; set; }

        public int DelUserResult { get; set; }

        protected override void WriteRequest(PacketWriter writer)
        {
            // The request body is exactly these 4 bytes.
            writer.WriteInt32(UserID);
        }

        protected override void ReadRequest(PacketReader reader)
        {
            UserID = reader.ReadInt32();
        }

        protected override void WriteReply(PacketWriter writer)
        {
            writer.WriteInt32(DelUserResult);
        }

        protected override void ReadReply(PacketReader reader)
        {
            DelUserResult = reader.ReadInt32();
        }
    }
}
