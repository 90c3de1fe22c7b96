/*
 * Edits the Ct analysis settings of an experiment in a WPF control: the Ct algorithm, run stages,
 * quantification curve algorithm, S-curve and passive reference options, and per-detector
 * threshold and baseline values. Initialize wraps the experiment's CtSetting in a
 * CtAnalysisSettingViewModel, fills the combo boxes and detector grid, and makes the first
 * detector current. Grid selection changes the current detector, and the checkbox and value
 * handlers write into it, or into every detector while chkAllTarget is ticked. IsChanged compares
 * the controls with the view model, and AcceptChange copies them back and calls Save; Initialize
 * must run before any of these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.View.Models.ViewModels.Analysis;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.View.Commons.Service;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// CtAnalysisSettingControl.xaml 的交互逻辑
    /// </summary>
    public partial class CtAnalysisSettingControl : UserControl, IAnalysisSettingControl
    {
        /// <summary>
        /// Raised on every algorithm selection change with the newly selected CtAnalysisAlgInfo,
        /// which is null when the selection is cleared.
        /// </summary>
        public Action<CtAnalysisAlgInfo> AlgorithmAlgChanged;

        /// <summary>
        /// Assigned only in Initialize; until then it is null, which is why the handlers check it
        /// before looping over detectors.
        /// </summary>
        private CtAnalysisSettingViewModel _ctSetting;
        /// <summary>
        /// The detector whose values the edit area shows and single-target edits change. It is set
        /// by grid selection, by Initialize to the first row, and by the all-target loops to the
        /// first detector when still null.
        /// </summary>
        private DetectorCtAnalysisSettingViewModel _currentDetectorCtSetting = null;
        /// <summary>
        /// Stays true until UserControl_Loaded finishes, so restoring the saved all-target state
        /// does not trigger the confirmation prompt in chkAllTarget_Checked.
        /// </summary>
        private bool _iniflag = true;
        public CtAnalysisSettingControl()
        {
            this.InitializeComponent();

            // Any selection change, including the one made in Initialize, updates panel visibility
            // and notifies AlgorithmAlgChanged.
            cmbAlgorithmNames.SelectionChanged += cmbAlgorithmNames_SelectionChanged;
        }

        public Experiment Experiment
        {
            get; set;
        }

        public IEnumerable<DetectorCtAnalysisSettingViewModel> AssaySettingModels
        {
            // Usable only after Initialize, because _ctSetting is created there.
            get { return _ctSetting.DetectorCtSettings; }
        }

        /// <summary>
        /// Shows the threshold border and the below-threshold checkbox only when the selected
        /// algorithm allows threshold editing. The baseline panels are switched only inside that
        /// branch, so with a non-editable threshold they keep their previous visibility. Hidden
        /// rather than Collapsed keeps the layout space reserved.
        /// </summary>
        private void controlCtrlsDisplay()
        {
            if (cmbAlgorithmNames.SelectedIndex == -1)
            {
                return;
            }
            else
            {
                CtAnalysisAlgInfo algInfo = cmbAlgorithmNames.SelectedItem as CtAnalysisAlgInfo;
                if (algInfo.CanEditThreshold)
                {
                    brdThreshold.Visibility = System.Windows.Visibility.Visible;
                    IsShowBelowThresholdCheckBox.Visibility = System.Windows.Visibility.Visible;
                    if (algInfo.CanEditBaseline)
                    {
                        pnlAutoBaseline.Visibility = System.Windows.Visibility.Visible;
                        pnlBaselineInfo.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        pnlAutoBaseline.Visibility = System.Windows.Visibility.Hidden;
                        pnlBaselineInfo.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
                else
                {
                    brdThreshold.Visibility = System.Windows.Visibility.Hidden;
                    IsShowBelowThresholdCheckBox.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        private void setDefaultSetting()
        {
        }

        private void setDefaultBaseline()
        {
        }

        /// <summary>
        /// 启用设置元素
        /// </summary>
        private void enableBaseSettingElements()
        {
            // Enables all five inputs first, so that resetEnableStatus can then disable just the
            // ones governed by automatic flags.
            setEnable(true, chkAutomaticThreshold, txbThreshold, chkAutoBaseline, txbBaselineStart, txbBaselineEnd);
        }

        /// <summary>
        /// 根据当前配置显示配置区域的各个元素
        /// </summary>
        /// <param name="vm"></param>
        private void setDisplayAeraValues(DetectorCtAnalysisSettingViewModel vm)
        {
            // Order: enable everything, copy the detector's values into the controls, then disable
            // the inputs its automatic flags control.
            enableBaseSettingElements();
            chkAutomaticThreshold.IsChecked = vm.AutomaticThreshold;
            txbThreshold.Text = vm.Threshold.ToString();
            chkAutoBaseline.IsChecked = vm.AutomaticBaseline;
            txbBaselineStart.Text = vm.BaselineStart.ToString();
            txbBaselineEnd.Text = vm.BaselineEnd.ToString();
            resetEnableStatus(vm);
        }

        /// <summary>
        /// 根据自动阈值和自动基线的参数重设元素的启用状态
        /// </summary>
        private void resetEnableStatus(DetectorCtAnalysisSettingViewModel vm)
        {
            if (vm == null) { return; }
            // Example: AutomaticBaseline false and AutomaticThreshold true enable the baseline
            // start and end boxes but disable both the threshold box and the automatic-baseline
            // checkbox, so automatic threshold also locks the baseline mode.
            setEnable(!vm.AutomaticBaseline, txbBaselineStart, txbBaselineEnd);
            setEnable(!vm.AutomaticThreshold, chkAutoBaseline, txbThreshold);
        }

        /// <summary>
        /// 根据传入的参数设置元素的启用状态
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="elements"></param>
        private void setEnable(bool enable, params UIElement[] elements)
        {
            // Only IsEnabled changes; Visibility and values are left as they are.
            foreach (var elm in elements)
            {
                elm.IsEnabled = enable;
            }
        }

        void cmbAlgorithmNames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            controlCtrlsDisplay();
            if (AlgorithmAlgChanged != null)
            {
                // A cleared selection casts to null, so listeners must accept a null algorithm.
                AlgorithmAlgChanged((CtAnalysisAlgInfo)cmbAlgorithmNames.SelectedItem);
            }
        }

        private void dg_target_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first added item is used; an empty AddedItems (a pure deselection) leaves
            // the current detector unchanged.
            if (e.AddedItems.Count > 0)
            {
                DetectorCtAnalysisSettingViewModel item = e.AddedItems[0] as DetectorCtAnalysisSettingViewModel;
                _currentDetectorCtSetting = item;
                // The group box header names the detector being edited; chkAllTarget_Checked
                // replaces it with the all-targets label.
                this.groupboxCTSetting.Header = _currentDetectorCtSetting.DisplayName;
                setDisplayAeraValues(item);
            }
        }

        /// <summary>
        /// Resets only the current detector to automatic baseline and threshold, even in all-target
        /// mode, and ticks the PC-judge and below-threshold boxes, which AcceptChange later stores
        /// for the whole setting. It reads _currentDetectorCtSetting without a null check.
        /// </summary>
        private void chkDefaultSetting_Checked(object sender, RoutedEventArgs e)
        {
            enableBaseSettingElements();
            _currentDetectorCtSetting.AutomaticBaseline = true;
            _currentDetectorCtSetting.AutomaticThreshold = true;
            chkAutomaticThreshold.IsChecked = true;
            chkAutoBaseline.IsChecked = true;
            IsPCJudgeCheckBox.IsChecked = true;
            IsShowBelowThresholdCheckBox.IsChecked = true;
            setDefaultSetting();
            resetEnableStatus(_currentDetectorCtSetting);
        }

        private void chkAutomaticThreshold_Checked(object sender, RoutedEventArgs e)
        {
            // Nothing to update in single-target mode without a current detector.
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false && _currentDetectorCtSetting == null) return;
            enableBaseSettingElements();
            // Automatic threshold forces automatic baseline on as well, matching
            // resetEnableStatus, which disables the baseline checkbox in that state.
            chkAutoBaseline.IsChecked = true;
            //是否统一设置
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
                _currentDetectorCtSetting.AutomaticThreshold = true;
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                // In all-target mode every detector switches to automatic threshold, and the first
                // one becomes current if none was selected, so resetEnableStatus has a detector to
                // read.
                foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                {
                    vm.AutomaticThreshold = true;
                    if (_currentDetectorCtSetting == null)
                        _currentDetectorCtSetting = vm;
                }

            }
            setDefaultSetting();
            resetEnableStatus(_currentDetectorCtSetting);
        }

        private void chkAutoBaseline_Checked(object sender, RoutedEventArgs e)
        {
            // Single-target mode changes only the current detector and does nothing when there is
            // none.
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
            {
                if (_currentDetectorCtSetting != null) _currentDetectorCtSetting.AutomaticBaseline = true;
            }
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                // Same all-target pattern as the threshold handler: every detector switches, and
                // the first becomes current if none was set.
                foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                {
                    vm.AutomaticBaseline = true;
                    if (_currentDetectorCtSetting == null)
                        _currentDetectorCtSetting = vm;
                }

            }

            enableBaseSettingElements();
            setDefaultBaseline();
            resetEnableStatus(_currentDetectorCtSetting);
        }

        private void chkAutomaticThreshold_Unchecked(object sender, RoutedEventArgs e)
        {
            //自动阈值关闭后，启用手动阈值，保留自动阈值的阈值结果。
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
            {
                if (_currentDetectorCtSetting != null) _currentDetectorCtSetting.AutomaticThreshold = false;
            }
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                // Each detector gets the current detector's threshold. Example: with the current
                // threshold at 0.2, every detector leaves automatic mode with threshold 0.2. When
                // the current detector was null it becomes the first vm, which then copies its own
                // value.
                foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                {
                    vm.AutomaticThreshold = false;
                    if (_currentDetectorCtSetting == null)
                        _currentDetectorCtSetting = vm;
                    //自动阈值时logbox还没有数据，会变成0，关闭阈值时需要重新赋值。
                    vm.Threshold = _currentDetectorCtSetting.Threshold;
                }
            }
            resetEnableStatus(_currentDetectorCtSetting);
        }

        private void chkAutoBaseline_Unchecked(object sender, RoutedEventArgs e)
        {
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
            {
                if (_currentDetectorCtSetting != null) _currentDetectorCtSetting.AutomaticBaseline = false;
            }
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                {
                    // Only the automatic flag changes; baseline start and end values stay as they
                    // are.
                    vm.AutomaticBaseline = false;
                    if (_currentDetectorCtSetting == null)
                        _currentDetectorCtSetting = vm;
                }
            }
            resetEnableStatus(_currentDetectorCtSetting);
        }

        /// <summary>
        /// Parses NewValue with double.TryParse under the current culture; null or unparsable input
        /// is ignored and leaves every threshold as it was.
        /// </summary>
        private void txbThreshold_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
            {
                if (_currentDetectorCtSetting != null)
                {
                    double tmpThreshold;
                    if (double.TryParse(e.NewValue == null ? "" : e.NewValue.ToString(), out tmpThreshold))
                    {
                        _currentDetectorCtSetting.Threshold = tmpThreshold;

                    }

                }
            }
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                double newthre;
                if (double.TryParse(e.NewValue == null ? "" : e.NewValue.ToString(), out newthre))
                {
                    // In all-target mode only detectors with a manual threshold take the value.
                    // Example: typing 0.15 updates detectors whose AutomaticThreshold is false and
                    // leaves automatic ones alone.
                    foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                        if (!vm.AutomaticThreshold) vm.Threshold = newthre;
                }

            }
        }

        /// <summary>
        /// Parses with int.TryParse, so input such as 3.5 is ignored rather than rounded.
        /// </summary>
        private void txbBaselineStart_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
            {
                if (_currentDetectorCtSetting != null)
                {
                    int tmpThreshold;
                    if (int.TryParse(e.NewValue == null ? "" : e.NewValue.ToString(), out tmpThreshold))
                    {
                        _currentDetectorCtSetting.BaselineStart = tmpThreshold;

                    }
                }
            }
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                int newst;
                if (int.TryParse(e.NewValue == null ? "" : e.NewValue.ToString(), out newst))
                {
                    // Unlike the threshold handler, every detector gets the start cycle whether or
                    // not its baseline is automatic.
                    foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                        vm.BaselineStart = newst;
                }

            }
        }

        /// <summary>
        /// Mirrors the start handler for the baseline end; nothing here checks the end against the
        /// start.
        /// </summary>
        private void txbBaselineEnd_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (chkAllTarget.IsChecked.GetValueOrDefault() == false)
            {
                if (_currentDetectorCtSetting != null)
                {
                    int tmpThreshold;
                    if (int.TryParse(e.NewValue == null ? "" : e.NewValue.ToString(), out tmpThreshold))
                    {
                        _currentDetectorCtSetting.BaselineEnd = tmpThreshold;

                    }
                }
            }
            else if (_ctSetting != null && _ctSetting.DetectorCtSettings != null)
            {
                int newend;
                if (int.TryParse(e.NewValue == null ? "" : e.NewValue.ToString(), out newend))
                {
                    foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                        vm.BaselineEnd = newend;
                }

            }
        }

        /// <summary>
        /// Requires Experiment to be set. The missing quantification curve name defaults to
        /// Absolute on the model before the view model is built from it.
        /// </summary>
        public void Initialize()
        {
            AnalysisSetting analysisSetting = Experiment.Analysis.Setting;
            if (analysisSetting.CtSetting.QuanCurveAlgorithmName == null)
            {
                analysisSetting.CtSetting.QuanCurveAlgorithmName = "Absolute";
            }
            _ctSetting = new CtAnalysisSettingViewModel(Experiment, analysisSetting.CtSetting);
            //参与分析的sta列表
            int usefulstages;
            // Each entry is a stage-index array that can take part in Ct analysis.
            IList<int[]> useStagesList = AnalysisHelper.GetCtAnalyzableStages(Experiment, out usefulstages);
            //选择的阶段列表
            int currentUseStage = -1;
            // Finds the entry equal to the saved UsedStages; with no match the index stays -1 and
            // the combo shows no selection.
            for (int i = 0; i < useStagesList.Count; i++)
            {
                var us = useStagesList[i];
                if (ArrayHelper.AreEqual(us, _ctSetting.UsedStages))
                {
                    currentUseStage = i;
                    break;
                }
            }
            Dictionary<int[], string> selectionSourceData = new Dictionary<int[], string>();
            foreach (var us in useStagesList)
            {
                // Labels use 1-based stage numbers: the array {0, 2} is shown as the run-stage
                // text followed by 1,3. Items are KeyValuePairs keyed by the array, which
                // IsChanged and AcceptChange read back.
                selectionSourceData.Add(us, I18nHelper.GetMessage("AnalysisSettingWindow.RunStage") + " " + string.Join(",", us.Select(it => it + 1)));
            }
            cmbUsedStages.ItemsSource = selectionSourceData;
            cmbUsedStages.SelectedIndex = currentUseStage;

            // The split is by position: entries 0 to 3 are Ct algorithms and entries 4 and 5
            // quantification curve algorithms, so it depends on the order the provider returns.
            var allAlgs = UIServiceDataProvider.GetAlgorithmInfos(Experiment).ToList();
            var ctAlgInfos = allAlgs.Where((x, index) => (index >= 0 && index <= 3)).ToList();
            var quanAlgInfos = allAlgs.Where((x, index) => (index >= 4 && index <= 5)).ToList();

            // Default and high_sensitivity are removed from the choices, and saved settings using
            // either name are mapped to Linreg so the combo can still find a matching item.
            CtAnalysisAlgInfo info1 = ctAlgInfos.FirstOrDefault(x => x.Name == "Default");
            if (info1 != null) ctAlgInfos.Remove(info1);
            CtAnalysisAlgInfo info2 = ctAlgInfos.FirstOrDefault(x => x.Name == "high_sensitivity");
            if (info2 != null) ctAlgInfos.Remove(info2);
            if (_ctSetting.AlgorithmName == "high_sensitivity") _ctSetting.AlgorithmName = "Linreg";
            cmbAlgorithmNames.ItemsSource = ctAlgInfos;

            if (_ctSetting.AlgorithmName == "Default") _ctSetting.AlgorithmName = "Linreg";
            // If the saved name matches no remaining item, nothing is selected and SelectedItem is
            // null.
            cmbAlgorithmNames.SelectedItem = ctAlgInfos.FirstOrDefault(a => a.Name == _ctSetting.AlgorithmName);

            cmbQuanCurveAlgorithmName.ItemsSource = quanAlgInfos;
            cmbQuanCurveAlgorithmName.SelectedItem = quanAlgInfos.FirstOrDefault(a => a.Name == _ctSetting.QuanCurveAlgorithmName);
         
            // The S-curve box is hidden when the configuration does not use S fitting but is still
            // loaded from the setting, so IsChanged sees no difference for it.
            if (!CalculateConfig.IsUseSfittingCurve)
                chkUseS.Visibility = Visibility.Collapsed;
            chkUseS.IsChecked = _ctSetting.IsSCurveFittingEnabled;
            // The passive reference option appears only when the experiment defines a passive
            // reference dye; it is ticked when the calibration already names one.
            if (string.IsNullOrEmpty(Experiment.Properties.PassiveReferenceDyeName))
                chkUsePassiveReference.Visibility = Visibility.Collapsed;
            else
                chkUsePassiveReference.IsChecked = !string.IsNullOrEmpty(Experiment.Calibration.PassiveReferenceDyeName);
            dg_ctSetting.ItemsSource = _ctSetting.DetectorCtSettings;
            // Assumes at least one detector setting, since Items[0] is read directly.
            dg_ctSetting.SelectedIndex = 0;

            _currentDetectorCtSetting = dg_ctSetting.Items[0] as DetectorCtAnalysisSettingViewModel;
            // Shows the first detector's values before the grid's own selection event may fire.
            setDisplayAeraValues(_currentDetectorCtSetting);
            IsPCJudgeCheckBox.IsChecked = _ctSetting.IsPCJudge;
            IsShowBelowThresholdCheckBox.IsChecked = _ctSetting.IsShowBelowThreshold;

            // The quantification curve selector appears only in relative mode, and the parameter
            // group box is always collapsed here.
            if (!CalculateConfig.IsRelative)
                QuanCurveAlgorithmName.Visibility = Visibility.Collapsed;
            quanParametersSettingGroupBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes the all-target choice into the experiment properties as 1 or 0 on every call,
        /// before any comparison, so it is stored whatever the result.
        /// </summary>
        public bool IsChanged()
        {
            if (Experiment.Properties.Properties.ContainsKey("AllTarget"))
                Experiment.Properties.Properties["AllTarget"] = chkAllTarget.IsChecked.GetValueOrDefault() ? "1" : "0";
            else
                Experiment.Properties.Properties.Add("AllTarget", chkAllTarget.IsChecked.GetValueOrDefault() ? "1" : "0");

            // Returns true at the first control that differs from the saved setting; the checks
            // cover the options, algorithm, stages and flags shown here.
            if (chkUseS.IsChecked.GetValueOrDefault() != _ctSetting.IsSCurveFittingEnabled)
            {
                return true;
            }
            if (chkUsePassiveReference.IsChecked.GetValueOrDefault() != !string.IsNullOrEmpty(Experiment.Calibration.PassiveReferenceDyeName))
            {
                return true;
            }
            // Compares the combo's SelectedValue, read as the algorithm name string, with the
            // saved name.
            if ((string)cmbAlgorithmNames.SelectedValue != _ctSetting.AlgorithmName)
            {
                return true;
            }

            // When no stage is selected, which happens when the saved stages matched none of the
            // analyzable stage lists at Initialize, the saved stages are kept.
            KeyValuePair<int[], string> usedStage = cmbUsedStages.SelectedItem is KeyValuePair<int[], string> ? (KeyValuePair<int[], string>)cmbUsedStages.SelectedItem : new KeyValuePair<int[], string>(_ctSetting.UsedStages, null);
            if (!ArrayHelper.AreEqual(usedStage.Key, _ctSetting.UsedStages))
            {
                return true;
            }

            if (IsPCJudgeCheckBox.IsChecked.GetValueOrDefault() != _ctSetting.IsPCJudge)
            {
                return true;
            }
            if (IsShowBelowThresholdCheckBox.IsChecked.GetValueOrDefault() != _ctSetting.IsShowBelowThreshold)
            {
                return true;
            }
            if ((string)cmbQuanCurveAlgorithmName.SelectedValue != _ctSetting.QuanCurveAlgorithmName)
            {
                return true;
            }

            // Per-detector differences are left to the view model's own HasChanged.
            return _ctSetting.HasChanged();
        }

        public void AcceptChange()
        {
            String name = cmbAlgorithmNames.SelectedValue as string;
            // Uses the same fallback as IsChanged, so saved stages that matched no list at
            // Initialize are written back unchanged.
            KeyValuePair<int[], string> usedStage = cmbUsedStages.SelectedItem is KeyValuePair<int[], string> ? (KeyValuePair<int[], string>)cmbUsedStages.SelectedItem : new KeyValuePair<int[], string>(_ctSetting.UsedStages, null);
            _ctSetting.AlgorithmName = name; 
            _ctSetting.UsedStages = usedStage.Key;

            String curveAlgName = cmbQuanCurveAlgorithmName.SelectedValue as string;
            _ctSetting.QuanCurveAlgorithmName = curveAlgName; 
            
            if (IsPCJudgeCheckBox.IsChecked.GetValueOrDefault())
                _ctSetting.IsPCJudge = true;
            else
                _ctSetting.IsPCJudge = false;

            if (IsShowBelowThresholdCheckBox.IsChecked.GetValueOrDefault())
                _ctSetting.IsShowBelowThreshold = true;
            else
                _ctSetting.IsShowBelowThreshold = false;

            if (chkUseS.IsChecked.GetValueOrDefault())
            {
                _ctSetting.IsSCurveFittingEnabled = true;
            }
            else
            {
                _ctSetting.IsSCurveFittingEnabled = false;
            }
            // A ticked box copies the experiment's passive reference dye into the calibration; an
            // unticked box clears it to null.
            if (chkUsePassiveReference.IsChecked.GetValueOrDefault())
            {
                Experiment.Calibration.PassiveReferenceDyeName = Experiment.Properties.PassiveReferenceDyeName;
            }
            else
            {
                Experiment.Calibration.PassiveReferenceDyeName = null;
            }

            // All values are copied into the view model before Save, which persists them.
            _ctSetting.Save();
        }

        /// <summary>
        /// Performs no checks and always reports the settings as valid.
        /// </summary>
        public bool ValidateBeforeSave()
        {
            return true;
        }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.CT; }
        }

        private void chkAllTarget_Checked(object sender, RoutedEventArgs e)
        {
            // Skipped while Loaded restores the saved state, so reopening the window neither
            // prompts nor overwrites detector values.
            if (_iniflag) return;
            if (MsgBoxHelper.MsgBox.ShowOkCancel(I18nHelper.GetMessage("AnalysisSettingWindow.Continue")) == MsgBoxResult.OK)
            {
                groupboxCTSetting.Header = I18nHelper.GetMessage("AnalysisSettingWindow.AllTarget");
                if (_ctSetting != null && _currentDetectorCtSetting != null && _ctSetting.DetectorCtSettings != null)
                {
                    // Copies the current detector's automatic flags and baseline range to every
                    // detector, plus its threshold only when that threshold is manual. Example:
                    // current detector manual at 0.3 with baseline 3 to 15, so every detector
                    // becomes manual at 0.3 with baseline 3 to 15.
                    foreach (DetectorCtAnalysisSettingViewModel vm in _ctSetting.DetectorCtSettings)
                    {
                        vm.AutomaticBaseline = _currentDetectorCtSetting.AutomaticBaseline;
                        vm.AutomaticThreshold = _currentDetectorCtSetting.AutomaticThreshold;
                        //自动阈值时logbox还没有数据，会变成0，关闭阈值时需要重新赋值。
                        if (!_currentDetectorCtSetting.AutomaticThreshold)
                            vm.Threshold = _currentDetectorCtSetting.Threshold;
                        vm.BaselineEnd = _currentDetectorCtSetting.BaselineEnd;
                        vm.BaselineStart = _currentDetectorCtSetting.BaselineStart;
                    }
                }
            }
            else
                chkAllTarget.IsChecked = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Restores the saved all-target state; a stored 1 ticks the box and any other value
            // unticks it.
            if (Experiment.Properties.Properties.ContainsKey("AllTarget"))
                chkAllTarget.IsChecked = (Experiment.Properties.Properties["AllTarget"] == "1");
            // Cleared last, so only ticks made after loading show the confirmation prompt.
            _iniflag = false;
        }

     }
}
