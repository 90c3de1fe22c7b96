using Qualero.LineGene.View.Models.Enums;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The document of a SNP genotyping experiment.
    /// </summary>
    public class SNPDocument : PcrDocument
    {
        public SNPDocument(ExperimentViewModel experimentViewModel)
            : base(experimentViewModel)
        {
        }

        public override PcrDocumentType DocumentType
        {
            get { return PcrDocumentType.SNP; }
        }
    }
}
