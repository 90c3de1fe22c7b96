/*
 * Defines only the reply body: a list of user records, written and read through the shared list
 * helpers with the same per-user codec on both sides.
 */
namespace Qualero.LineGene.Communications
{
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 查询全部用户. 回复: 用户表.
    /// </summary>
    public class UserQueryProtocol : BaseProtocol
    {
        public UserQueryProtocol()
            : base(ProtocolTypes.UserQuery)
        {
        }

        public List<UserInfo> UserQueryResult { get; set; }

        protected override void WriteReply(PacketWriter writer)
        {
            UpperCodec.WriteList(writer, UserQueryResult, UpperCodec.WriteUserInfo);
        }

        protected override void ReadReply(PacketReader reader)
        {
            UserQueryResult = UpperCodec.ReadList(reader, UpperCodec.ReadUserInfo);
        }
    }
}
