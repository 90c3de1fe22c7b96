namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 烘干; 结束时仪器发 'd' 包 (第二字节 '1'). 请求与回复都没有内容.
    /// </summary>
    public class SendDryProtocol : BaseProtocol
    {
        public SendDryProtocol()
            : base(ProtocolTypes.SendDry)
        {
        }
    }
}
