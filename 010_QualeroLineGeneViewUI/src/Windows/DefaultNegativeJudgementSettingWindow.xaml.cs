/*
 * Lets the user view and change the default negative-judgement setting: which target is judged
 * (concentration or Ct) and the two reference values. When the window loads, it reads the stored
 * default through NegativeJudgementHelper, shows it in the controls and keeps it in _oldSetting.
 * OK builds a new setting from the controls and saves it as the default. Closing any other way
 * compares the controls with _oldSetting and asks before discarding the edits.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Qualero.LineGene.View.UI.Windows
{
    public partial class DefaultNegativeJudgementSettingWindow : System.Windows.Window
    {
        public DefaultNegativeJudgementSettingWindow()
        {
            InitializeComponent();
            List<KeyValuePair<int, string>> judgesInGui;
            // The keys are the enum's integer values, so the value the combo box holds can be cast
            // straight back to NegativeJudgementTargets in GetInputDefaultSetting.
            judgesInGui = new List<KeyValuePair<int, string>>{
                new KeyValuePair<int, string>((int)NegativeJudgementTargets.JudgeConcentration, I18nHelper.GetMessage("DefaultNegativeJudgementSettingWindow.JudgeConcentration")),
                new KeyValuePair<int, string>((int)NegativeJudgementTargets.JudgeCt, I18nHelper.GetMessage("DefaultNegativeJudgementSettingWindow.JudgeCt"))
            };
            cmbDefaultJudgement.ItemsSource = judgesInGui;

        }

        /// <summary>
        /// Snapshot of the stored default, filled in This_Loaded, which IsChanged uses as the
        /// baseline.
        /// </summary>
        private NegativeJudgementSetting _oldSetting;

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            NegativeJudgementSetting judgementSetting = GetInputDefaultSetting();
            NegativeJudgementHelper.SaveDefaultSetting(judgementSetting);
            // Setting DialogResult to true closes the window, and This_Closing then skips the
            // discard prompt because DialogResult is true.
            this.DialogResult = true;
        }

        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            _oldSetting = NegativeJudgementHelper.GetDefaultSetting();

            cmbDefaultJudgement.SelectedValue = (int)_oldSetting.Judgement;
            nudDefaultReferenceConcentration.Value = _oldSetting.ReferenceConcentration;
            nudDefaultReferenceCt.Value = _oldSetting.ReferenceCt;
        }

        private NegativeJudgementSetting GetInputDefaultSetting()
        {
            NegativeJudgementSetting judgementSetting = new NegativeJudgementSetting();

            judgementSetting.Judgement = (NegativeJudgementTargets)cmbDefaultJudgement.SelectedValue;
            judgementSetting.ReferenceConcentration = nudDefaultReferenceConcentration.Value;
            judgementSetting.ReferenceCt = nudDefaultReferenceCt.Value;

            return judgementSetting;
        }

        private bool IsChanged()
        {
            // A fresh setting is built from the controls on each call, so the comparison always
            // reflects what is currently entered.
            return !_oldSetting.AreEqual(GetInputDefaultSetting());
        }

        private void This_Closing(object sender, CancelEventArgs e)
        {
            if (this.DialogResult != true && IsChanged())
            {
                // The close is cancelled unless the user answers Yes to discarding the changes.
                e.Cancel = MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("DefaultNegativeJudgementSettingWindow.ConfirmDiscardChange")) != MsgBoxResult.Yes;
            }
        }

    }
}
