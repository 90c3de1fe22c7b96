/*
 * Runs a three-page experiment setup wizard (base info, plate settings, run method), with every
 * page sharing one ExperimentViewModel. Next and Previous step through the tabs. Closing without
 * saving asks whether to save first. isSave tells the caller that the user answered Yes on that
 * prompt. SetNewExperimentViewModel copies the wizard's edited values into another view model.
 */
using System.Windows;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Views;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for WizardSettingWindow.xaml
    /// </summary>
    public partial class WizardSettingWindow : Window
    {
        public Experiment _experiment { get; set; }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        /// <summary>
        /// Index of the visible tab, kept between 0 and 2 by hiding Next on the last page and
        /// Previous on the first.
        /// </summary>
        private int selectIndex = 0;

        public bool isSave = false;

        public WizardSettingWindow(Experiment exp)
        {
            InitializeComponent();
            // Opens centred on the application's main window.
            this.Owner = System.Windows.Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.CanMinimize;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.AnalysisSettingWindow_Closing);
            this.ExperimentViewModel = new ExperimentViewModel(exp);

            // A deep-cloned copy kept apart from the view model; the shown code only reads its
            // name for the close prompt.
            this._experiment = exp.DeepClone();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var basePage = new WizardBaseInfoPage(ExperimentViewModel);
            TabItem tiBase = new TabItem();
            tiBase.Content = basePage;
            ctrlTab.Items.Add(tiBase);

            var plate = new WizardPlateSettingPage(ExperimentViewModel);
            TabItem tipage = new TabItem();
            tipage.Content = plate;
            ctrlTab.Items.Add(tipage);

            var methodPage = new WizardRunMethodPage(ExperimentViewModel);
            TabItem tiMethod = new TabItem();
            tiMethod.Content = methodPage;
            ctrlTab.Items.Add(tiMethod);
            ctrlTab.SelectedIndex = selectIndex;
            btnPrevious.Visibility = Visibility.Collapsed;
            // Cleared on every load, so it only reflects a Yes answer given during this showing.
            isSave = false;
        }


        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            selectIndex++;
            ctrlTab.SelectedIndex = selectIndex;

            // Index 2 is the run method page, the last of the three tabs added in Window_Loaded.
            if (selectIndex == 2)
            {
                btnNext.Visibility = Visibility.Collapsed;
            }

            if (selectIndex > 0 && selectIndex <= 2)
            {
                btnPrevious.Visibility = Visibility.Visible;
            }
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            selectIndex--;
            ctrlTab.SelectedIndex = selectIndex;
            if (selectIndex == 0)
            {
                btnPrevious.Visibility = Visibility.Collapsed;
            }

            if (selectIndex < 2 && selectIndex >= 0)
            {
                btnNext.Visibility = Visibility.Visible;
            }
        }

        private void AnalysisSettingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The Save button or an earlier Yes already set DialogResult, so the window closes
            // without asking. After the Save button, isSave stays false.
            if (this.DialogResult == true)
            {
                return;
            }

            // Yes marks the experiment for saving and closes with DialogResult true. No closes
            // without setting isSave. Cancel keeps the window open.
            MsgBoxResult selected = MsgBox.ShowYesNoCancel(I18nHelper.GetMessage("ConfirmSaveBeforeCloseA", _experiment.Properties.Name));
            if (selected == MsgBoxResult.Yes)
            {
                this.isSave = true;
                this.DialogResult = true;
            }
            else if (selected == MsgBoxResult.Cancel)
            {
                e.Cancel = true;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// Copies the edited text fields, detectors, samples, pad wells, wells, cover temperature,
        /// tube volume and run stages into exper. Each collection is cleared and refilled in place,
        /// so exper keeps its own collection objects. Members not listed are left unchanged, and
        /// exper's sub view models must already exist.
        /// </summary>
        public void SetNewExperimentViewModel(ExperimentViewModel exper)
        {


            exper.BaseInfoViewModel.Comment = ExperimentViewModel.BaseInfoViewModel.Comment;
            exper.BaseInfoViewModel.ExperimentName = ExperimentViewModel.BaseInfoViewModel.ExperimentName;
            exper.BaseInfoViewModel.UserName = ExperimentViewModel.BaseInfoViewModel.UserName;
            exper.BaseInfoViewModel.Detectors.Clear();
            foreach (var detector in ExperimentViewModel.BaseInfoViewModel.Detectors)
            {
                exper.BaseInfoViewModel.Detectors.Add(detector);
            }

            exper.SampleInfoViewModel.Samples.Clear();
            foreach (var sample in ExperimentViewModel.SampleInfoViewModel.Samples)
            {
                exper.SampleInfoViewModel.Samples.Add(sample);
            }

            exper.PlateSettingViewModel.PadWells.Clear();
            foreach (var padWell in ExperimentViewModel.PlateSettingViewModel.PadWells)
            {
                exper.PlateSettingViewModel.PadWells.Add(padWell);
            }

            exper.PlateSettingViewModel.Wells.Clear();
            foreach (var well in ExperimentViewModel.PlateSettingViewModel.Wells)
            {
                exper.PlateSettingViewModel.Wells.Add(well);
            }

            exper.RunInitViewModel.CoverTemp = ExperimentViewModel.RunInitViewModel.CoverTemp;
            exper.RunInitViewModel.TubeVolume = ExperimentViewModel.RunInitViewModel.TubeVolume;

            exper.RunInitViewModel.RunStages.Clear();

            foreach (var stage in ExperimentViewModel.RunInitViewModel.RunStages)
            {
                exper.RunInitViewModel.RunStages.Add(stage);
            }
        }
    }
}
