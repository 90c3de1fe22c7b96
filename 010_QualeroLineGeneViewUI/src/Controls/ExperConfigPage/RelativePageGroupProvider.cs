/*
 * Lists a relative quantification experiment's groups as setup, run, then analysis. The analysis
 * group has an amplification curve page (selected first), the relative result page and the melt
 * curve page. There is no report group, and the navigation controller skips a group it cannot
 * find.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// The navigation groups of a relative quantification experiment: setup, run and analysis.
    /// </summary>
    public class RelativePageGroupProvider : PageGroupProviderBase
    {
        public RelativePageGroupProvider(PlateType plateType)
            : base(plateType)
        {
        }

        protected override List<PageGroup> CreatePageGroups()
        {
            PageGroup analysis = CreateGroup("ExperNav.Analysis", UIConsts.GroupName_Analysis);
            AddPage(analysis, UIConsts.Uri_Analysis_CtCurvePage, "ExperNav.Analysis.AmplificationCurve", null, true);
            AddPage(analysis, UIConsts.Uri_Analysis_RelativePage, "ExperNav.Analysis.Relative");
            AddPage(analysis, UIConsts.Uri_Analysis_MeltCurvePage, "ExperNav.Analysis.MeltCurve");

            // This order is the navigation order. GetPageGroups then marks the three analysis
            // pages as First, Middle and Last.
            return new List<PageGroup> { CreateSettingGroup(), this.CreateRunningGroup(), analysis };
        }
    }
}
