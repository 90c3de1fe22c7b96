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
    }
}
