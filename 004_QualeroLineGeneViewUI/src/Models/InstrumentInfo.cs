/*
 * A plain data holder for the instrument information window; its properties are set and read
 * freely, with no checks.
 */
namespace Qualero.LineGene.View.Models
{
    /// <summary>
    /// 仪器信息窗口显示的内容: 序列号、累计运行时间、端口与是否在运行.
    /// </summary>
    public class InstrumentInfo
    {
        public string SerialNo { get; set; }

        /// <summary>
        /// 累计运行的分钟数.
        /// </summary>
        public int RunMinutes { get; set; }

        public string PortName { get; set; }

        public bool IsRunning { get; set; }
    }
}
