/*
 * Lets the user view and edit an Experiment's melt analysis settings. After Experiment is set,
 * Initialize must run first: it wraps each assay setting in a view model, puts that one list
 * behind dgAssays, melt_dgAssays and gridAssays, fills the stage choices, and sets the algorithm
 * toggle that decides whether dgAssays01 or dgAssays02 is shown. IsChanged compares the controls
 * and view models with the stored setting, and AcceptChange writes them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models;
using LineGene.Common;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// MeltAnalysisSettingControl.xaml 的交互逻辑
    /// </summary>
    public partial class MeltAnalysisSettingControl : System.Windows.Controls.UserControl, IAnalysisSettingControl
    {
        public MeltAnalysisSettingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps exactly one grid visible. If the toggle is unchecked, dgAssays01 is shown; if it
        /// is checked or null, dgAssays02 is shown.
        /// </summary>
        private void cmbMeltAlgorithm_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (cmbMeltAlgorithm.IsChecked == false)
            {
                dgAssays02.Visibility = Visibility.Collapsed;
                dgAssays01.Visibility = Visibility.Visible;
            }
            else
            {
                dgAssays02.Visibility = Visibility.Visible;
                dgAssays01.Visibility = Visibility.Collapsed;
            }
        }

        public Experiment Experiment { get; set; }

        /// <summary>
        /// Requires Experiment to be set and to have at least one assay setting, because First
        /// throws on an empty sequence.
        /// </summary>
        public void Initialize()
        {
            var setting = Experiment.Analysis.Setting.MeltSetting;
            dgAssays.ItemsSource = setting.AssaySettings
                .Select(x => new MeltAssayAnalysisSettingViewModel(x))
                .ToList();

            // Both grids share the same list object, so they show and edit the same view model
            // instances.
            melt_dgAssays.ItemsSource = dgAssays.ItemsSource;

            gridAssays.DataContext = dgAssays.ItemsSource;

            // The checkbox reflects only the first assay's Used flag.
            chkUseAdvanceFitting.IsChecked = setting.AssaySettings.First().Used;

            var stageIndexes = Experiment.GetCanAnalyzedMeltStageIndexes();
            var usedStages = new List<KeyValuePair<short, string>>();
            foreach (var stageIndex in stageIndexes)
            {
                // The key is the stage index, and the label is one-based, so stage index 0 is
                // shown as the RunStage text followed by 1.
                usedStages.Add(new KeyValuePair<short, string>((short)stageIndex, I18nHelper.GetMessage("AnalysisSettingWindow.RunStage") + " " + (stageIndex + 1)));
            }
            cmbUsedStageIndexes.ItemsSource = usedStages;
            // The value is cast to short so it has the same type as the short keys.
            cmbUsedStageIndexes.SelectedValue = (short)setting.UsedStageIndex;

            // Any nonzero MeltAlgorithm checks the toggle, and 0 leaves it unchecked.
            cmbMeltAlgorithm.IsChecked = setting.MeltAlgorithm == 0 ? false : true;
            // Only the unused grid is collapsed here, and the other keeps its XAML visibility.
            if (cmbMeltAlgorithm.IsChecked == false)
            {
                dgAssays02.Visibility = Visibility.Collapsed;
            }
            else
            {
                dgAssays01.Visibility = Visibility.Collapsed;
            }

            // The checkbox is always hidden, but AcceptChange still copies its state into every
            // assay's Used.
            chkUseAdvanceFitting.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true at the first difference it finds, checking advance fitting, then stage,
        /// then algorithm, then each assay view model. A stage must be selected, because the cast
        /// unboxes SelectedValue.
        /// </summary>
        public bool IsChanged()
        {
            if (Experiment.Analysis.Setting.MeltSetting.AssaySettings[0].Used != chkUseAdvanceFitting.IsChecked.GetValueOrDefault())
                return true;
            else if ((short)cmbUsedStageIndexes.SelectedValue != Experiment.Analysis.Setting.MeltSetting.UsedStageIndex)
                return true;
            else
            {
                // Convert.ToBoolean turns a null toggle into false, so it maps to mode 0.
                var meltAlgorithmMode = Convert.ToBoolean(cmbMeltAlgorithm.IsChecked) ? (short)1 : (short)0;
                if (meltAlgorithmMode != Experiment.Analysis.Setting.MeltSetting.MeltAlgorithm)
                    return true;

                var settings = (List<MeltAssayAnalysisSettingViewModel>)dgAssays.ItemsSource;
                foreach (var setting in settings)
                {
                    if (setting.IsChanged())
                        return true;
                }

                var settings2 = (List<MeltAssayAnalysisSettingViewModel>)melt_dgAssays.ItemsSource;
                foreach (var setting in settings2)
                {
                    if (setting.IsChanged())
                        return true;
                }

                return false;
            }
        }

        public void AcceptChange()
        {
            // Every assay is given the checkbox's Used value before its own AcceptChange commits
            // it.
            var usedValid = chkUseAdvanceFitting.IsChecked.GetValueOrDefault();
            var settings = (List<MeltAssayAnalysisSettingViewModel>)dgAssays.ItemsSource;
            foreach (var setting in settings)
            {
                setting.Used = usedValid;
                setting.AcceptChange();
            }
            var settings2 = (List<MeltAssayAnalysisSettingViewModel>)melt_dgAssays.ItemsSource;
            foreach (var setting in settings2)
            {
                setting.AcceptChange();
            }

            // Uses the same mapping as IsChanged, so a save followed by IsChanged reports no
            // change for these two fields.
            Experiment.Analysis.Setting.MeltSetting.UsedStageIndex = (short)cmbUsedStageIndexes.SelectedValue;
            Experiment.Analysis.Setting.MeltSetting.MeltAlgorithm = Convert.ToBoolean(cmbMeltAlgorithm.IsChecked) ? (short)1 : (short)0;
        }

        /// <summary>
        /// Always accepts, since there is no validation.
        /// </summary>
        public bool ValidateBeforeSave()
        {
            return true;
        }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.Melt; }
        }

        /// <summary>
        /// Checking the box selects the first assay row in dgAssays.
        /// </summary>
        private void chkUseAdvanceFitting_Checked(object sender, RoutedEventArgs e)
        {
            var assaySettings = (List<MeltAssayAnalysisSettingViewModel>)dgAssays.ItemsSource;
            dgAssays.SelectedItem = assaySettings.First();
        }
    }
}
