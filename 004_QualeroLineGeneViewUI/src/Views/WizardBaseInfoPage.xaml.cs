using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The first page of the experiment wizard: edits the base information of the wizard's
    /// experiment view model and lists its targets.
    /// </summary>
    public partial class WizardBaseInfoPage : UserControl
    {
        public WizardBaseInfoPage(ExperimentViewModel experimentViewModel)
        {
            InitializeComponent();
            ExperimentViewModel = experimentViewModel;
            DataContext = experimentViewModel.BaseInfoViewModel;
            txbExperimentType.Text = experimentViewModel.Experiment.Properties.ExperimentType.GetEnumText();
        }

        public ExperimentViewModel ExperimentViewModel { get; private set; }
    }
}
