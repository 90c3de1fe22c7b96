/*
 * Gives a gene study one group, under the program-setting group name, holding only the page that
 * lists its experiments; that page starts selected. No plate type is passed to the base class, and
 * this provider builds only groups that don't read one.
 */
using System.Collections.Generic;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// The navigation of a gene study: the page listing its experiments.
    /// </summary>
    public class GeneStudyPageGroupProvider : PageGroupProviderBase
    {
        public GeneStudyPageGroupProvider()
            : base(null)
        {
        }

        protected override List<PageGroup> CreatePageGroups()
        {
            PageGroup setting = CreateGroup("ExperNav.GeneStudy", UIConsts.GroupName_ProgramSetting);
            AddPage(setting, UIConsts.Uri_GeneStudy_SetupPage, "ExperNav.GeneStudy.Experiments", null, true);
            return new List<PageGroup> { setting };
        }
    }
}
