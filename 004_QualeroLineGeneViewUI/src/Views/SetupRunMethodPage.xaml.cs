using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The run program page of the setup group: cover temperature and heating, reaction volume and the stages
    /// and steps of the program, edited in place.
    /// </summary>
    public partial class SetupRunMethodPage : PcrSubPageBase
    {
        public SetupRunMethodPage()
        {
            InitializeComponent();
        }

        public override bool RequireNavigateOut()
        {
            // Pending edits of the up-down boxes reach the steps before the program is written.
            Qualero.LineGene.View.UI.DispatcherHelper.DoEvents();
            return base.RequireNavigateOut();
        }

        protected override void OnMainPageSet(PcrDocument doc)
        {
            ExperimentViewModel evm = doc.ExperimentViewModel;
            // The control makes new stages and steps from the experiment, so it is set before
            // the stage list.
            ctrlRunStages.Experiment = evm.Experiment;
            ctrlRunStages.StageList = evm.RunMethodViewModel.RunStages;
            spRunInit.DataContext = evm.RunInitViewModel;
            evm.OnViewUpdated += ExperimentViewModel_OnViewUpdated;
            base.OnMainPageSet(doc);
        }

        /// <summary>
        /// The program is fixed while the experiment runs and once it has run.
        /// </summary>
        protected override void setEnable(PcrDocument doc)
        {
            base.setEnable(doc);
            bool editable = !doc.IsRunning && !doc.Experiment.HasResult();
            ctrlRunStages.IsEditable = editable;
            ctrlRunStages.IsEnabled = editable;
            spRunInit.IsEnabled = editable;
        }

        /// <summary>
        /// After an import the view models are rebuilt from the experiment; the stage list is
        /// shown again so the control registers its handlers on the new stages.
        /// </summary>
        private void ExperimentViewModel_OnViewUpdated(object sender, System.EventArgs e)
        {
            ctrlRunStages.StageList = MainPage.BaseDocument.ExperimentViewModel.RunMethodViewModel.RunStages;
        }
    }
}
