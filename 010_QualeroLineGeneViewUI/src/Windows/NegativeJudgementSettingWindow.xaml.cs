/*
 * Edits the negative-judgement values of every assay under the given detectors, plus a default
 * setting that the caller supplies through DefaultJudgementSetting. Each assay is wrapped in an
 * _AssayViewModel that copies its values, so grid edits stay in the wrappers until OK writes them
 * back to the assays and rebuilds DefaultJudgementSetting from the default-section controls.
 * DefaultJudgementSetting must be set before the window loads, because This_Loaded reads it.
 * Closing without OK compares each wrapper with its assay and the default with the controls, and
 * asks before discarding.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
    public partial class NegativeJudgementSettingWindow : Window
    {
        public IEnumerable<Detector> Detectors { get; set; }
        public NegativeJudgementSetting DefaultJudgementSetting { get; set; }
        /// <summary>
        /// This constructor assigns no grid items.
        /// </summary>
        public NegativeJudgementSettingWindow()
        {
            InitializeComponent();
            List<KeyValuePair<int, string>> judgesInGui;
            // The entry with key 0 and empty text lets a grid row show no judgement; the default
            // combo box drops it below.
            judgesInGui = new List<KeyValuePair<int, string>>{
                new KeyValuePair<int, string>(0, ""),
                new KeyValuePair<int, string>((int)NegativeJudgementTargets.JudgeConcentration, I18nHelper.GetMessage("NegativeJudgementSettingWindow.JudgeConcentration")),
                new KeyValuePair<int, string>((int)NegativeJudgementTargets.JudgeCt, I18nHelper.GetMessage("NegativeJudgementSettingWindow.JudgeCt"))
            };
            (dgAssays.Columns.OfType<Microsoft.Windows.Controls.DataGridComboBoxColumn>().First()).ItemsSource = judgesInGui;

            // The list is copied so that removing the blank entry leaves the grid column's list
            // intact; afterwards index 0 is concentration and index 1 is Ct.
            judgesInGui = judgesInGui.ToList();//copy
            judgesInGui.RemoveAt(0);
            cmbDefaultJudgement.ItemsSource = judgesInGui;
        }

        public NegativeJudgementSettingWindow(DetectorCollection detectors)
        {
            InitializeComponent();
            List<KeyValuePair<int, string>> judgesInGui;
            judgesInGui = new List<KeyValuePair<int, string>>{
                new KeyValuePair<int, string>(0, ""),
                new KeyValuePair<int, string>((int)NegativeJudgementTargets.JudgeConcentration, I18nHelper.GetMessage("NegativeJudgementSettingWindow.JudgeConcentration")),
                new KeyValuePair<int, string>((int)NegativeJudgementTargets.JudgeCt, I18nHelper.GetMessage("NegativeJudgementSettingWindow.JudgeCt"))
            };
            (dgAssays.Columns.OfType<Microsoft.Windows.Controls.DataGridComboBoxColumn>().First()).ItemsSource = judgesInGui;

            judgesInGui = judgesInGui.ToList();//copy
            judgesInGui.RemoveAt(0);
            cmbDefaultJudgement.ItemsSource = judgesInGui;

            Detectors = detectors;
            // One wrapper is created per assay across all detectors, taken in detector order.
            var assayViewModels = (from x in Detectors.SelectMany(x=>x.Assays) select new _AssayViewModel(x)).ToList();
            dgAssays.ItemsSource = assayViewModels;
        }
        /// <summary>
        /// The wrapper keeps the Assay so OK can write back to it and IsChanged can compare against
        /// it, while the grid edits only the copied properties.
        /// </summary>
        private class _AssayViewModel
        {
            public readonly Assay Assay;
            public _AssayViewModel(Assay assay)
            {
                this.Assay = assay;
                this.ReferenceConcentration = assay.ReferenceConcentration;
                this.ReferenceCt = assay.ReferenceCt;
                this.Judgement = (int)assay.Judgement;
                this.PrintReferenceValue = assay.PrintReferenceValue; //打印阴性判断基准值
                this.CanEdit = true;
            }
            /// <summary>
            /// A wrapper built this way has no Assay, so its name properties return empty strings.
            /// </summary>
            public _AssayViewModel()
            {
                this.Assay = null;
                this.ReferenceConcentration = null;
                this.ReferenceCt = null;
                this.Judgement = 0;
                this.PrintReferenceValue = null; //打印阴性判断基准值
                this.CanEdit = true;
            }
            public string TargetName { get { return this.Assay != null ? this.Assay.Detector.Name : ""; } }
            public string AssayName { get { return this.Assay != null ? this.Assay.Name : ""; } }
            public string DyeName { get { return this.Assay != null ? this.Assay.DyeName : ""; } }
            public double? ReferenceConcentration { get; set; }
            public double? ReferenceCt { get; set; }
            public string PrintReferenceValue { get; set; }
            public int Judgement { get; set; }
            public bool CanEdit { get; set; }
        }

        private int Add_Null = 0;
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            List<_AssayViewModel> assayViewModels = (List<_AssayViewModel>)dgAssays.ItemsSource;
            foreach (var item in assayViewModels)
            {
                item.Assay.ReferenceConcentration = item.ReferenceConcentration;
                item.Assay.ReferenceCt = item.ReferenceCt;
                // The grid's integer is cast back to the enum; choosing the blank entry stores 0.
                item.Assay.Judgement = (NegativeJudgementTargets)item.Judgement;
                item.Assay.PrintReferenceValue = item.PrintReferenceValue; //打印阴性判断基准值
            }

            // The caller reads DefaultJudgementSetting once the dialog returns true.
            this.DefaultJudgementSetting = GetInputDefaultSetting();
            this.DialogResult = true;
        }

        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            if (!AppHelper.IsDiagnosisVersion)
                (dgAssays.Columns[1]).Visibility = Visibility.Collapsed;

            cmbDefaultJudgement.SelectedValue = (int)this.DefaultJudgementSetting.Judgement;
            nudDefaultReferenceConcentration.Value = this.DefaultJudgementSetting.ReferenceConcentration;
            nudDefaultReferenceCt.Value = this.DefaultJudgementSetting.ReferenceCt;

            //阴性判断基准值
            if (string.IsNullOrEmpty(DefaultJudgementSetting.PrintReferenceValue))
            {
                // The empty print text is filled with the localized negative text in both the text
                // box and DefaultJudgementSetting, so the stored setting and the control start
                // from the same value.
                nudPrintReferenceValue.Text = I18nHelper.GetMessage("Report.Ct.Negative");
                DefaultJudgementSetting.PrintReferenceValue = I18nHelper.GetMessage("Report.Ct.Negative");
            }               
            else
                nudPrintReferenceValue.Text = DefaultJudgementSetting.PrintReferenceValue.ToString();
        }

        private NegativeJudgementSetting GetInputDefaultSetting()
        {
            NegativeJudgementSetting judgementSetting = new NegativeJudgementSetting();

            judgementSetting.Judgement = (NegativeJudgementTargets)cmbDefaultJudgement.SelectedValue;
            judgementSetting.ReferenceConcentration = nudDefaultReferenceConcentration.Value;
            judgementSetting.ReferenceCt = nudDefaultReferenceCt.Value;
            judgementSetting.PrintReferenceValue = nudPrintReferenceValue.Text;  //打印阴性判断基准值

            return judgementSetting;
        }

        private bool IsChanged()
        {
            List<_AssayViewModel> assayViewModels = (List<_AssayViewModel>)dgAssays.ItemsSource;
            if (Add_Null == 1)
                assayViewModels.RemoveAt(2);
            foreach (var item in assayViewModels)
            {
                // These are nullable comparisons, so null against a number counts as a change.
                if (item.Assay.ReferenceConcentration != item.ReferenceConcentration)
                    return true;
                if (item.Assay.ReferenceCt != item.ReferenceCt)
                    return true;
                if ((int)item.Assay.Judgement != item.Judgement)
                    return true;
                if (item.Assay.PrintReferenceValue != item.PrintReferenceValue) //打印阴性判断基准值
                    return true;
            }

            if (!this.DefaultJudgementSetting.AreEqual(GetInputDefaultSetting()))
                return true;

            return false;
        }

        private void This_Closing(object sender, CancelEventArgs e)
        {
            if (this.DialogResult != true && IsChanged())
            {
                // The close is cancelled unless the user answers Yes to discarding the changes.
                e.Cancel = MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("NegativeJudgementSettingWindow.ConfirmDiscardChange")) != MsgBoxResult.Yes;
            }
        }

        private void cmbDefaultJudgement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //rule1:选择Ct选项后，如果打印阴性基准值中没有值自动添加阴性文本
            if (cmbDefaultJudgement.SelectedIndex ==1 && string.IsNullOrEmpty(nudPrintReferenceValue.Text))
            {
                nudPrintReferenceValue.Text = I18nHelper.GetMessage("Report.Ct.Negative");
            }
        }
    }
}
