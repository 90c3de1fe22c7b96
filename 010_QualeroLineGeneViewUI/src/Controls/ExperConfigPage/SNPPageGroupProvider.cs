/*
 * Lists a SNP genotyping experiment's groups as setup, run, analysis, then report. Its analysis
 * group has only the amplification curve page (selected first) and the SNP page, and its report
 * group has only the QC summary.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// The navigation groups of a SNP genotyping experiment: setup, run, analysis and report.
    /// </summary>
    public class SNPPageGroupProvider : PageGroupProviderBase
    {
        public SNPPageGroupProvider(PlateType plateType)
            : base(plateType)
        {
        }

        protected override List<PageGroup> CreatePageGroups()
        {
            PageGroup analysis = CreateGroup("ExperNav.Analysis", UIConsts.GroupName_Analysis);
            AddPage(analysis, UIConsts.Uri_Analysis_CtCurvePage, "ExperNav.Analysis.AmplificationCurve", null, true);
            // With two pages, GetPageGroups marks them First and Last, with no Middle.
            AddPage(analysis, UIConsts.Uri_Analysis_SnpPage, "ExperNav.Analysis.Snp");

            PageGroup report = CreateGroup("ExperNav.Report", UIConsts.GroupName_Report);
            // As a report group's only page, it is marked First, because the first-index check
            // comes before the last-index check.
            AddPage(report, UIConsts.Uri_Report_QcSummaryReportPage, "ExperNav.Report.QcSummary");

            return new List<PageGroup> { CreateSettingGroup(), this.CreateRunningGroup(), analysis, report };
        }
    }
}
