namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// One column temperature of a running gradient step, as RunningGradTempControl shows it.
    /// </summary>
    public class RunningGradTempViewModel
    {
        /// <summary>
        /// Column number, from 1.
        /// </summary>
        public int Index { get; set; }

        public double Temp { get; set; }

        public System.Windows.Media.Color Color { get; set; }

        public double CircleSize { get; set; }
    }
}
