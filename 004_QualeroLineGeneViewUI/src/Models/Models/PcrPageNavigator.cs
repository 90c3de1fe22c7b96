using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// Finds and selects the page groups and pages of a document's main page. Checking a page
    /// makes the main page navigate to it; selecting a group selects its tab.
    /// </summary>
    public class PcrPageNavigator
    {
        private readonly IPcrMainPage mainPage;

        public PcrPageNavigator(IPcrMainPage mainPage)
        {
            this.mainPage = mainPage;
        }

        private IEnumerable<PageGroup> PageGroups
        {
            get { return this.mainPage.PageGroups ?? Enumerable.Empty<PageGroup>(); }
        }

        /// <summary>
        /// The group named groupName (a UIConsts.GroupName_ value), or null when the document has
        /// no such group.
        /// </summary>
        public PageGroup GetPageGroup(string groupName)
        {
            return this.PageGroups.FirstOrDefault(g => g.GroupName == groupName);
        }

        /// <summary>
        /// The name of the group holding the page shown now, or null before the first navigation.
        /// </summary>
        public string GetCurrentPageGroupName()
        {
            string uri = this.mainPage.CurrentUri;
            if (string.IsNullOrEmpty(uri))
                return null;
            PageGroup group = this.PageGroups.FirstOrDefault(g => g.Pages.Any(p => p.PageUri == uri));
            return group == null ? null : group.GroupName;
        }

        /// <summary>
        /// Shows the page pageUri of the group groupName: the page becomes the only checked page
        /// of its group and the group the selected one. Returns false when there is no such page.
        /// </summary>
        public bool Navigate(string groupName, string pageUri)
        {
            PageGroup group = this.GetPageGroup(groupName);
            if (group == null)
                return false;
            PageInfo page = group.Pages.FirstOrDefault(p => p.PageUri == pageUri);
            if (page == null)
                return false;

            group.GroupVisibility = true;
            page.Visibility = true;
            foreach (PageInfo other in group.Pages)
            {
                if (other != page)
                    other.IsChecked = false;
            }
            // A page that is checked already is checked again, so that the main page navigates
            // to it even though another group's page is shown.
            if (page.IsChecked && this.mainPage.CurrentUri != pageUri)
                page.IsChecked = false;
            page.IsChecked = true;
            foreach (PageGroup other in this.PageGroups)
            {
                other.IsSelected = other == group;
            }
            return true;
        }
    }
}
