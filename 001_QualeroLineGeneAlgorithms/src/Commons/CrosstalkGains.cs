/*
 * Converts a channel's fluorescence from one gain step to another. It prefers measured per-gain
 * intensities for that channel and falls back to a fixed per-step factor when either measurement
 * is missing.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 各通道在不同增益档位下测得的荧光, 用来把一个增益下的荧光换算到另一个增益.
    /// </summary>
    public class CrosstalkGains
    {
        private readonly ChannelGainCollection _gains;

        public CrosstalkGains(ChannelGainCollection gains)
        {
            // A null collection becomes empty, so every lookup then takes the per-step fallback.
            _gains = gains ?? new ChannelGainCollection();
        }

        /// <summary>
        /// 通道 <paramref name="srcChannelIndex"/> 在增益 <paramref name="srcGain"/> 下的荧光
        /// 换算到增益 <paramref name="destGain"/> 时乘的倍数. 两个档位都有实测荧光时取其比值,
        /// 否则每差一档按 <see cref="GainSetting.GainZoom"/> 放大或缩小.
        /// </summary>
        public double GetGainZoom(int srcChannelIndex, byte destGain, byte srcGain, GainSetting gainSetting)
        {
            if (destGain == srcGain)
                return 1;

            // When the channel has no entry, channelGain is null and both intensities come back as
            // 0.
            ChannelGain channelGain = _gains.FirstOrDefault(x => x.Channel == srcChannelIndex);
            double destIntensity = GetIntensity(channelGain, destGain);
            double srcIntensity = GetIntensity(channelGain, srcGain);
            // Example: measured intensities of 500 at dest and 250 at src give a factor of 2.
            if (destIntensity > 0 && srcIntensity > 0)
                return destIntensity / srcIntensity;

            // Example: a zoom of 2 with destGain 3 and srcGain 1 gives 2² = 4; with destGain below
            // srcGain the power is negative, so the result is 1/4. A missing or non-positive zoom
            // gives 1.
            double zoom = gainSetting == null || gainSetting.GainZoom <= 0 ? 1 : gainSetting.GainZoom;
            return Math.Pow(zoom, destGain - srcGain);
        }

        private static double GetIntensity(ChannelGain channelGain, byte gain)
        {
            // Gains are 1-based indexes into Intensities and are also capped by MaxGain; anything
            // outside that range counts as unmeasured.
            if (channelGain == null || gain < 1 || gain > channelGain.Intensities.Length || gain > channelGain.MaxGain)
                return 0;
            return channelGain.Intensities[gain - 1];
        }
    }
}
