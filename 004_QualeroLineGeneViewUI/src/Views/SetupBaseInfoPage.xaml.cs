using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Windows;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The target page of the setup group: experiment name, user, comment and the experiment's
    /// targets (detectors), with a new target made through the target editor.
    /// </summary>
    public partial class SetupBaseInfoPage : UserControl, IPcrSubPage
    {
        private IPcrMainPage _MainPage;

        public SetupBaseInfoPage()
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
                _MainPage.BaseDocument.PropertyChanged += BaseDocument_PropertyChanged;
                setEnable(_MainPage.BaseDocument);
            }
        }

        /// <summary>
        /// The document's BaseInfoViewModel.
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
            // Edits reach the experiment before another page reads it.
            MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();
            return true;
        }

        public bool RequireNavigateIn()
        {
            return true;
        }

        #endregion

        private BaseInfoViewModel BaseInfo
        {
            get { return MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel; }
        }

        /// <summary>
        /// Targets are fixed while the experiment runs or once it has results.
        /// </summary>
        private void setEnable(PcrDocument doc)
        {
            this.IsEnabled = doc.IsDocumentEditAble;
            btnNewTarget.IsEnabled = !doc.IsRunning && !doc.Experiment.HasResult();
        }

        private void BaseDocument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRunning")
            {
                setEnable(sender as PcrDocument);
            }
        }

        /// <summary>
        /// The editor starts with the experiment's targets plus a new one; on OK the new target
        /// joins the experiment, one entry for each of its assays.
        /// </summary>
        private void btnNewTarget_Click(object sender, RoutedEventArgs e)
        {
            Experiment experiment = MainPage.BaseDocument.Experiment;
            TargetLibraryEditor editor = new TargetLibraryEditor(experiment.Properties.ExperimentType, experiment.Plate.PlateType);
            editor.Detectors.Clear();
            foreach (Detector detector in experiment.Detectors)
            {
                editor.Detectors.Add(detector);
            }
            editor.CurrentDetector = editor.CreateDetector();
            editor.Detectors.Add(editor.CurrentDetector);
            var window = new TargetEditWindow();
            window.Owner = Application.Current.MainWindow;
            window.TargetLibraryEditor = editor;
            if (window.ShowDialog() == true)
            {
                DetectorViewModel newDvm = new DetectorViewModel(editor.CurrentDetector);
                int index = 0;
                foreach (Assay assay in editor.CurrentDetector.Assays)
                {
                    DetectorDisplayViewModels dvm = new DetectorDisplayViewModels(experiment.GetPlateUsedDyes().ToList(), newDvm, assay);
                    dvm.Index = index++;
                    BaseInfo.Detectors.Add(dvm);
                }
                MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();
            }
        }
    }
}
