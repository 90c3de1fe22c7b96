/*
 * Skips the current stage. There is no body; only the command byte given to the base class sets it
 * apart.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// 跳过当前阶段. 请求与回复都没有内容.
    /// </summary>
    public class SkipCurrentRunStageProtocol : BaseProtocol
    {
        public SkipCurrentRunStageProtocol()
            : base(ProtocolTypes.SkipCurrentRunStage)
        {
        }
    }
}
