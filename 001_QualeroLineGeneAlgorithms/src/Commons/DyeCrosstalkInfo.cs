/*
 * Models how one calibrated dye leaks into other channels. Its per-channel intensity can come from
 * temperature-dependent melt calibration or from a single room-temperature value, and is converted
 * from the calibration gain to the requested gain through CrosstalkGains. The ratio of destination
 * to own-channel intensity is the crosstalk coefficient, and scaling a source signal by it gives
 * the amount to subtract.
 */
namespace Qualero.LineGene.Algorithms.Commons
{
    using System;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一种染料对其他通道的串扰: 由标定时该染料在各通道的荧光 (<see cref="DyeCoe"/>) 得出.
    /// </summary>
    public class DyeCrosstalkInfo
    {
        private readonly int _channelIndex;
        private readonly GainSetting _gainSetting;

        public DyeCrosstalkInfo(DyeCoe srcCoe, int channelIndex, CrosstalkGains gains, GainSetting gainSetting)
        {
            SrcCoe = srcCoe;
            _channelIndex = channelIndex;
            Gains = gains;
            _gainSetting = gainSetting;
        }

        public DyeCoe SrcCoe { get; private set; }

        public CrosstalkGains Gains { get; private set; }

        /// <summary>
        /// 串扰系数: 该染料在目标通道 (增益 destGain) 的荧光与在本通道 (增益 srcGain) 的荧光之比,
        /// 即 观测值[dest] = Σ 系数 · 真值[src] 中的系数.
        /// </summary>
        public double GetCrosstalkKvalue(int destChannelIndex, byte srcGain, byte destGain, double temp)
        {
            double src = GetIntensityAtGain(_channelIndex, srcGain, temp);
            // A non-positive own-channel intensity returns 0 instead of dividing by zero.
            if (src <= 0)
                return 0;
            return GetIntensityAtGain(destChannelIndex, destGain, temp) / src;
        }

        /// <summary>
        /// 目标通道中应扣除的串扰荧光. <paramref name="srcIntensityZoom"/> 是本通道荧光已换算到
        /// 目标通道增益 <paramref name="destGain"/> 后的值.
        /// </summary>
        public double GetCrosstalkIntensity(double srcIntensityZoom, int destChannelIndex, byte destGain, double temp)
        {
            // Both channels are evaluated at destGain, matching a source value that is already
            // converted to that gain.
            return srcIntensityZoom * GetCrosstalkKvalue(destChannelIndex, destGain, destGain, temp);
        }

        /// <summary>
        /// 该染料在某通道、某增益下的荧光: 在熔解温度范围内用该温度的标定值 (相邻整数温度线性插值),
        /// 否则用常温标定值, 再从标定时的增益换算到 <paramref name="gain"/>.
        /// </summary>
        private double GetIntensityAtGain(int channelIndex, byte gain, double temp)
        {
            double intensity = SrcCoe.Intensities[channelIndex];
            double[] melt = SrcCoe.MeltIntensities == null ? null : SrcCoe.MeltIntensities[channelIndex];
            if (melt != null && melt.Length > 1)
            {
                // Example: StartTemp 60 and temp 72.4 give pos 12.4 and i 12. With melt[12] = 100
                // and melt[13] = 90, the intensity is 100 − 10 × 0.4 = 96. Out-of-range positions
                // or non-positive entries keep the room-temperature value.
                double pos = temp - SrcCoe.StartTemp;
                int i = (int)Math.Floor(pos);
                if (i >= 0 && i < melt.Length - 1 && melt[i] > 0 && melt[i + 1] > 0)
                    intensity = melt[i] + (melt[i + 1] - melt[i]) * (pos - i);
            }

            // With no calibration gains, caliGain equals gain, so the zoom is 1.
            byte caliGain = SrcCoe.Gains == null ? gain : SrcCoe.Gains[channelIndex];
            return intensity * Gains.GetGainZoom(channelIndex, gain, caliGain, _gainSetting);
        }
    }
}
