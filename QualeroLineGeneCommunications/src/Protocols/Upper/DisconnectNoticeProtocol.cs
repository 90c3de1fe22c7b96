/*
 * Declares only its protocol type and overrides no body methods, so it carries no payload.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 通知上层服务本客户端要断开 (不回复). 请求与回复都没有内容.
    /// </summary>
    public class DisconnectNoticeProtocol : BaseProtocol
    {
        public DisconnectNoticeProtocol()
            : base(ProtocolTypes.DisconnectNotice)
        {
        }
    }
}
