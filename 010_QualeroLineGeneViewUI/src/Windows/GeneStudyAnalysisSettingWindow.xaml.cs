/*
 * Edits the relative-quantification settings stored in a study's RqSetting: the algorithm, the
 * endogenous-control detectors, the reference sample, and either a confidence level or a number of
 * standard deviations. Assigning StudyInfoViewModel fills every control from RqSetting, so it must
 * be set before the window is shown. The detector list holds copies of the experiment's detectors,
 * so ticking boxes changes only those copies until Save writes the ticked names back. If the
 * window is closed without Save and the controls differ from RqSetting, the user must confirm
 * discarding the changes.
 */
using Microsoft.Windows.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
    public partial class GeneStudyAnalysisSettingWindow : System.Windows.Window
    {
        private Models.ViewModels.GeneStudyInfoViewModel _studyInfoViewModel = null;
        public Models.ViewModels.GeneStudyInfoViewModel StudyInfoViewModel
        {
            get { return _studyInfoViewModel; }
            // The setter reloads every control, and InitializeSetting dereferences the new value,
            // so assigning null fails there.
            set { _studyInfoViewModel = value; InitializeSetting(); }
        }

        private void InitializeSetting()
        {
            Qualero.LineGene.Models.RqAnalysisSetting rqSetting = _studyInfoViewModel.StudyInfo.RqSetting;
            // Any algorithm other than StandardCurve is shown by checking radDeltDeltCt.
            if (rqSetting.Algorithm == Qualero.LineGene.Models.RqAnalysisAlgorithm.StandardCurve)
            {
                radStandardCurve.IsChecked = true;
                radDeltDeltCt.IsChecked = false;
            }
            else
            {
                radStandardCurve.IsChecked = false;
                radDeltDeltCt.IsChecked = true;
            }

            List<Qualero.LineGene.Models.Detector> detectors = new List<Qualero.LineGene.Models.Detector>();
            foreach (Qualero.LineGene.Models.Detector detector in _studyInfoViewModel.StudyInfo.MergedExperiment.Detectors)
            {
                bool isEndogenousControl = rqSetting.IsEndogenousControl(detector.Name);
                // Each copy carries only the name and the control flag, so the checkbox list edits
                // these copies and never the experiment's own detectors.
                detectors.Add(new Qualero.LineGene.Models.Detector() { Name = detector.Name, IsEndogenousControl = isEndogenousControl });
            }
            chkEndogenousControls.ItemsSource = detectors;

            List<Models.ViewModels.SampleSelectViewModel> samples = new List<Models.ViewModels.SampleSelectViewModel>();
            foreach (Qualero.LineGene.Models.Sample sample in _studyInfoViewModel.StudyInfo.MergedExperiment.Samples)
            {
                samples.Add(new Models.ViewModels.SampleSelectViewModel(new Models.ViewModels.SampleViewModel(sample)));
            }
            cmbReferenceSample.ItemsSource = samples;
            // The reference sample is selected by its id; if no item's value matches, the combo
            // box shows no selection.
            cmbReferenceSample.SelectedValue = rqSetting.ReferenceSampleId;

            // Both lists are fixed choices, and both combo boxes start disabled; only the one that
            // matches the saved mode is enabled below.
            cmbConfidenceLevel.ItemsSource = new List<double> { 95, 97, 99, 99.5, 99.7, 99.9 };
            cmbConfidenceLevel.IsEnabled = false;
            cmbStandardDeviations.ItemsSource = new List<byte> { 1, 2, 3 };
            cmbStandardDeviations.IsEnabled = false;
            // The confidence level is tested first, so it wins if both values are positive; if
            // neither is positive, no radio button is checked here and both combo boxes stay
            // disabled.
            if (rqSetting.ConfidenceLevel > 0)
            {
                rdoConfidenceLevel.IsChecked = true;
                cmbConfidenceLevel.IsEnabled = true;
                cmbConfidenceLevel.SelectedValue = rqSetting.ConfidenceLevel;
            }
            else if (rqSetting.StandardDeviations > 0)
            {
                rdoStandardDeviations.IsChecked = true;
                cmbStandardDeviations.IsEnabled = true;
                cmbStandardDeviations.SelectedValue = rqSetting.StandardDeviations;
            }
        }
        /// <summary>
        /// Set by Save before the window closes so that the closing handler skips the change check.
        /// </summary>
        bool isUserCancel = false;

        public GeneStudyAnalysisSettingWindow()
        {
            InitializeComponent();
            this.Closing += new CancelEventHandler(GeneStudyAnalysisSettingWindow_Closing);

        }

        #region Save
        private void saveRelativeSetting()
        {
            Qualero.LineGene.Models.RqAnalysisSetting rqSetting = _studyInfoViewModel.StudyInfo.RqSetting;

            rqSetting.Algorithm = getRelativeAlgorithm();
            rqSetting.ReferenceSampleId = (string)cmbReferenceSample.SelectedValue;
            rqSetting.EndogenousControlDetectors = GetRqCheckedDetectorNames();
            // Only the chosen mode is kept and the other is zeroed, which matches
            // InitializeSetting reading the first positive value; if neither radio button is
            // checked, both stored values stay as they were.
            if (rdoConfidenceLevel.IsChecked ?? false)
            {
                // The cast holds because the items are the doubles from the List<double>; the byte
                // cast for standard deviations likewise relies on the List<byte>.
                rqSetting.ConfidenceLevel = (double)cmbConfidenceLevel.SelectedValue;
                rqSetting.StandardDeviations = 0;
            }
            else if (rdoStandardDeviations.IsChecked ?? false)
            {
                rqSetting.ConfidenceLevel = 0;
                rqSetting.StandardDeviations = (byte)cmbStandardDeviations.SelectedValue;
            }
        }
        private bool isRelativeSettingChanged()
        {
            Qualero.LineGene.Models.RqAnalysisSetting rqSetting = _studyInfoViewModel.StudyInfo.RqSetting;

            if (this.getRelativeAlgorithm() != rqSetting.Algorithm)
                return true;

            if ((string)cmbReferenceSample.SelectedValue != rqSetting.ReferenceSampleId)
                return true;

            if (!Qualero.LineGene.Commons.ArrayHelper.AreEqual(this.GetRqCheckedDetectorNames(), rqSetting.EndogenousControlDetectors))
                return true;

            if (rdoConfidenceLevel.IsChecked ?? false)
            {
                // double.Equals(object) is true only for a boxed double with the same value, so an
                // empty selection (null) counts as a change.
                if (!rqSetting.ConfidenceLevel.Equals(cmbConfidenceLevel.SelectedValue))
                    return true;
            }
            else if (rdoStandardDeviations.IsChecked ?? false)
            {
                // byte.Equals(object) needs a boxed byte, which the List<byte> items supply.
                if (!rqSetting.StandardDeviations.Equals(cmbStandardDeviations.SelectedValue))
                    return true;
            }

            return false;
        }
        private string[] GetRqCheckedDetectorNames()
        {
            // The cast depends on ItemsSource being the List<Detector> assigned in
            // InitializeSetting.
            List<Qualero.LineGene.Models.Detector> detectors = (List<Qualero.LineGene.Models.Detector>)this.chkEndogenousControls.ItemsSource;

            return (from x in detectors where x.IsEndogenousControl select x.Name).ToArray();
        }
        private Qualero.LineGene.Models.RqAnalysisAlgorithm getRelativeAlgorithm()
        {
            // An unchecked or indeterminate radDeltDeltCt button is read as StandardCurve.
            if (radDeltDeltCt.IsChecked ?? false)
            {
                return Qualero.LineGene.Models.RqAnalysisAlgorithm.DeltDeltCt;
            }
            else
            {
                return Qualero.LineGene.Models.RqAnalysisAlgorithm.StandardCurve;
            }
        }
        private void saveSettings()
        {
            this.saveRelativeSetting();
        }
        private bool settingChanged()
        {
            if (this.isRelativeSettingChanged())
            {
                return true;
            }

            return false;
        }


        #endregion

        /// <summary>
        /// Answering Yes closes without saving; any other answer keeps the window open.
        /// </summary>
        private void GeneStudyAnalysisSettingWindow_Closing(object sender, CancelEventArgs e)
        {
            // After Save, isUserCancel is true, so a save-triggered close never prompts.
            if (!isUserCancel && settingChanged())
            {
                MsgBoxResult r = MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("GeneStudyAnalysisSettingWindow.SettingHasChangedSureToExitWithOutSave"));
                if (r == MsgBoxResult.Yes)
                {
                    // Marks the dialog as not accepted so the caller sees a discard.
                    this.DialogResult = false;
                }
                else
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult, because setting DialogResult closes the window and raises
            // Closing, which reads this flag.
            this.isUserCancel = true;
            this.saveSettings();
            this.DialogResult = true;
        }

        private void rdoConfidenceLevel_Click(object sender, RoutedEventArgs e)
        {
            cmbConfidenceLevel.IsEnabled = true;
            cmbStandardDeviations.IsEnabled = false;
            // Choosing this mode with nothing selected picks the first entry (95), so Save always
            // has a value to cast.
            if (cmbConfidenceLevel.SelectedIndex == -1)
                cmbConfidenceLevel.SelectedIndex = 0;
        }

        private void rdoStandardDeviations_Click(object sender, RoutedEventArgs e)
        {
            cmbConfidenceLevel.IsEnabled = false;
            cmbStandardDeviations.IsEnabled = true;
            // Likewise, the first entry (1) is picked so the byte cast in Save has a value.
            if (cmbStandardDeviations.SelectedIndex == -1)
                cmbStandardDeviations.SelectedIndex = 0;
        }

    }
}
