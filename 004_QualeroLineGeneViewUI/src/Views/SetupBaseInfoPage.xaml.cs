using System.Linq;
using System.Windows;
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
    public partial class SetupBaseInfoPage : PcrSubPageBase
    {
        public SetupBaseInfoPage()
        {
            InitializeComponent();
        }

        private BaseInfoViewModel BaseInfo
        {
            get { return MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel; }
        }

        /// <summary>
        /// Targets are fixed while the experiment runs or once it has results.
        /// </summary>
        protected override void setEnable(PcrDocument doc)
        {
            base.setEnable(doc);
            btnNewTarget.IsEnabled = !doc.IsRunning && !doc.Experiment.HasResult();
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
