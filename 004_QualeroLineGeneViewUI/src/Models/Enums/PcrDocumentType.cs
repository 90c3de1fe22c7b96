namespace Qualero.LineGene.View.Models.Enums
{
    /// <summary>
    /// The kind of an open document (tab of the main window).
    /// </summary>
    public enum PcrDocumentType
    {
        /// <summary>The home page.</summary>
        HomePage = 0,
        System = HomePage,

        Absolute = 1,
        AbsoluteQuantization = Absolute,

        Relative = 2,

        SNP = 3,

        HRM = 4,

        /// <summary>A gene study (several relative quantification experiments).</summary>
        GeneStudy = 5,
        Geno = GeneStudy,

        Uncertain = 6,

        NormalExperiment = 7,

        OverrunExperiment = 8,

        Privilege = 9,
    }
}
