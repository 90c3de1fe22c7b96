using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The document of a gene study; it has a study view model and no experiment.
    /// </summary>
    public class GeneStudyExperPcrDocument : PcrDocument
    {
        public GeneStudyExperPcrDocument(GeneStudyInfoViewModel studyViewModel)
            : base(studyViewModel)
        {
        }

        public override PcrDocumentType DocumentType
        {
            get { return PcrDocumentType.GeneStudy; }
        }
    }
}
