namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// One point of a fluorescence curve.
    /// </summary>
    public class SingleFlrLine
    {
        public int ChannelIndex { get; set; }

        /// <summary>
        /// X of an amplification curve point, in cycles.
        /// </summary>
        public double CycleIndex { get; set; }

        /// <summary>
        /// X of a melt graph point, in °C.
        /// </summary>
        public int FlrHorIndex { get; set; }

        public double Intensity { get; set; }
    }
}
