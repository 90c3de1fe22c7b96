/*
 * Turns one channel's raw instrument reading into one fluorescence value per well. Each well's
 * block of AppConsts.RawFlrCount samples is reduced to a trimmed mean, and the blocks are laid out
 * one well after another.
 */
namespace Qualero.LineGene.Algorithms
{
    using System;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 仪器送来的一个通道的一次采样: 每孔 <see cref="AppConsts.RawFlrCount"/> 个原始荧光值,
    /// 第 j 孔第 i 个值在 Flrs[RawFlrCount * j + i].
    /// </summary>
    public class RunChannelFlr
    {
        public int Stage { get; set; }

        public int Cycle { get; set; }

        public int Channel { get; set; }

        public double Temp { get; set; }

        public double ChannelTemp { get; set; }

        public double[] Flrs { get; set; }
    }

    /// <summary>
    /// 运行时算法: 由原始荧光值得出每孔的荧光.
    /// </summary>
    public interface IRunAlgorithm
    {
        double[] Execute(RunChannelFlr flrInfo);
    }

    /// <summary>
    /// 每孔的荧光取该孔原始值去掉一个最大值和一个最小值后的平均 (不足三个值时取平均).
    /// </summary>
    internal class RunAlgorithm : IRunAlgorithm
    {
        public double[] Execute(RunChannelFlr flrInfo)
        {
            int count = AppConsts.RawFlrCount;
            // Integer division drops any trailing values that do not fill a whole well.
            int wellCount = flrInfo.Flrs.Length / count;
            double[] intensities = new double[wellCount];
            for (int well = 0; well < wellCount; well++)
            {
                double[] samples = flrInfo.Flrs.Skip(well * count).Take(count).OrderBy(x => x).ToArray();
                // Drops the lowest and highest sample. Example: 10, 12, 11, 50 sorts to 10, 11,
                // 12, 50, and the average of 11 and 12 gives 11.5.
                if (samples.Length >= 3)
                    samples = samples.Skip(1).Take(samples.Length - 2).ToArray();
                intensities[well] = samples.Average();
            }
            return intensities;
        }
    }
}
