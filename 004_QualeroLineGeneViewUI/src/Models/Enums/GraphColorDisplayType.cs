namespace Qualero.LineGene.View.Models.Enums
{
    /// <summary>
    /// How the curves of a graph are coloured.
    /// </summary>
    public enum GraphColorDisplayType
    {
        /// <summary>Each curve in the colour of its well.</summary>
        WellColor = 0,
        Multiple = WellColor,
        Curve = WellColor,

        /// <summary>Each curve in the colour of its target (assay).</summary>
        DetectorColor = 1,
        Single = DetectorColor,

        /// <summary>Each curve in the colour of its genotype.</summary>
        GenotypeColor = 2,
    }
}
