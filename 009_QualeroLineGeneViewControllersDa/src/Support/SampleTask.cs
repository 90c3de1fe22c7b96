namespace Qualero.LineGene.View.Controllers.DataProvider
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// One detector-dye column of the sample pass/fail sheet (the field names are those the export reads).
    /// </summary>
    public class SampleTask
    {
        public string detetor;
        public string assary;
        public Assay detAssay;

        public SampleTask(string detectorName, string dyeName, Assay assay)
        {
            detetor = detectorName;
            assary = dyeName;
            detAssay = assay;
        }
    }

    /// <summary>
    /// Fixed texts stored in experiments.
    /// </summary>
    public static class KnownStrings
    {
        /// <summary>Sample name of a sample that is not tested; its name cell is left blank in the export.</summary>
        public const string NotTest = "NotTest";
    }
}
