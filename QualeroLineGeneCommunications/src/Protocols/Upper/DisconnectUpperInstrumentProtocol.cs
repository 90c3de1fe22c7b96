/*
 * Declares only its protocol type and overrides no body methods, so the request and reply carry no
 * payload.
 */
namespace Qualero.LineGene.Communications
{
    /// <summary>
    /// 断开经上层服务连接的仪器. 请求与回复都没有内容.
    /// </summary>
    public class DisconnectUpperInstrumentProtocol : BaseProtocol
    {
        public DisconnectUpperInstrumentProtocol()
            : base(ProtocolTypes.DisconnectUpperInstrument)
        {
        }
    }
}
