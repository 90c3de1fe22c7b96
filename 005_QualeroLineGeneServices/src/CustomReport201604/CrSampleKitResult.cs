/*
 * Pairs a sample id and a kit name with the result chosen for that kit.
 */
namespace Qualero.LineGene.Services.CustomReport201604
{
    public class CrSampleKitResult
    {
        public string SampleId { get; set; }
        public string KitName { get; set; }
        public CrResult Result { get; set; }
    }
}
