/*
 * Builds the navigation page groups for a high resolution melt experiment, in the order setup,
 * run, analysis and report. Each Get method creates a PageGroup with a localized title, a key made
 * from that title plus GroupIndexKeeper.NextIndex(), and a list of PageInfo entries. Every entry
 * copies the group key and sets its own page URI and localized title. After all four groups exist,
 * initPos sets each page's ItemPosition from its place in its list, so the order of Add calls in
 * each method is the display order. The plate type given to the constructor only changes which run
 * page starts selected.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Components;
using Qualero.LineGene.View.UI.Views.Setup;
using System.Collections.Generic;
using System.Linq;

namespace Qualero.LineGene.View.UI.HRM
{
    /// <summary>
    /// Each GetPageGroups call builds new PageGroup and PageInfo objects; the only state kept
    /// between calls is the plate type.
    /// </summary>
    public class HighResolutionPageGroupProvider : IPageGroupProvider
    {
        /// <summary>
        /// Read only by GetRunning, which compares it with PlateType.Pt48 to choose the run page
        /// that starts selected.
        /// </summary>
        readonly PlateType plateType;
        public HighResolutionPageGroupProvider(PlateType PlateType)
        {
            plateType = PlateType;
        }

        /// <summary>
        /// 获取所有组
        /// </summary>
        public ICollection<PageGroup> GetPageGroups()
        {
            // Group keys take their GroupIndexKeeper.NextIndex() values in this same order, one
            // call per group.
            List<PageGroup> list = new List<PageGroup>();
            list.Add(GetSetting());
            list.Add(this.GetRunning());
            list.Add(GetAnalysis());
            list.Add(GetReport());
            // initPos has to run after every group has its full page list, because a page's
            // position depends on both its index and the list's count.
            initPos(list);
            return list;
        }

        /// <summary>
        /// Index 0 becomes First, the final index becomes Last, and the rest become Middle, so four
        /// pages give First, Middle, Middle, Last. A group with a single page gets only First,
        /// because the index 0 test comes before the last-index test.
        /// </summary>
        private void initPos(List<PageGroup> list)
        {
            foreach (var g in list)
            {
                for (int i = 0; i < g.Pages.Count; i++)
                {
                    if (i == 0)
                    {
                        g.Pages.ElementAt(i).ItemPosition = ItemPosition.First;
                    }
                    else if (i == g.Pages.Count - 1)
                    {
                        g.Pages.ElementAt(i).ItemPosition = ItemPosition.Last;
                    }
                    else
                    {
                        g.Pages.ElementAt(i).ItemPosition = ItemPosition.Middle;
                    }
                }
            }
        }

        /// <summary>
        /// 设置
        /// </summary>
        private PageGroup GetSetting()
        {
            PageGroup settingGroup = new PageGroup();
            settingGroup.GroupTitle = I18nHelper.GetMessage("ExperNav.Setup");
            // The key joins the localized title and the next GroupIndexKeeper index, and each page
            // below copies it into its own GroupKey.
            settingGroup.GroupKey = settingGroup.GroupTitle + UI.Common.GroupIndexKeeper.NextIndex();
            settingGroup.GroupName = UIConsts.GroupName_ProgramSetting;

            settingGroup.Pages = new List<PageInfo>();


            PageInfo baseInfo = new PageInfo(settingGroup);
            baseInfo.PageUri = UIConsts.Uri_Setup_BaseInfoPage;
            baseInfo.PageTitle = I18nHelper.GetMessage("ExperNav.Setup.Target");
            baseInfo.GroupKey = settingGroup.GroupKey;
            // The target page is the only setup page marked as selected at the start.
            baseInfo.IsChecked = true;
            // DataContextKey holds the view model's namespace-qualified type name, which is what
            // typeof(...).ToString() returns.
            baseInfo.DataContextKey = typeof(BaseInfoViewModel).ToString();
            settingGroup.Pages.Add(baseInfo);

            PageInfo sampleInfo = new PageInfo(settingGroup);
            // Pad simple mode swaps only the sample page URI; its title, key and view model key
            // stay the same.
            if (AppHelper.IsPadSimpleMode)
                sampleInfo.PageUri = UIConsts.Uri_Pad_Setup_SampleInfoPage;
            else
                sampleInfo.PageUri = UIConsts.Uri_Setup_SampleInfoPage;
            sampleInfo.PageTitle = I18nHelper.GetMessage("ExperNav.Setup.Sample");
            sampleInfo.GroupKey = settingGroup.GroupKey;
            sampleInfo.DataContextKey = typeof(SampleInfoViewModel).ToString();
            settingGroup.Pages.Add(sampleInfo);

            PageInfo plateSetting = new PageInfo(settingGroup);
            plateSetting.PageUri = UIConsts.Uri_Setup_PlateSettingPage;
            plateSetting.PageTitle = I18nHelper.GetMessage("ExperNav.Setup.Plate");
            plateSetting.GroupKey = settingGroup.GroupKey;
            plateSetting.DataContextKey = typeof(PlateSettingViewModel).ToString();
            settingGroup.Pages.Add(plateSetting);

            PageInfo runMethodSetting = new PageInfo(settingGroup);
            runMethodSetting.PageUri = UIConsts.Uri_Setup_RunMethodPage;
            runMethodSetting.GroupKey = settingGroup.GroupKey;
            runMethodSetting.DataContextKey = typeof(RunMethodViewModel).ToString();
            runMethodSetting.PageTitle = I18nHelper.GetMessage("ExperNav.Setup.Program");

            settingGroup.Pages.Add(runMethodSetting);

            return settingGroup;
        }
        /// <summary>
        /// 运行
        /// </summary>
        private PageGroup GetRunning()
        {
            PageGroup runningGroup = new PageGroup();
            runningGroup.GroupTitle = I18nHelper.GetMessage("ExperNav.Run");
            runningGroup.GroupKey = runningGroup.GroupTitle + UI.Common.GroupIndexKeeper.NextIndex();
            runningGroup.GroupName = UIConsts.GroupName_ProgramRunning;

            runningGroup.Pages = new List<PageInfo>();

            PageInfo flrRunning = new PageInfo(runningGroup);
            flrRunning.GroupKey = runningGroup.GroupKey;
            flrRunning.PageUri = UIConsts.Uri_RunFlrGraphPage;
            flrRunning.DataContextKey = typeof(RunInitViewModel).ToString();
            flrRunning.PageTitle = I18nHelper.GetMessage("ExperNav.Run.Fluorescence");

            // The fluorescence page starts selected unless ThemeHelper.IsTelmerex() is true or the
            // plate is Pt48. On Pt48 the temperature page is selected instead. Under IsTelmerex on
            // other plates, no run page starts selected.
            if (!ThemeHelper.IsTelmerex() && !plateType.AreEqual(PlateType.Pt48))
                flrRunning.IsChecked = true;
            runningGroup.Pages.Add(flrRunning);

            PageInfo tempRunning = new PageInfo(runningGroup);
            tempRunning.PageUri = UIConsts.Uri_RunTemperaturePage;
            if (plateType.AreEqual(PlateType.Pt48))
                tempRunning.IsChecked = true;
            tempRunning.PageTitle = I18nHelper.GetMessage("ExperNav.Run.Temperature");
            tempRunning.GroupKey = runningGroup.GroupKey;
            runningGroup.Pages.Add(tempRunning);

            // The temperature and program pages set no DataContextKey; in this group only the
            // fluorescence page has one.
            PageInfo progRunning = new PageInfo(runningGroup);
            progRunning.PageUri = UIConsts.Uri_RunRunMethodPage;
            progRunning.PageTitle = I18nHelper.GetMessage("ExperNav.Run.Program");
            progRunning.GroupKey = runningGroup.GroupKey;
            runningGroup.Pages.Add(progRunning);

            return runningGroup;
        }
        /// <summary>
        /// 分析
        /// </summary>
        private PageGroup GetAnalysis()
        {
            PageGroup analysisGroup = new PageGroup();
            analysisGroup.GroupTitle = I18nHelper.GetMessage("ExperNav.Analysis");
            analysisGroup.GroupName = UIConsts.GroupName_Analysis;
            analysisGroup.GroupKey = analysisGroup.GroupTitle + UI.Common.GroupIndexKeeper.NextIndex();

            analysisGroup.Pages = new List<PageInfo>();

            // standardCurve and hrm are built before ct but added after it, so the amplification
            // curve page is first in the list, gets ItemPosition.First and starts selected.
            PageInfo standardCurve = new PageInfo(analysisGroup);
            standardCurve.PageUri = UIConsts.Uri_Analysis_StandardCurvePage;
            standardCurve.PageTitle = I18nHelper.GetMessage("ExperNav.Analysis.StandardCurve");
            standardCurve.GroupKey = analysisGroup.GroupKey;

            PageInfo hrm = new PageInfo(analysisGroup);
            hrm.PageUri = UIConsts.Uri_Analysis_HighMeltCurvePage;
            hrm.PageTitle = I18nHelper.GetMessage("ExperNav.Analysis.HRM");
            hrm.GroupKey = analysisGroup.GroupKey;

            PageInfo ct = new PageInfo(analysisGroup);
            ct.PageUri = UIConsts.Uri_Analysis_CtCurvePage;
            ct.PageTitle = I18nHelper.GetMessage("ExperNav.Analysis.AmplificationCurve");
            ct.IsChecked = true;
            ct.GroupKey = analysisGroup.GroupKey;
            analysisGroup.Pages.Add(ct);

            analysisGroup.Pages.Add(standardCurve);
            analysisGroup.Pages.Add(hrm);

            return analysisGroup;
        }

        /// <summary>
        /// 报告
        /// </summary>
        private PageGroup GetReport()
        {
            PageGroup analysisGroup = new PageGroup();
            analysisGroup.GroupTitle = I18nHelper.GetMessage("ExperNav.Report");
            analysisGroup.GroupName = UIConsts.GroupName_Report;
            analysisGroup.GroupKey = analysisGroup.GroupTitle + UI.Common.GroupIndexKeeper.NextIndex();
            analysisGroup.Pages = new List<PageInfo>();

            PageInfo qcReport = new PageInfo(analysisGroup);
            qcReport.PageUri = UIConsts.Uri_Report_QcSummaryReportPage;
            qcReport.PageTitle = I18nHelper.GetMessage("ExperNav.Report.QcSummary");
            qcReport.GroupKey = analysisGroup.GroupKey;
            // Both report pages are left unselected, so the report group starts with no selected
            // page.
            qcReport.IsChecked = false;
            analysisGroup.Pages.Add(qcReport);


            PageInfo MeltAnalysis = new PageInfo(analysisGroup);
            MeltAnalysis.PageUri = UIConsts.Uri_Report_MeltCurveReportPage;
            MeltAnalysis.PageTitle = I18nHelper.GetMessage("ExperNav.Report.MeltCurveReport");
            MeltAnalysis.GroupKey = analysisGroup.GroupKey;
            MeltAnalysis.IsChecked = false;
            analysisGroup.Pages.Add(MeltAnalysis);


            return analysisGroup;
        }
    }
}
