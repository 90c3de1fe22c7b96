/*
 * Message box answers. Ok is another name for OK, with the same value.
 */
namespace Qualero.LineGene
{
    /// <summary>
    /// 消息框的回答.
    /// </summary>
    public enum MsgBoxResult
    {
        None = 0,
        OK = 1,
        Ok = OK,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }
}
