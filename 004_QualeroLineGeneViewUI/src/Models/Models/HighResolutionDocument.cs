/*
 * Document for a high-resolution melt experiment; it wraps an ExperimentViewModel and reports its
 * kind as HRM.
 */
using Qualero.LineGene.View.Models.Enums;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The document of a high-resolution melt experiment.
    /// </summary>
    public class HighResolutionDocument : PcrDocument
    {
        public HighResolutionDocument(ExperimentViewModel experimentViewModel)
            : base(experimentViewModel)
        {
        }

        /// <summary>
        /// The document kind is fixed for this type, whatever experiment it holds.
        /// </summary>
        public override PcrDocumentType DocumentType
        {
            get { return PcrDocumentType.HRM; }
        }
    }
}
