namespace Qualero.LineGene.View.Models
{
    using Qualero.LineGene.Services;

    /// <summary>
    /// 界面输入的上下限.
    /// </summary>
    public static class MaxMinValueConsts
    {
        /// <summary>
        /// 运行程序的最高温度 (°C).
        /// </summary>
        public const double MaxTempValue = 100;

        /// <summary>
        /// 运行程序的最低温度 (°C).
        /// </summary>
        public const double MinTempValue = 4;

        /// <summary>
        /// 实验最多的检测器数: 每个检测器一种显示颜色.
        /// </summary>
        public static readonly int MaxTargetDisplayCount = ColorTables.DetectorColors.Length;
    }
}
