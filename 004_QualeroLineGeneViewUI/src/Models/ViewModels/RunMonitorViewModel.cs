/*
 * Bundles the two monitoring views for one experiment. The run record view needs the experiment
 * view model to raise its clear event, while the live readings view needs only the experiment.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.View.Models.Models;

    /// <summary>
    /// 运行监视: 运行信息与运行时信息.
    /// </summary>
    public class RunMonitorViewModel : ViewModelBase
    {
        public RunMonitorViewModel(ExperimentViewModel experimentViewModel)
        {
            this.RunInfoViewModel = new RunInfoViewModel(experimentViewModel);
            this.RuntimeInfoViewModel = new RuntimeInfoViewModel(experimentViewModel.Experiment);
        }

        public RunInfoViewModel RunInfoViewModel { get; private set; }

        public RuntimeInfoViewModel RuntimeInfoViewModel { get; private set; }
    }
}
