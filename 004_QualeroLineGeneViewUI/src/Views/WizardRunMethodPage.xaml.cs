using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The last page of the experiment wizard: the run settings and the run program of the
    /// wizard's experiment view model, edited in the run stage editor.
    /// </summary>
    public partial class WizardRunMethodPage : UserControl
    {
        public WizardRunMethodPage(ExperimentViewModel experimentViewModel)
        {
            InitializeComponent();
            ExperimentViewModel = experimentViewModel;
            DataContext = experimentViewModel.RunInitViewModel;
            ctrlRunStages.Experiment = experimentViewModel.Experiment;
            ctrlRunStages.StageList = experimentViewModel.RunInitViewModel.RunStages;
        }

        public ExperimentViewModel ExperimentViewModel { get; private set; }
    }
}
