/*
 * Builds a tabbed dialog of analysis-setting controls for the current experiment and commits their
 * edits only when every control validates. When the window loads, tabs are added according to the
 * experiment type and whether it has quantification or melt results. Every control reports through
 * IAnalysisSettingControl whether it changed, whether it is valid, and which setting category it
 * covers. Saving accepts only the changed controls and records their combined categories in
 * ChangedSettingCategory. Closing any other way with pending edits asks the user first, using the
 * same change check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Algorithms.Util;
using Qualero.LineGene.Algorithms.AnalysisAlgorithmGetter;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Controls.Base;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Templates;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.HRM;
using Qualero.LineGene.View.WindowsUI.Controls;
using Microsoft.Win32;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// 分析设置窗口
    /// </summary>
    public partial class AnalysisSettingWindow : Window
    {
        /// <summary>
        /// 当前实验
        /// </summary>
        public Experiment Experiment
        {
            // There is no backing field here; the value is read through ExperimentViewModel, so
            // that property must be set before the window loads, or Window_Loaded fails on a null
            // view model.
            get { return ExperimentViewModel.Experiment; }
        }

        private ExperimentViewModel _ExperimentViewModel;

        /// <summary>
        /// 实验视图模型
        /// </summary>
        public ExperimentViewModel ExperimentViewModel
        {
            get { return _ExperimentViewModel; }
            set { _ExperimentViewModel = value; }
        }

        /// <summary>
        /// 设置更改过的类别
        /// </summary>
        public AnalysisSettingCategory ChangedSettingCategory { get; private set; }

        ///<summary>
       /// 构造函数
        ///</summary>
        public AnalysisSettingWindow()
        {
            InitializeComponent();
            // Centering on the owner only takes effect when the caller sets Owner before showing
            // the window.
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.Closing += new System.ComponentModel.CancelEventHandler(AnalysisSettingWindow_Closing);
        }

        void AnalysisSettingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A successful save sets DialogResult to true before the window closes, so that path
            // skips the prompt. Closing any other way with no pending changes also closes without
            // asking.
            if (this.DialogResult.GetValueOrDefault()) return;
            if (IsSettingsChanged())
            {
                var ret = MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("AnalysisSettingWindow.SettingHasChangedSureToExitWithOutSave"));
                if (ret == MsgBoxResult.Yes)
                {
                    // Answering Yes sets a false result and lets the close continue; any other
                    // answer keeps the window open.
                    this.DialogResult = false;
                }
                else
                {
                    // Any answer other than Yes stops the close; the dialog keeps all pending edits.
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// 点击保存设置
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // If validation fails, nothing is written and the window stays open on the failing
            // tab. Setting DialogResult to true closes the dialog and makes the Closing handler
            // return at once.
            if (!ValidateBeforeSave()) return;
            SaveSettings();
            this.DialogResult = true;
        }

        /// <summary>
        /// 窗口已加载
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Tabs are appended in the order of the checks below, and the last tab marked
            // IsSelected stays selected. For example, an HRM test with both kinds of result gets
            // Ct, Adv, Std, Melt and HRM tabs, and the HRM tab ends up selected.
            var experimentType = Experiment.Properties.ExperimentType;
            if (Experiment.HasQuanResult())
            {
                //Ct分析设置
                var ctret = new CtAnalysisSettingControl();
                ctret.Experiment = this.Experiment;
                this.AddAnalysisSettingControl(ctret, I18nHelper.GetMessage("AnalysisSettingWindow.Ct.Title"));

                var advCtrl = new AdvAnalysisSettingControl();
                advCtrl.Experiment = this.Experiment;
                // The advanced control is handed the Ct control's AssaySettingModels rather than
                // starting from its own.
                advCtrl.AssaySettingModels = ctret.AssaySettingModels;

                this.AddAnalysisSettingControl(advCtrl, I18nHelper.GetMessage("AnalysisSettingWindow.Adv.Title"));
                // The advanced tab is shown only when a non-null algorithm reports
                // CanEditBaseline; a null argument hides it. This handler is attached after both
                // tabs have been added and initialized.
                ctret.AlgorithmAlgChanged = ((x) =>
                {
                    if (x != null && x.CanEditBaseline) advCtrl.Visibility = System.Windows.Visibility.Visible;
                    else advCtrl.Visibility = System.Windows.Visibility.Collapsed;
                });

                //标曲分析设置
                if (experimentType == ExperimentType.AbsoluteQuantify || experimentType == ExperimentType.RelativeQuantitative||experimentType== ExperimentType.HRMTest)
                {
                    var stdRet = new StdCurveAnalysisSettingControl();
                    stdRet.Experiment = this.Experiment;
                    this.AddAnalysisSettingControl(stdRet, I18nHelper.GetMessage("AnalysisSettingWindow.Std.Title"));
                }
                //相对定量
                if (experimentType == ExperimentType.RelativeQuantitative && Experiment.HasQuanResult())
                {

                    var ctRelativeQuanRet = new RqAnalysisSettingControl();
                    ctRelativeQuanRet.Experiment = this.Experiment;
                    var ti = this.AddAnalysisSettingControl(ctRelativeQuanRet, I18nHelper.GetMessage("AnalysisSettingWindow.Relative.Title"));
                    ti.IsSelected = true;
                }
                //SNP分析设置
                if (experimentType == ExperimentType.SnpTest)
                {
                    var snpRet = new SnpAnalysisSettingControl();
                    snpRet.Experiment = this.Experiment;
                    var ti = this.AddAnalysisSettingControl(snpRet, I18nHelper.GetMessage("AnalysisSettingWindow.Snp.Title"));
                    ti.IsSelected = true;
                }
            }
            // HRM tests get the melt tab here, just ahead of the HRM tab. Other experiment types
            // with melt results get it from the last block instead, so no experiment gets two melt
            // tabs.
            if (Experiment.HasMeltResult() && experimentType == ExperimentType.HRMTest)
            {
                var ctRet = new MeltAnalysisSettingControl();
                ctRet.Experiment = this.Experiment;
                var ti = this.AddAnalysisSettingControl(ctRet, I18nHelper.GetMessage("AnalysisSettingWindow.Melt.Title"));
                ti.IsSelected = true;
            }

            //HRM分析设置控件
            if (Experiment.HasMeltResult() && experimentType == ExperimentType.HRMTest)//熔解监测
            {
                var ctRet = new HRM.HRMAnalysisSettingControl();
                ctRet.Experiment = this.Experiment;
                var ti = this.AddAnalysisSettingControl(ctRet, I18nHelper.GetMessage("HRMAnalysisSettingControl.Title"));
                ti.IsSelected = true;
            }

            //熔解分析设置
            if (Experiment.HasMeltResult() && experimentType != ExperimentType.HRMTest)//熔解监测
            {
                var ctRet = new MeltAnalysisSettingControl();
                ctRet.Experiment = this.Experiment;
                var ti = this.AddAnalysisSettingControl(ctRet, I18nHelper.GetMessage("AnalysisSettingWindow.Melt.Title"));
                ti.IsSelected = true;
            }
        }

        /// <summary>
        /// 添加控件
        /// </summary>
        private TabItem AddAnalysisSettingControl(IAnalysisSettingControl ctrl, string title)
        {
            var tab = new TabItem();
            tab.Header = title;
            ((UserControl)ctrl).Margin = new Thickness(10);
            tab.Content = ctrl;

            this.ctrlTab.Items.Add(tab);
            // Initialize runs only after the tab is already in ctrlTab. The returned TabItem lets
            // the caller select the new tab.
            ctrl.Initialize();

            return tab; ;
        }

        /// <summary>
        /// 判断是否已经更改过设置
        /// </summary>
        /// <returns></returns>
        private bool IsSettingsChanged()
        {
            var ctrls = GetSettingControls();
            // Any stops at the first changed control. With no tabs it returns false, so closing
            // never prompts.
            return ctrls.Any(x => x.IsChanged());
        }

        /// <summary>
        /// 保存前验证
        /// </summary>
        private bool ValidateBeforeSave()
        {
            var ctrls = GetSettingControls();
            // i follows the tab index alongside the controls, which works because
            // GetSettingControls returns them in ctrlTab order. Checking stops at the first
            // failure, so later tabs are not validated.
            int i = 0;
            foreach (var ctrl in ctrls)
            {
                if (!ctrl.ValidateBeforeSave())
                {
                    (this.ctrlTab.Items[i] as TabItem).IsSelected = true;
                    return false;
                }
                i++;
            }
            return true;
        }

        /// <summary>
        /// 保存设置到实验
        /// </summary>
        private void SaveSettings()
        {
            var ctrls = GetSettingControls();
            // The flags are cleared, then each changed control ORs in its category. For example,
            // changed controls reporting categories A and B leave A | B; if nothing changed the
            // value stays 0. Unchanged controls are never asked to accept.
            ChangedSettingCategory = 0;
            foreach (var ctrl in ctrls)
            {
                if (ctrl.IsChanged())
                {
                    this.ChangedSettingCategory |= ctrl.SettingCategory;
                    ctrl.AcceptChange();
                }
            }
        }

        /// <summary>
        /// 获取所有设置控件
        /// </summary>
        /// <returns></returns>
        private IEnumerable<IAnalysisSettingControl> GetSettingControls()
        {
            // ToArray takes a snapshot of the current tabs. The cast throws if any tab's content
            // does not implement IAnalysisSettingControl.
            return this.ctrlTab.Items.Cast<TabItem>().Select(x => (IAnalysisSettingControl)x.Content).ToArray();
        }

     
    }
}
