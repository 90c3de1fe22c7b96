/*
 * Holds the plate setup screen's two views of the same wells: the row-by-row plate, and the
 * simple-mode rows built from it. Reload rebuilds both together from the experiment view model.
 * FireSetupOptionsImported passes the setup-imported notice on to any attached listeners.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System;
    using Qualero.LineGene.View.Models.Models;

    /// <summary>
    /// 板设置: 孔 (按行) 与简易模式下的孔.
    /// </summary>
    public class PlateSettingViewModel : ViewModelBase
    {
        private readonly ExperimentViewModel experimentViewModel;

        public PlateSettingViewModel(ExperimentViewModel experimentViewModel)
        {
            this.experimentViewModel = experimentViewModel;
            this.Reload();
        }

        /// <summary>
        /// 导入了设置, 孔已按实验重建.
        /// </summary>
        public event EventHandler OnSetupOptionsImported;

        public PlateViewModel Wells { get; private set; }

        public PadPlateViewModel PadWells { get; private set; }

        /// <summary>
        /// 按实验的板重建孔.
        /// </summary>
        internal void Reload()
        {
            this.Wells = new PlateViewModel(this.experimentViewModel);
            // This must follow the Wells assignment, because the simple-mode rows are built from
            // the new plate and share its well objects.
            this.PadWells = new PadPlateViewModel(this.Wells);
            // Both properties have private setters that raise nothing, so these calls are what
            // tell bindings the objects were replaced.
            this.OnPropertyChanged("Wells");
            this.OnPropertyChanged("PadWells");
        }

        internal void FireSetupOptionsImported()
        {
            // Does nothing when no handler is attached.
            if (this.OnSetupOptionsImported != null)
            {
                this.OnSetupOptionsImported(this, EventArgs.Empty);
            }
        }
    }
}
