using System;

namespace Qualero.LineGene.View.Commons.Util
{
    /// <summary>
    /// Colours a value on a scale between two colours: the low colour at or below the low value,
    /// the high colour at or above the high value, mixed linearly between.
    /// </summary>
    public class GradientColorCalculator
    {
        private readonly double _lowValue;
        private readonly System.Drawing.Color _lowColor;
        private readonly double _highValue;
        private readonly System.Drawing.Color _highColor;

        public GradientColorCalculator(double lowValue, System.Drawing.Color lowColor, double highValue, System.Drawing.Color highColor)
        {
            _lowValue = lowValue;
            _lowColor = lowColor;
            _highValue = highValue;
            _highColor = highColor;
        }

        public System.Windows.Media.Color GetMediaColor(double value)
        {
            double ratio = Math.Max(0, Math.Min(1, (value - _lowValue) / (_highValue - _lowValue)));
            return System.Windows.Media.Color.FromArgb(
                Mix(_lowColor.A, _highColor.A, ratio),
                Mix(_lowColor.R, _highColor.R, ratio),
                Mix(_lowColor.G, _highColor.G, ratio),
                Mix(_lowColor.B, _highColor.B, ratio));
        }

        private static byte Mix(byte low, byte high, double ratio)
        {
            return (byte)Math.Round(low + (high - low) * ratio);
        }
    }
}
