/*
 * Edits the program's pre-run settings: cover temperature, cover heating and reaction volume. Each
 * setter writes straight to the experiment's program and raises a change notice. The stage list is
 * not built here; it is the same collection object owned by the run method view model.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.ObjectModel;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 运行前的设置: 热盖温度与是否加热、反应体积与程序的阶段 (与 RunMethodViewModel 是同一列表).
    /// </summary>
    public class RunInitViewModel : ViewModelBase
    {
        private readonly Experiment experiment;

        public RunInitViewModel(Experiment experiment, RunMethodViewModel runMethod)
        {
            this.experiment = experiment;
            // The list is shared, not copied. Stages added or removed through this view go through
            // RunMethodViewModel's change handler into the program.
            this.RunStages = runMethod.RunStages;
        }

        /// <summary>
        /// The value is stored as given, with no range check.
        /// </summary>
        public double CoverTemp
        {
            get { return this.experiment.Program.CoverTemp; }
            set
            {
                this.experiment.Program.CoverTemp = value;
                this.OnPropertyChanged("CoverTemp");
            }
        }

        /// <summary>
        /// 热盖加热.
        /// </summary>
        public bool IsCoverEnabled
        {
            get { return this.experiment.Program.IsCoverEnabled; }
            set
            {
                this.experiment.Program.IsCoverEnabled = value;
                this.OnPropertyChanged("IsCoverEnabled");
            }
        }

        public double TubeVolume
        {
            get { return this.experiment.Program.TubeVolume; }
            set
            {
                this.experiment.Program.TubeVolume = value;
                this.OnPropertyChanged("TubeVolume");
            }
        }

        public ObservableCollection<RunStageViewModel> RunStages { get; private set; }
    }
}
