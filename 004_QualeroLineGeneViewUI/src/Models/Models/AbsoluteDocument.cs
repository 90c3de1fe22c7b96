/*
 * Passes an absolute quantification experiment's view model to the PcrDocument base and reports
 * the kind Absolute, which PcrDocumentType also names AbsoluteQuantization.
 */
using Qualero.LineGene.View.Models.Enums;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The document of a absolute quantification experiment.
    /// </summary>
    public class AbsoluteDocument : PcrDocument
    {
        public AbsoluteDocument(ExperimentViewModel experimentViewModel)
            : base(experimentViewModel)
        {
        }

        public override PcrDocumentType DocumentType
        {
            get { return PcrDocumentType.Absolute; }
        }
    }
}
