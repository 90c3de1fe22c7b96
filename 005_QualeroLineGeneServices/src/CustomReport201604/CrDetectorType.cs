namespace Qualero.LineGene.Services.CustomReport201604
{
    /// <summary>
    /// Kind of a kit's detector in the custom report setup: an SNP detector (two dyes) or an
    /// internal control (one dye).
    /// </summary>
    public enum CrDetectorType
    {
        SNP = 0,
        IC = 1,
    }
}
