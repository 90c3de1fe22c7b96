using System;
using System.Collections.Generic;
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
    /// The target page of the setup group: experiment name, user, comment, the passive reference dye
    /// and the experiment's targets (detectors): a new or a selected target edited in the target
    /// editor, targets deleted, and targets taken from the target library.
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
            btnEditTarget.IsEnabled = btnDeleteTarget.IsEnabled = btnTargetLibrary.IsEnabled = btnNewTarget.IsEnabled;
        }

        /// <summary>
        /// The passive reference dyes offered follow the experiment's run state.
        /// </summary>
        public override void PageNavigated()
        {
            cmbPassiveReferenceDye.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
            base.PageNavigated();
        }

        /// <summary>
        /// A target editor over the experiment's targets.
        /// </summary>
        private TargetLibraryEditor createTargetEditor()
        {
            Experiment experiment = MainPage.BaseDocument.Experiment;
            TargetLibraryEditor editor = new TargetLibraryEditor(experiment.Properties.ExperimentType, experiment.Plate.PlateType);
            editor.Detectors.Clear();
            foreach (Detector detector in experiment.Detectors)
            {
                editor.Detectors.Add(detector);
            }
            return editor;
        }

        /// <summary>
        /// The editor starts with the experiment's targets plus a new one; on OK the new target
        /// joins the experiment, one entry for each of its assays.
        /// </summary>
        private void btnNewTarget_Click(object sender, RoutedEventArgs e)
        {
            Experiment experiment = MainPage.BaseDocument.Experiment;
            TargetLibraryEditor editor = createTargetEditor();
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

        /// <summary>
        /// The target of the selected row is edited in place (the wells keep it); on OK a channel
        /// taken off it leaves the wells and its rows are shown again. Any other close restores its
        /// assays as copies, in their order, and the wells' tasks are moved onto them.
        /// </summary>
        private void btnEditTarget_Click(object sender, RoutedEventArgs e)
        {
            DetectorDisplayViewModels selected = dgDetectors.SelectedItem as DetectorDisplayViewModels;
            if (selected == null)
            {
                return;
            }
            Detector detector = selected.Detector;
            List<Assay> assays = detector.Assays.ToList();
            ExperimentViewModel evm = MainPage.BaseDocument.ExperimentViewModel;
            TargetLibraryEditor editor = createTargetEditor();
            editor.CurrentDetector = detector;
            var window = new TargetEditWindow();
            window.Owner = Application.Current.MainWindow;
            window.TargetLibraryEditor = editor;
            if (window.ShowDialog() == true)
            {
                removeWellTargets(evm, x => assays.Contains(x.Assay) && !detector.Assays.Contains(x.Assay));
                BaseInfo.Detectors.Reload();
                evm.OnContentChanged();
            }
            else
            {
                foreach (AssayTask task in evm.Experiment.Plate.Wells.SelectMany(x => x.FindAssayTasks(t => assays.Contains(t.Assay))))
                {
                    task.Assay = detector.Assays[assays.IndexOf(task.Assay)];
                }
                evm.UpdateView();
            }
        }

        /// <summary>
        /// Deletes the targets of the selected rows from the experiment and from the wells.
        /// </summary>
        private void btnDeleteTarget_Click(object sender, RoutedEventArgs e)
        {
            var detectors = dgDetectors.SelectedItems.OfType<DetectorDisplayViewModels>().Select(x => x.Detector).Distinct().ToList();
            ExperimentViewModel evm = MainPage.BaseDocument.ExperimentViewModel;
            removeWellTargets(evm, x => detectors.Contains(x.Assay.Detector));
            foreach (Detector detector in detectors)
            {
                evm.Experiment.Detectors.Remove(detector);
            }
            BaseInfo.Detectors.Reload();
            evm.OnContentChanged();
        }

        /// <summary>
        /// Takes the matching targets off the wells (the wells' tasks follow them).
        /// </summary>
        private static void removeWellTargets(ExperimentViewModel evm, Func<TargetSelectViewModel, bool> predicate)
        {
            foreach (WellViewModel well in evm.PlateSettingViewModel.Wells.SelectMany(x => x.RowWells))
            {
                foreach (TargetSelectViewModel target in well.Targets.Where(predicate).ToList())
                {
                    well.Targets.Remove(target);
                }
            }
        }

        /// <summary>
        /// The targets selected in the target library of the experiment's type join the experiment
        /// as copies; a name the experiment already has is not taken again.
        /// </summary>
        private void btnTargetLibrary_Click(object sender, RoutedEventArgs e)
        {
            Experiment experiment = MainPage.BaseDocument.Experiment;
            TargetLibraryWindow window = new TargetLibraryWindow();
            window.TargetLibraryEditor = new TargetLibraryEditor(experiment.Properties.ExperimentType, experiment.Plate.PlateType);
            if (window.ShowDialog() == true)
            {
                foreach (Detector detector in window.SelectedDetectors.Distinct().Where(x => !experiment.Detectors.Any(d => d.Name == x.Name)))
                {
                    experiment.Detectors.Add(detector.DeepClone());
                }
                BaseInfo.Detectors.Reload();
                MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();
            }
        }
    }
}
