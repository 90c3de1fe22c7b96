namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 登出 (不回复). 请求与回复都没有内容.
    /// </summary>
    public class UserLogoutProtocol : BaseProtocol
    {
        public UserLogoutProtocol()
            : base(ProtocolTypes.UserLogout)
        {
        }
    }
}
