/*
 * Stops the run, with no body of its own.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 停止运行. 请求与回复都没有内容.
    /// </summary>
    public class StopRunProtocol : BaseProtocol
    {
        public StopRunProtocol()
            : base(ProtocolTypes.StopRun)
        {
        }
    }
}
