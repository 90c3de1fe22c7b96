using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// What the page-group providers of the experiment documents share: building groups and
    /// pages, the setup and run groups, and the page positions.
    /// </summary>
    public abstract class PageGroupProviderBase : IPageGroupProvider
    {
        protected readonly PlateType plateType;

        protected PageGroupProviderBase(PlateType plateType)
        {
            this.plateType = plateType;
        }

        /// <summary>
        /// The groups in navigation order, each page marked with its position in its group.
        /// </summary>
        public ICollection<PageGroup> GetPageGroups()
        {
            List<PageGroup> list = this.CreatePageGroups();
            foreach (var g in list)
            {
                for (int i = 0; i < g.Pages.Count; i++)
                {
                    PageInfo page = g.Pages.ElementAt(i);
                    if (i == 0)
                        page.ItemPosition = ItemPosition.First;
                    else if (i == g.Pages.Count - 1)
                        page.ItemPosition = ItemPosition.Last;
                    else
                        page.ItemPosition = ItemPosition.Middle;
                }
            }
            return list;
        }

        protected abstract List<PageGroup> CreatePageGroups();

        /// <summary>
        /// A new group with a unique key and no pages.
        /// </summary>
        protected static PageGroup CreateGroup(string titleKey, string groupName)
        {
            PageGroup group = new PageGroup();
            group.GroupTitle = I18nHelper.GetMessage(titleKey);
            group.GroupKey = group.GroupTitle + GroupIndexKeeper.NextIndex();
            group.GroupName = groupName;
            group.Pages = new List<PageInfo>();
            return group;
        }

        /// <summary>
        /// Adds a page to group; dataContextKey is the type of the ExperimentViewModel part the
        /// page shows, or null.
        /// </summary>
        protected static PageInfo AddPage(PageGroup group, string pageUri, string titleKey, System.Type dataContextKey = null, bool isChecked = false)
        {
            PageInfo page = new PageInfo(group);
            page.PageUri = pageUri;
            page.PageTitle = I18nHelper.GetMessage(titleKey);
            page.GroupKey = group.GroupKey;
            page.IsChecked = isChecked;
            if (dataContextKey != null)
                page.DataContextKey = dataContextKey.ToString();
            group.Pages.Add(page);
            return page;
        }

        /// <summary>
        /// Targets, samples, plate and program; the target page starts selected.
        /// </summary>
        protected static PageGroup CreateSettingGroup()
        {
            PageGroup group = CreateGroup("ExperNav.Setup", UIConsts.GroupName_ProgramSetting);
            AddPage(group, UIConsts.Uri_Setup_BaseInfoPage, "ExperNav.Setup.Target", typeof(BaseInfoViewModel), true);
            AddPage(group, AppHelper.IsPadSimpleMode ? UIConsts.Uri_Pad_Setup_SampleInfoPage : UIConsts.Uri_Setup_SampleInfoPage,
                "ExperNav.Setup.Sample", typeof(SampleInfoViewModel));
            AddPage(group, UIConsts.Uri_Setup_PlateSettingPage, "ExperNav.Setup.Plate", typeof(PlateSettingViewModel));
            AddPage(group, UIConsts.Uri_Setup_RunMethodPage, "ExperNav.Setup.Program", typeof(RunMethodViewModel));
            return group;
        }

        /// <summary>
        /// Fluorescence, temperature and program of the run. The fluorescence page starts
        /// selected, the temperature page instead on 48-well plates, none under Telmerex.
        /// </summary>
        protected PageGroup CreateRunningGroup()
        {
            bool pt48 = this.plateType.AreEqual(PlateType.Pt48);
            PageGroup group = CreateGroup("ExperNav.Run", UIConsts.GroupName_ProgramRunning);
            AddPage(group, UIConsts.Uri_RunFlrGraphPage, "ExperNav.Run.Fluorescence", typeof(RunInitViewModel), !ThemeHelper.IsTelmerex() && !pt48);
            AddPage(group, UIConsts.Uri_RunTemperaturePage, "ExperNav.Run.Temperature", null, pt48);
            AddPage(group, UIConsts.Uri_RunRunMethodPage, "ExperNav.Run.Program");
            return group;
        }
    }
}
