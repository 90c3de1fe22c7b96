/*
 * Holds the text shown in a curve's tooltip as preformatted strings; the values are plain settable
 * properties with no formatting or checks here.
 */
namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The values shown in the tooltip of a curve.
    /// </summary>
    public class GraphTooltipModel
    {
        /// <summary>
        /// Sample id and name are shown by default; a view hides them by clearing these flags.
        /// </summary>
        public GraphTooltipModel()
        {
            this.IsShowSampleId = true;
            this.IsShowSampleName = true;
        }

        public string WellName { get; set; }

        public string SampleId { get; set; }

        public string SampleName { get; set; }

        public bool IsShowSampleId { get; set; }

        public bool IsShowSampleName { get; set; }

        public string XValue { get; set; }

        public string YValue { get; set; }

        public string CtValue { get; set; }

        public string Concentration { get; set; }

        public string CustomString { get; set; }

        public string CustomString2 { get; set; }
    }
}
