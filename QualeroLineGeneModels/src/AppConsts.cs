namespace Qualero.LineGene.Models
{
    /// <summary>
    /// 程序常量.
    /// </summary>
    public static class AppConsts
    {
        /// <summary>
        /// 仪器最多的通道数.
        /// </summary>
        public const int ChannelCount = 8;

        public const byte DefaultGain = 4;

        /// <summary>
        /// 仪器每次采样每孔送来的原始荧光值个数.
        /// </summary>
        public const int RawFlrCount = 4;

        /// <summary>
        /// 仪器版本.
        /// </summary>
        public const int InstrumentVersion = 4;

        /// <summary>
        /// 室温 (°C).
        /// </summary>
        public const double RoomTemp = 25;

        /// <summary>
        /// 循环数上限.
        /// </summary>
        public const int MaxCycleCount = 99;

        /// <summary>
        /// 定量分析至少需要的采样点数.
        /// </summary>
        public const int MinSamplingPointCount = 5;

        /// <summary>
        /// 相对定量中目标基因 (gene of interest) 与内参基因 (housekeeping gene) 的名称.
        /// </summary>
        public const string GOI = "GOI";

        public const string HKG = "HKG";
    }
}
