/*
 * Y-axis adjustment command with no body of its own; only the command byte given to the base class
 * sets it apart.
 */
namespace Qualero.LineGene.Communications.Protocols
{
    /// <summary>
    /// Y 轴校正. 请求与回复都没有内容.
    /// </summary>
    public class AdjustYAxisProtocol : BaseProtocol
    {
        public AdjustYAxisProtocol()
            : base(ProtocolTypes.AdjustYAxis)
        {
        }
    }
}
