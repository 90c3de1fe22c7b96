/*
 * Maps a field name to the label used for it in the report.
 */
namespace Qualero.LineGene.Services.CustomReport201604
{
    public class CrField
    {
        public string Name { get; set; }
        public string NameInReport { get; set; }
    }
}
