/*
 * Lets the user pick a target for a line graph, or switch to choosing by sample or by task, and
 * edits that target's threshold settings. The host assigns ExperimentViewModel and fills tasks and
 * sampleIds before the first Loaded, which binds the target list and builds the mode, sample and
 * task combo boxes. BindAnalysisSetting then supplies the analysis setting, records automatic
 * thresholds and shows or hides the option panel. Each target change wraps that target's setting
 * in a DetectorCtAnalysisSettingViewModel bound to spOption, whose edits are saved and reported
 * through OnThresholdChanged and OnAnalysisSettingChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SysColor =System.Windows.Media.Color;
using Qualero.LineGene.Models;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Common;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.Models.ViewModels.Analysis;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models;

using Qualero.LineGene.View.UI.Common;

using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// 线图的靶标选择控件
    /// </summary>
    public partial class GraphTargetSelectControl : UserControl
    {
        public delegate void TargetSelectChanged(TargetSelectItem item);
        /// <summary>
        /// Filled by the host and sorted in place by addSampleAndWell, so they must be set before
        /// the first Loaded or before an explicit call.
        /// </summary>
        public List<string> tasks = new List<string>();
        public List<string> sampleIds = new List<string>();
        private double? maxThreshold = null;
        /// <summary>
        /// Maps an assay to the threshold it had when automatic thresholding was on; rebuilt by
        /// backUpThresholds and read when AutomaticThreshold is toggled.
        /// </summary>
        Dictionary<Assay, double> thresholdKeeper = new Dictionary<Assay, double>();
        /// <summary>
        /// Threshold of the current target at the last refresh, or NaN when that target has no
        /// setting; sent as the old value in OnThresholdChanged.
        /// </summary>
        double lastThreshold = double.NaN;
        /// <summary>
        /// Set after the first Loaded so the sample and task lists are built only once, even when
        /// the control is loaded again.
        /// </summary>
        bool isFirst = false;
        /// <summary>
        /// Last sample index and whether a sample has been chosen since the last restore;
        /// setComboxSelect skips its reset while the flag is set.
        /// </summary>
        int sampleSelect = 0;
        bool sample = false;
        /// <summary>
        /// Same pair for the task combo box, used by setTaskSelect and setComboxSelect.
        /// </summary>
        int taskSelect = 0;
        bool task = false;
        /// <summary>
        /// 初始化Graph靶标选择控件
        /// </summary>
        public GraphTargetSelectControl()
        {
            InitializeComponent();

            txtSDThresholdLabel.Visibility = Visibility.Hidden;
            txtSDThreshold.Visibility = Visibility.Hidden;
            cmbTargetSelect.SelectionChanged += new SelectionChangedEventHandler(cmbTargetSelect_SelectionChanged);
            cmbWellSelect.SelectionChanged += new SelectionChangedEventHandler(cmbWellSelect_SelectionChanged);
          
            cmbSampleSelect.SelectionChanged += new SelectionChangedEventHandler(cmbSampleSelect_SelectionChanged);
            cmbTaskSelect.SelectionChanged += new SelectionChangedEventHandler(cmbTaskSelect_SelectionChanged);

            // Binding waits for Loaded because ExperimentViewModel is assigned after construction.
            Loaded += new RoutedEventHandler(GraphTargetSelectControl_Loaded);
        }

        /// <summary>
        /// Rebinds the target list on every load and selects the first entry when nothing is
        /// selected.
        /// </summary>
        void GraphTargetSelectControl_Loaded(object sender, RoutedEventArgs e)
        {
            //绑定靶标
            ComboBoxHelper.BindTargetSelectComboBox(cmbTargetSelect, ExperimentViewModel.Experiment, true);
            //默认选中第一个靶标
            if (cmbTargetSelect.SelectedIndex == -1 && cmbTargetSelect.Items.Count > 0)
            {
                cmbTargetSelect.SelectedIndex = 0;
            }
            if(!isFirst)
            addSampleAndWell();
            isFirst = true;
        }
        /// <summary>
        /// Mode entries sit at indexes 0, 1 and 2 (target, sample, detector type), which
        /// cmbWellSelect_SelectionChanged maps to the three panels. Sample and task entries are
        /// sorted with a placeholder at index 0; for example, sampleIds {"S2","S1"} gives
        /// [placeholder, S1, S2].
        /// </summary>
        public void addSampleAndWell()
        {
            //添加item
            List<TargetSelectItem> tItemsC = new List<TargetSelectItem>();
            tItemsC.Add(new TargetSelectItem(I18nHelper.GetMessage("Analysis.Plot.Target"), true));
            tItemsC.Add(new TargetSelectItem(I18nHelper.GetMessage("Analysis.Plot.Sample"), true));
            tItemsC.Add(new TargetSelectItem(I18nHelper.GetMessage("Analysis.Plot.DetectorType"), true));
            cmbWellSelect.DisplayMemberPath = "Text";
            cmbWellSelect.SelectedValuePath = "Value";
            cmbWellSelect.ItemsSource = tItemsC;
            //默认选中第一个靶标
            if (cmbWellSelect.SelectedIndex == -1)
            {
                // Moving the index from -1 to 0 raises cmbWellSelect_SelectionChanged, which
                // resets the sub-selections and raises OnWellSelectChanged.
                cmbWellSelect.SelectedIndex = 0;
            }
            //样本
            List<TargetSelectItem> sampleItems = new List<TargetSelectItem>();
            sampleIds.Sort();
            foreach (var item in sampleIds)
            {
                sampleItems.Add(new TargetSelectItem(item, true));
            }
            sampleItems.Insert(0, new TargetSelectItem(I18nHelper.GetMessage("Analysis.Plot.SelectItem"), true));
            cmbSampleSelect.DisplayMemberPath = "Text";
            cmbSampleSelect.SelectedValuePath = "Value";
            cmbSampleSelect.ItemsSource = sampleItems;
            //默认选中第一个靶标
            if (cmbSampleSelect.SelectedIndex == -1)
            {
                cmbSampleSelect.SelectedIndex = 0;
            }
            //task任务
            List<TargetSelectItem> taskItems = new List<TargetSelectItem>();
            tasks.Sort();
            foreach (var item in tasks)
            {
                taskItems.Add(new TargetSelectItem(item, true));
            }
            taskItems.Insert(0, new TargetSelectItem(I18nHelper.GetMessage("Analysis.Plot.SelectItem"), true));
            cmbTaskSelect.DisplayMemberPath = "Text";
            cmbTaskSelect.SelectedValuePath = "Value";
            cmbTaskSelect.ItemsSource = taskItems;
            //默认选中第一个靶标
            if (cmbTaskSelect.SelectedIndex == -1)
            {
                cmbTaskSelect.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Index 0 shows the target panel, 1 the sample panel and 2 the task panel.
        /// </summary>
        private void cmbWellSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbWellSelect.SelectedIndex == 0)
            {
                mainTarget.Visibility = Visibility.Visible;
                mainSample.Visibility = Visibility.Hidden;
                mainTask.Visibility = Visibility.Hidden;
              
              
            }
            else if (cmbWellSelect.SelectedIndex == 1)
            {
                mainTarget.Visibility = Visibility.Hidden;
                mainSample.Visibility = Visibility.Visible;
                mainTask.Visibility = Visibility.Hidden;

            }
            else if (cmbWellSelect.SelectedIndex == 2)
            {
                mainTarget.Visibility = Visibility.Hidden;
                mainSample.Visibility = Visibility.Hidden;
                mainTask.Visibility = Visibility.Visible;
            }
            // Resetting all three lists raises their own handlers for any whose index actually
            // changes, so OnTargetSelectChanged can fire before OnWellSelectChanged.
            cmbTargetSelect.SelectedIndex = 0;
            cmbSampleSelect.SelectedIndex = 0;
            cmbTaskSelect.SelectedIndex = 0;
            this.OnWellSelectChanged(cmbWellSelect.SelectedItem as TargetSelectItem);
        }

        /// <summary>
        /// The index and flag are recorded before the placeholder check, so choosing the
        /// placeholder still counts as a user choice.
        /// </summary>
        private void cmbSampleSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            sample = true;
            sampleSelect = cmbSampleSelect.SelectedIndex;
            // The placeholder is recognised by comparing Value as text with the localized
            // placeholder message; only a real sample is reported.
            if (cmbSampleSelect.SelectedItem is TargetSelectItem &&  ((cmbSampleSelect.SelectedItem as TargetSelectItem).Value).ToString() != I18nHelper.GetMessage("Analysis.Plot.SelectItem"))
               this.OnSampleSelectChanged(cmbSampleSelect.SelectedItem as TargetSelectItem);

        }
        /// <summary>
        /// Assigning the index can re-run the handler, which sets sample to true; clearing the flag
        /// afterwards leaves it false.
        /// </summary>
        public void setSampleSelect()
        {
            cmbSampleSelect.SelectedIndex = sampleSelect;
            sample = false;
        }
        /// <summary>
        /// Task counterpart of setSampleSelect, with the same ordering.
        /// </summary>
        public void setTaskSelect()
        {
            cmbTaskSelect.SelectedIndex = taskSelect;
            task = false;
        }
        private void cmbTaskSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            task = true;
            taskSelect = cmbTaskSelect.SelectedIndex;
            if (cmbTaskSelect.SelectedItem is TargetSelectItem && ((cmbTaskSelect.SelectedItem as TargetSelectItem).Value).ToString() != I18nHelper.GetMessage("Analysis.Plot.SelectItem"))
                this.OnTaskSelectChanged(cmbTaskSelect.SelectedItem as TargetSelectItem);
        }
        /// <summary>
        /// 当前靶标的分析算法参数
        /// </summary>
        private AnalysisSetting analysisSetting = null;
       

        #region 属性
        /// <summary>
        /// 线图的实验
        /// </summary>
        public ExperimentViewModel ExperimentViewModel { get; set; }
        #endregion

        #region 公共方法
        /// <summary>
        /// 靶标最大阈值
        /// </summary>
        public double? MaxThreshold
        {
            get { return maxThreshold; }
            set
            {
                // A value below AnalysisHelper.MaxThresholdWhenNoIntensity is raised to it before
                // it becomes the editor's maximum; null leaves the editor's maximum unchanged.
                maxThreshold = value;
                if (maxThreshold != null)
                {
                    if (maxThreshold < AnalysisHelper.MaxThresholdWhenNoIntensity)
                        maxThreshold = AnalysisHelper.MaxThresholdWhenNoIntensity;
                    this.txtThresholdValue.Maximum = maxThreshold;
                }
            }
        }

        public TargetSelectItem SelectedItem
        {
            get { return cmbTargetSelect.SelectedItem as TargetSelectItem; }
        }

        /// <summary>
        /// Raised after a save, with a null old value and the experiment's current CtSetting as the
        /// new one.
        /// </summary>
        public event EventHandler<ChangedEventArgs<CtAnalysisSetting>> OnAnalysisSettingChanged;

        /// <summary>
        /// Carries lastThreshold as the old value and the edited threshold as the new one.
        /// </summary>
        public event EventHandler<ChangedEventArgs<double>> OnThresholdChanged;

        public event TargetSelectChanged OnTargetSelectChanged;

        public event TargetSelectChanged OnWellSelectChanged;

        public event TargetSelectChanged OnTaskSelectChanged;

        public event TargetSelectChanged OnSampleSelectChanged;

        /// <summary>
        /// 绑定分析参数
        /// </summary>
        /// <param name="setting"></param>
        public void BindAnalysisSetting(AnalysisSetting setting)
        {
            // analysisSetting is assigned before currentCtSetting is read, so lastThreshold comes
            // from the new setting for the selected target.
            ComboBoxHelper.BindTargetSelectComboBox(cmbTargetSelect, ExperimentViewModel.Experiment, true);

            analysisSetting = setting;
            if (currentCtSetting != null)
            {
                lastThreshold = currentCtSetting.Threshold;
            }

            // A null setting hides the option panel.
            if (setting !=null)
            {            
                ShowHiddenThresholdBaselinePanel(ExperimentHelper.CanEditThreshold(analysisSetting.CtSetting),
                ExperimentHelper.CanEditBaseline(analysisSetting.CtSetting));
                }
            else
            {
                ShowHiddenThresholdBaselinePanel(false, false);
            }

            // Runs after analysisSetting is assigned because the lookup reads it.
            backUpThresholds();

            if (OnTargetSelectChanged != null)
            {
                OnTargetSelectChanged(SelectedItem);
            }

            // Enables or disables the option panel and refreshes lastThreshold for the current
            // target.
            controlEanbels();

        }

        #endregion

        #region 内部方法
        /// <summary>
        /// 备份阈值 
        /// </summary>
        private void backUpThresholds()
        {
            // Only assays resolved from list items whose setting uses automatic thresholds are
            // recorded. A null assay setting ends the pass with the entries gathered so far. An
            // assay reached from two items makes Dictionary.Add throw ArgumentException.
            thresholdKeeper.Clear();
            List<TargetSelectItem> ss = cmbTargetSelect.ItemsSource as List<TargetSelectItem>;
            foreach (var item in ss)
            {
                Assay currentAssay = getAssayWithItem(item);
                if (currentAssay != null)
                {
                    CtAssayAnalysisSetting currentAssaySetting = getDetectorCtAnalysisSettingByAssay(currentAssay);
                    if (currentAssaySetting == null) return;
                    if (currentAssaySetting.AutomaticThreshold)
                    {
                        thresholdKeeper.Add(currentAssay, currentAssaySetting.Threshold);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the setting by assay and experiment type; returns null while no analysis
        /// setting is bound.
        /// </summary>
        private CtAssayAnalysisSetting getDetectorCtAnalysisSettingByAssay(Assay assay)
        {
            if (analysisSetting == null)
            {
                return null;
            }
            return analysisSetting.CtSetting.AssaySettings.Find(assay, ExperimentViewModel.Experiment.Properties.ExperimentType);
        }

        /// <summary>
        /// Any property change on the holder is saved. A Threshold change is also reported.
        /// Toggling AutomaticThreshold puts back the recorded threshold for the selected assay, if
        /// one exists.
        /// </summary>
        void th_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DetectorCtAnalysisSettingViewModel th = sender as DetectorCtAnalysisSettingViewModel;

            if (e.PropertyName == "Threshold")
            {
                if (OnThresholdChanged != null)
                {                   
                    OnThresholdChanged(this, new ChangedEventArgs<double>(lastThreshold, th.Threshold));
                }
            }
         
            if (e.PropertyName == "AutomaticThreshold")
            {
                Assay assay = getSelecteAssay();
                if (assay != null)
                {
                    if (thresholdKeeper.ContainsKey(assay))
                    {
                        th.Threshold = thresholdKeeper[assay];
                    }
                }
            }

            setDetectorCtSettings(th);

        }

        private Assay getSelecteAssay()
        {
            TargetSelectItem selected = this.selectedItem;
            if (selected == null)
            {
                return null;
            }
            return getAssayWithItem(selected);
        }

        /// <summary>
        /// Detector items resolve only when the detector has exactly one assay; a detector with two
        /// assays yields null, as does any other item. The argument must not be null.
        /// </summary>
        private Assay getAssayWithItem(TargetSelectItem selected)
        {
            if (selected.IsAssay)
            {
                return selected.Assay;
            }
            else if (selected.IsDetector && selected.Detector.Assays.Count == 1)
            {
                return selected.Detector.Assays[0];
            }
            else
                return null;
            
        }

        /// <summary>
        /// Exceptions are logged and not rethrown; a failing Save also skips the notification.
        /// </summary>
        private void setDetectorCtSettings(DetectorCtAnalysisSettingViewModel th)
        {
            try
            {
                th.Save();

                if (OnAnalysisSettingChanged != null)
                {
                    OnAnalysisSettingChanged(this, new ChangedEventArgs<CtAnalysisSetting>(null, ExperimentViewModel.Experiment.Analysis.Setting.CtSetting));
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error("设置分析参数出错：" + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Index -1 (an emptied list) does nothing.
        /// </summary>
        private void cmbTargetSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbTargetSelect.SelectedIndex == -1)
            {
            }
            else
            {
                // With the "Relative" algorithm, the SD threshold text is drawn in
                // semi-transparent black (alpha 100 of 255); otherwise it is opaque.
                bool isRelativeGrap = analysisSetting != null && analysisSetting.CtSetting.QuanCurveAlgorithmName == "Relative";
                this.txtSDThreshold.Background = new SolidColorBrush(SysColor.FromRgb(244, 244, 244));
                if (isRelativeGrap)
                {
                    this.txtSDThreshold.Foreground = new SolidColorBrush(SysColor.FromArgb(100, 0, 0, 0));
                }
                else
                    this.txtSDThreshold.Foreground = new SolidColorBrush(SysColor.FromArgb(255, 0, 0, 0));

                {
                    // controlEanbels refreshes lastThreshold before the new holder exists, so the
                    // first threshold edit reports the value from this selection as the old value.
                    controlEanbels();
                    setCurrentThresholdHolder();
                    if (SelectedItem != null)
                    {
                        if (OnTargetSelectChanged != null)
                        {
                            OnTargetSelectChanged(SelectedItem);
                        }
                    }

                }
            }
        }

        //设置第二个combox的选中
        public void setComboxSelect()
        {
            // Used in sample (1) and task (2) modes only; it resets to the placeholder unless the
            // user chose an entry since the last restore.
            if (cmbWellSelect.SelectedIndex == 1)
            {
                if (sample) return;
                cmbSampleSelect.SelectedIndex = 0;
            }
            else if (cmbWellSelect.SelectedIndex == 2)
            {
                if (task) return;
                cmbTaskSelect.SelectedIndex = 0;
            }

        }/// <summary>
        /// 设置第二个combox为第一个
        /// </summary>
        public void setComboxSelectAll()
        {

            // Resets the sample or task list to the placeholder whatever the user chose.
            if (cmbWellSelect.SelectedIndex == 1)
            {
                cmbSampleSelect.SelectedIndex = 0;
            }
            else if (cmbWellSelect.SelectedIndex == 2)
            {
                cmbTaskSelect.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// 阈值容器：用于备份分析算法参数
        /// </summary>
        public DetectorCtAnalysisSettingViewModel CurrentThresholdHolder;

        /// <summary>
        /// Each call builds a new holder around the current target's setting, subscribes
        /// th_PropertyChanged and binds it to spOption. With no setting, the panel loses its
        /// DataContext.
        /// </summary>
        private void setCurrentThresholdHolder()
        {
            if (currentCtSetting != null)
            {
                CurrentThresholdHolder = new DetectorCtAnalysisSettingViewModel(currentCtSetting);
                CurrentThresholdHolder.PropertyChanged += new PropertyChangedEventHandler(th_PropertyChanged);
                spOption.DataContext = CurrentThresholdHolder;
            }
            else
            {
                spOption.DataContext = null;
            }
        }

        private TargetSelectItem selectedItem
        {
            get
            {
                return cmbTargetSelect.SelectedItem as TargetSelectItem;
            }
        }

        /// <summary>
        /// Null when nothing is selected, for the "all" item, or when the item has no Assay. Unlike
        /// getAssayWithItem, detector items are not resolved through their single assay.
        /// </summary>
        private CtAssayAnalysisSetting currentCtSetting
        {
            get
            {
                if (selectedItem == null || selectedItem.IsAll)
                {
                    return null;
                }
                else if (selectedItem.Assay == null)
                {
                    return null;
                }
                else
                {
                    return getDetectorCtAnalysisSettingByAssay(selectedItem.Assay);
                }
            }
        }
        /// <summary>
        /// A target without a setting disables the option panel and sets lastThreshold to NaN.
        /// </summary>
        private void controlEanbels()
        {

            if (currentCtSetting == null)
            {
                spOption.IsEnabled = false;
                lastThreshold = double.NaN;
            }
            else
            {

                spOption.IsEnabled = true;
                lastThreshold = currentCtSetting.Threshold;
            }
        }

        /// <summary>
        /// The baseline checkbox follows isBaselineShow only when the threshold panel is shown;
        /// otherwise its visibility is left as it is.
        /// </summary>
        private void ShowHiddenThresholdBaselinePanel(bool isThresholdShow,bool isBaselineShow)
        {
            if (isThresholdShow)
            {
                spOption.Visibility = Visibility.Visible;
                if(isBaselineShow)
                chkBaseLineAuto.Visibility = Visibility.Visible;
                else
                    chkBaseLineAuto.Visibility = Visibility.Hidden;
            }
            else
            {
                spOption.Visibility = Visibility.Hidden;
            }
        }
    }
    /// <summary>
    /// Pairs a target name and an Assay with a CtSetting view model; TargetName and CtSetting raise
    /// change notifications, Assay does not.
    /// </summary>
    public class DetectorCtAnalysisSettingViewModelWrap : ViewModelBase
    {
        private string targetName;

        public string TargetName
        {
            get { return targetName; }
            set 
            { 
                targetName = value;
                this.OnPropertyChanged("TargetName");
            }
        }

        public Assay Assay { get; set; }

        private DetectorCtAnalysisSettingViewModel detectorCtAnalysisSettingViewModel;

        public DetectorCtAnalysisSettingViewModel CtSetting
        {
            get { return detectorCtAnalysisSettingViewModel; }
            set 
            { 
                detectorCtAnalysisSettingViewModel = value;
                this.OnPropertyChanged("CtSetting");
            }
        }
    }
}
