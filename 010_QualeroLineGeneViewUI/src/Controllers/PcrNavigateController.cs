using System.Linq;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.Controllers
{
    /// <summary>
    /// Moves a document between its page groups when a run ends.
    /// </summary>
    public static class PcrNavigateController
    {
        /// <summary>
        /// The run has left results: the analysis and report groups are shown.
        /// </summary>
        public static void ShowPagesWhenRunCompelete(PcrDocument document)
        {
            SetResultGroupsVisible(document, true);
        }

        /// <summary>
        /// Shows the document's analysis group at its selected page (its first page when none is
        /// selected).
        /// </summary>
        public static void ShowAnalysispages(PcrDocument document)
        {
            PcrPageNavigator navigator = document.PcrPageNavigator;
            if (navigator == null)
                return;
            PageGroup analysis = navigator.GetPageGroup(UIConsts.GroupName_Analysis);
            if (analysis == null)
                return;
            PageInfo page = analysis.Pages.FirstOrDefault(p => p.IsChecked) ?? analysis.Pages.FirstOrDefault();
            if (page != null)
                navigator.Navigate(UIConsts.GroupName_Analysis, page.PageUri);
        }

        /// <summary>
        /// Shows or hides the groups that only have something to show once the experiment has
        /// results (analysis and report).
        /// </summary>
        public static void SetResultGroupsVisible(PcrDocument document, bool visible)
        {
            PcrPageNavigator navigator = document.PcrPageNavigator;
            if (navigator == null)
                return;
            foreach (string groupName in new[] { UIConsts.GroupName_Analysis, UIConsts.GroupName_Report })
            {
                PageGroup group = navigator.GetPageGroup(groupName);
                if (group != null)
                    group.GroupVisibility = visible;
            }
        }
    }
}
