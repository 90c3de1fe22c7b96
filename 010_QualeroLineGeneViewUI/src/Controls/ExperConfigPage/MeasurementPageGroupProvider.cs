using System.Collections.Generic;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls.ExperConfigPage
{
    /// <summary>
    /// The navigation groups of a measurement (calibration) experiment: its plate and program,
    /// and the run. It has no analysis.
    /// </summary>
    public class MeasurementPageGroupProvider : PageGroupProviderBase
    {
        public MeasurementPageGroupProvider(PlateType plateType)
            : base(plateType)
        {
        }

        protected override List<PageGroup> CreatePageGroups()
        {
            PageGroup setting = CreateGroup("ExperNav.Setup", UIConsts.GroupName_ProgramSetting);
            AddPage(setting, UIConsts.Uri_Setup_PlateSettingPage, "ExperNav.Setup.Plate", typeof(PlateSettingViewModel), true);
            AddPage(setting, UIConsts.Uri_Setup_RunMethodPage, "ExperNav.Setup.Program", typeof(RunMethodViewModel));

            return new List<PageGroup> { setting, this.CreateRunningGroup() };
        }
    }
}
