/*
 * Ties an experiment view model to a document whose kind always reads as Relative.
 */
using Qualero.LineGene.View.Models.Enums;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The document of a relative quantification experiment.
    /// </summary>
    public class RelativeDocument : PcrDocument
    {
        /// <summary>
        /// The base constructor stores the view model and leaves CloseAble true.
        /// </summary>
        public RelativeDocument(ExperimentViewModel experimentViewModel)
            : base(experimentViewModel)
        {
        }

        public override PcrDocumentType DocumentType
        {
            get { return PcrDocumentType.Relative; }
        }
    }
}
