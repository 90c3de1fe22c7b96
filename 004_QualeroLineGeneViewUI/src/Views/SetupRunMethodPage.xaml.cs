using System.ComponentModel;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The run program page of the setup group: cover temperature, reaction volume and the stages
    /// and steps of the program, edited in place.
    /// </summary>
    public partial class SetupRunMethodPage : UserControl, IPcrSubPage
    {
        private IPcrMainPage _MainPage;

        public SetupRunMethodPage()
        {
            InitializeComponent();
        }

        #region IPcrSubPage 成员

        public IPcrMainPage MainPage
        {
            get { return _MainPage; }
            set
            {
                _MainPage = value;
                if (_MainPage == null)
                {
                    return;
                }
                ExperimentViewModel evm = _MainPage.BaseDocument.ExperimentViewModel;
                // The control makes new stages and steps from the experiment, so it is set before
                // the stage list.
                ctrlRunStages.Experiment = evm.Experiment;
                ctrlRunStages.StageList = evm.RunMethodViewModel.RunStages;
                spRunInit.DataContext = evm.RunInitViewModel;
                _MainPage.BaseDocument.PropertyChanged += BaseDocument_PropertyChanged;
                evm.OnViewUpdated += ExperimentViewModel_OnViewUpdated;
                setEnable(_MainPage.BaseDocument);
            }
        }

        /// <summary>
        /// The document's RunMethodViewModel.
        /// </summary>
        public object Data_Context
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public void PageNavigated()
        {
            setEnable(MainPage.BaseDocument);
        }

        public bool RequireNavigateOut()
        {
            // Pending edits of the up-down boxes reach the steps before the program is written.
            Qualero.LineGene.View.UI.DispatcherHelper.DoEvents();
            MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();
            return true;
        }

        public bool RequireNavigateIn()
        {
            return true;
        }

        #endregion

        /// <summary>
        /// The program is fixed while the experiment runs and once it has run.
        /// </summary>
        private void setEnable(PcrDocument doc)
        {
            this.IsEnabled = doc.IsDocumentEditAble;
            bool editable = !doc.IsRunning && !doc.Experiment.HasResult();
            ctrlRunStages.IsEditable = editable;
            ctrlRunStages.IsEnabled = editable;
            spRunInit.IsEnabled = editable;
        }

        private void BaseDocument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRunning")
            {
                setEnable(sender as PcrDocument);
            }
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
