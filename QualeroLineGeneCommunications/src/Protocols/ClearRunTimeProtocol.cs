/*
 * Clears the run-time counter. There is no body; only the command byte given to the base class
 * sets it apart.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 清零累计运行时间. 请求与回复都没有内容.
    /// </summary>
    public class ClearRunTimeProtocol : BaseProtocol
    {
        public ClearRunTimeProtocol()
            : base(ProtocolTypes.ClearRunTime)
        {
        }
    }
}
