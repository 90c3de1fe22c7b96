/*
 * Edits the relative quantification part of an experiment's analysis setting through the controls
 * of this tab. Initialize fills the controls from Experiment.Analysis.Setting.RqSetting, IsChanged
 * compares the controls with that setting, ValidateBeforeSave checks that a reference sample and
 * an endogenous control are chosen, and AcceptChange writes the controls back. Between these calls
 * the controls hold all edit state, so Initialize has to run first: the endogenous-control list is
 * read back by casting the check list's ItemsSource to List<Detector>. The error range is kept
 * either as a confidence level or as a number of standard deviations, and the helper for the range
 * that is not chosen returns 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The relative quantification setting tab: the method, the reference sample, the endogenous
    /// controls and the error range of the RQ.
    /// </summary>
    public partial class RqAnalysisSettingControl : UserControl, IAnalysisSettingControl
    {
        public RqAnalysisSettingControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Must be set before Initialize, IsChanged or AcceptChange, which reach the setting
        /// through it.
        /// </summary>
        public Experiment Experiment { get; set; }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.CT; }
        }

        private RqAnalysisSetting Setting
        {
            get { return this.Experiment.Analysis.Setting.RqSetting; }
        }

        /// <summary>
        /// Fills the tab from the setting; the endogenous controls are ticked on copies of the
        /// detectors, so the experiment's detectors change only on AcceptChange.
        /// </summary>
        public void Initialize()
        {
            RqAnalysisSetting setting = this.Setting;
            // Any algorithm other than DeltaDeltaCt ticks the standard curve button, which
            // algorithm() then reads back as StandardCurve.
            this.radDeltaDeltaCt.IsChecked = setting.Algorithm == RqAnalysisAlgorithm.DeltaDeltaCt;
            this.radStandardCurve.IsChecked = setting.Algorithm != RqAnalysisAlgorithm.DeltaDeltaCt;
            // The items are rebuilt from the experiment's samples on each call; IsChanged and
            // AcceptChange cast the selected value back to a string to compare and store it as
            // ReferenceSampleId.
            this.cmbReferenceSample.ItemsSource = this.Experiment.Samples.Select(s => new SampleSelectViewModel(new SampleViewModel(s))).ToList();
            this.cmbReferenceSample.SelectedValue = setting.ReferenceSampleId;
            // Only detectors used on the plate are listed, so an endogenous control that names a
            // detector no longer on the plate is dropped by the next AcceptChange.
            this.chkEndogenousControls.ItemsSource = this.Experiment.Plate.GetUsedDetectors()
                .Select(d => new Detector { Name = d.Name, IsEndogenousControl = setting.IsEndogenousControl(d.Name) })
                .ToList();
            this.cmbConfidenceLevel.ItemsSource = new List<double> { 95, 97, 99, 99.5, 99.7, 99.9 };
            this.cmbStandardDeviations.ItemsSource = new List<byte> { 1, 2, 3 };
            // A level of 0 or below means the range is given in standard deviations; for example a
            // stored level of 99 ticks the level button and selects 99, while a stored level of 0
            // ticks the deviations button and leaves the level box empty.
            this.rdoConfidenceLevel.IsChecked = setting.ConfidenceLevel > 0;
            this.rdoStandardDeviations.IsChecked = setting.ConfidenceLevel <= 0;
            this.cmbConfidenceLevel.SelectedValue = setting.ConfidenceLevel > 0 ? (object)setting.ConfidenceLevel : null;
            // A stored count of 0 is shown as 1 in the deviations box.
            this.cmbStandardDeviations.SelectedValue = setting.StandardDeviations > 0 ? setting.StandardDeviations : (byte)1;
            // Enables only the box of the chosen range and gives it its first item when nothing
            // got selected; for example a stored level of 98, which is not in the list, ends up as
            // 95.
            this.rdoErrorRange_Click(this, null);
        }

        public bool IsChanged()
        {
            RqAnalysisSetting setting = this.Setting;
            // A null EndogenousControlDetectors is compared as an empty list, so a setting with
            // none stored and nothing ticked reads as unchanged.
            return this.algorithm() != setting.Algorithm
                || (string)this.cmbReferenceSample.SelectedValue != setting.ReferenceSampleId
                || !ArrayHelper.AreEqual(this.endogenousControls(), setting.EndogenousControlDetectors ?? new string[0])
                || this.confidenceLevel() != setting.ConfidenceLevel
                || this.standardDeviations() != setting.StandardDeviations;
        }

        public void AcceptChange()
        {
            RqAnalysisSetting setting = this.Setting;
            setting.Algorithm = this.algorithm();
            setting.ReferenceSampleId = (string)this.cmbReferenceSample.SelectedValue;
            // The reference sample id is also handed to the experiment itself, besides being
            // stored in the setting.
            this.Experiment.SetReferenceSampleId(setting.ReferenceSampleId);
            // Only the ticked names are stored; the Detector copies built in Initialize are not
            // kept.
            setting.EndogenousControlDetectors = this.endogenousControls();
            // The helpers return 0 for a range whose button is not ticked, so the stored value of
            // the other range is overwritten with 0.
            setting.ConfidenceLevel = this.confidenceLevel();
            setting.StandardDeviations = this.standardDeviations();
        }

        /// <summary>
        /// A reference sample and at least one endogenous control are needed.
        /// </summary>
        public bool ValidateBeforeSave()
        {
            if (this.cmbReferenceSample.SelectedValue == null)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("RqAnalysisSettingControl.SelectReferenceSample"));
                return false;
            }
            // Counts ticks on the Detector copies, so it needs the list built by Initialize.
            if (this.endogenousControls().Length == 0)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("RqAnalysisSettingControl.SelectEndogenousControl"));
                return false;
            }
            return true;
        }

        private RqAnalysisAlgorithm algorithm()
        {
            // An unticked or undetermined DeltaDeltaCt button counts as StandardCurve.
            return this.radDeltaDeltaCt.IsChecked.GetValueOrDefault() ? RqAnalysisAlgorithm.DeltaDeltaCt : RqAnalysisAlgorithm.StandardCurve;
        }

        private string[] endogenousControls()
        {
            return ((List<Detector>)this.chkEndogenousControls.ItemsSource).Where(x => x.IsEndogenousControl).Select(x => x.Name).ToArray();
        }

        private double confidenceLevel()
        {
            // Returns 0 when the level button is not ticked or no level is selected; 0 is also the
            // value Initialize reads as a deviations range.
            return this.rdoConfidenceLevel.IsChecked.GetValueOrDefault() && this.cmbConfidenceLevel.SelectedValue != null
                ? (double)this.cmbConfidenceLevel.SelectedValue : 0;
        }

        private byte standardDeviations()
        {
            // The unboxing cast to byte matches the List<byte> items set in Initialize; returns 0
            // when the deviations button is not ticked or nothing is selected.
            return this.rdoStandardDeviations.IsChecked.GetValueOrDefault() && this.cmbStandardDeviations.SelectedValue != null
                ? (byte)this.cmbStandardDeviations.SelectedValue : (byte)0;
        }

        /// <summary>
        /// Only the box of the chosen error range can be changed; it gets a value when it has none.
        /// </summary>
        private void rdoErrorRange_Click(object sender, RoutedEventArgs e)
        {
            // Initialize calls this with a null event argument; neither sender nor e is read.
            bool byConfidence = this.rdoConfidenceLevel.IsChecked.GetValueOrDefault();
            this.cmbConfidenceLevel.IsEnabled = byConfidence;
            this.cmbStandardDeviations.IsEnabled = !byConfidence;
            ComboBox box = byConfidence ? this.cmbConfidenceLevel : this.cmbStandardDeviations;
            if (box.SelectedIndex == -1)
                box.SelectedIndex = 0;
        }
    }
}
