using System;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Controllers;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// Opens an experiment or a gene study as a new document of the main window.
    /// </summary>
    public static class PcrDocumentHelper
    {
        /// <summary>
        /// Adds the experiment's document to the open documents; active selects it. The analysis
        /// and report groups show only while the experiment has results.
        /// </summary>
        public static PcrDocument OpenPcrDocument(Experiment exp, bool active = true)
        {
            PcrDocument doc = DocumentCreator.CreateDocument(new ExperimentViewModel(exp));
            PcrNavigateController.SetResultGroupsVisible(doc, exp.HasResult());
            return Add(doc, exp.Properties.Name, active);
        }

        public static PcrDocument OpenPcrDocument(GeneStudyInfo studyInfo, bool active = true)
        {
            PcrDocument doc = DocumentCreator.CreateDocument(new GeneStudyInfoViewModel(studyInfo));
            return Add(doc, studyInfo.StudyName, active);
        }

        private static PcrDocument Add(PcrDocument doc, string title, bool active)
        {
            doc.Id = Guid.NewGuid().ToString();
            doc.Title = title;
            doc.Tooltip = title;
            AppCommon.PcrDocuments.Add(doc);
            if (active)
                doc.IsSelected = true;
            return doc;
        }
    }
}
