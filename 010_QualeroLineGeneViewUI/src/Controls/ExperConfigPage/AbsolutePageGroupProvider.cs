using System.Collections.Generic;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// The navigation groups of an absolute quantification experiment: setup, run, analysis and
    /// report.
    /// </summary>
    public class AbsolutePageGroupProvider : PageGroupProviderBase
    {
        public AbsolutePageGroupProvider(PlateType plateType)
            : base(plateType)
        {
        }

        /// <summary>
        /// True when the customised inspection report is configured on this computer; set before
        /// GetPageGroups.
        /// </summary>
        public bool Custom1ReportUsed { get; set; }

        protected override List<PageGroup> CreatePageGroups()
        {
            PageGroup analysis = CreateGroup("ExperNav.Analysis", UIConsts.GroupName_Analysis);
            AddPage(analysis, UIConsts.Uri_Analysis_CtCurvePage, "ExperNav.Analysis.AmplificationCurve", null, true);
            AddPage(analysis, UIConsts.Uri_Analysis_StandardCurvePage, "ExperNav.Analysis.StandardCurve");
            AddPage(analysis, UIConsts.Uri_Analysis_MeltCurvePage, "ExperNav.Analysis.MeltCurve");

            PageGroup report = CreateGroup("ExperNav.Report", UIConsts.GroupName_Report);
            AddPage(report, UIConsts.Uri_Report_QcSummaryReportPage, "ExperNav.Report.QcSummary");

            return new List<PageGroup> { CreateSettingGroup(), this.CreateRunningGroup(), analysis, report };
        }
    }
}
