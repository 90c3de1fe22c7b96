/*
 * The SNP analysis settings page: it lists one view model per detector setting of the experiment
 * and offers one data-kind choice, Stabilized or Normalized. When a kind is chosen, it is written
 * to every detector view model. Experiment must be set before Initialize is called, and Initialize
 * fills the list and sets the combo box from the first detector. Edits stay in the view models
 * until AcceptChange saves each one.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels.Analysis;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;
using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// SnpAnalysisSettingControl.xaml 的交互逻辑
    /// </summary>
    public partial class SnpAnalysisSettingControl : UserControl, IAnalysisSettingControl
    {
        private ObservableCollection<SnpDetectorAnalysisSettingViewModel> snpDetectorAnalysisSettingList
            = new ObservableCollection<SnpDetectorAnalysisSettingViewModel>();

        public SnpAnalysisSettingControl()
        {
            this.InitializeComponent();

            // The pairs hold the enum value and its localised label for the combo box.
            List<KeyValuePair<SnpAnalysisDataKind, string>> lstDataKind = new List<KeyValuePair<SnpAnalysisDataKind, string>>();
            lstDataKind.Add(new KeyValuePair<SnpAnalysisDataKind, string>(
                SnpAnalysisDataKind.Stabilized,
                SnpAnalysisDataKind.Stabilized.GetLocalizationString()));
            lstDataKind.Add(new KeyValuePair<SnpAnalysisDataKind, string>(
                SnpAnalysisDataKind.Normalized,
                SnpAnalysisDataKind.Normalized.GetLocalizationString()));

            this.cmbAnalysisDataKind.ItemsSource = lstDataKind;
        }

        public Experiment Experiment
        {
            get;
            set;
        }

        private void cmbAnalysisDataKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cmbAnalysisDataKind.SelectedIndex == -1)
            {
                //什么都不做
            }
            else
            {
                // The cast requires SelectedValue to be a SnpAnalysisDataKind, and the chosen kind
                // overwrites the kind of every detector at once.
                SnpAnalysisDataKind dataKind = (SnpAnalysisDataKind)this.cmbAnalysisDataKind.SelectedValue;
                foreach(var item in this.snpDetectorAnalysisSettingList )
                {
                    item.DataKind = dataKind;
                }
            }
        }

        private void dg_Snp_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.dg_Snp.SelectedItems.Count == 0)
            {
                //什么都不做
            }
            else
            {
                return;
            }
        }

        #region IAnalysisSettingControl 成员

        public void Initialize()
        {
            // The loop appends and does not clear, so calling Initialize a second time duplicates
            // the rows and attaches the handler twice.
            AnalysisSetting setting = this.Experiment.Analysis.Setting;
            foreach (SnpDetectorAnalysisSetting set in setting.SnpSetting.DetectorSettings)
            {
                SnpDetectorAnalysisSettingViewModel settingviewModel = new SnpDetectorAnalysisSettingViewModel(set);
                this.snpDetectorAnalysisSettingList.Add(settingviewModel);
            }

            // First throws if the experiment has no SNP detector settings. The combo box shows
            // only the first detector's kind, even when the detectors differ.
            this.cmbAnalysisDataKind.SelectedValue = setting.SnpSetting.DetectorSettings.First().DataKind;

            // The handler is attached after the initial value is set, so loading that value is not
            // pushed to every detector through this subscription.
            this.cmbAnalysisDataKind.SelectionChanged += new SelectionChangedEventHandler(cmbAnalysisDataKind_SelectionChanged);


            this.dg_Snp.ItemsSource = this.snpDetectorAnalysisSettingList;
        }



        public bool IsChanged()
        {
            // Returns true as soon as any detector view model reports a change, and false for an
            // empty list.
            return this.snpDetectorAnalysisSettingList.Any(s => s.HasChanged());
        }

        public void AcceptChange()
        {
            foreach (var d in this.snpDetectorAnalysisSettingList)
            {
                // Each view model writes its own edits back, with no validation first.
                d.Save();
            }
        }

        public bool ValidateBeforeSave()
        {
            // Always returns true, so this page never blocks a save.
            return true;
        }

        public AnalysisSettingCategory SettingCategory
        {
            get { return AnalysisSettingCategory.Snp; }
        }

        #endregion IAnalysisSettingControl 成员
    }
}
