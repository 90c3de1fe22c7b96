/*
 * Runs the analysis flow for a PCR document from the view layer. ShowAnalysisSettings checks that
 * the experiment has results and that the plate has tasks. It then snapshots the current analysis
 * setting, shows the settings dialog and, on OK, calls Analyze with that snapshot. Analyze runs
 * either the SNP-only service or the full analysis inside a wait box and fires the success event
 * through the dispatcher. On an exception it puts the snapshot back as the experiment's setting.
 */
using System.Linq;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Windows;
using static Qualero.LineGene.WaitBoxHelper;
using System;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// AnalysisHelper.cs
    /// 帮助类
    /// 根据View层的需求,调用Core层提供的服务,最好做到一行调用代码
    /// </summary>
    public static class UIAnalysisHelper
    {
        public static void ShowAnalysisSettings(PcrDocument document)
        {
            // Returns silently, without any message, when the experiment has no result.
            if(!document.Experiment.HasResult())
            {
                return;
            }

            // PrepareAnalysisSetting runs here only if the plate setting changed; Analyze runs it
            // again in every case.
            if (document.ExperimentViewModel.AnalysisSettingInfoModel.IsPlateSettingChanged())
            {
                AnalysisHelper.PrepareAnalysisSetting(document.Experiment);
            }

            // If no well on the plate has any task, a warning is shown and the dialog never opens.
            if (!document.ExperimentViewModel.Experiment.Plate.Wells.Any(x => x.Tasks.Count > 0))
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("Setup.PleaseSetPlate"));
                return;
            }

            // Deep copy taken before the dialog opens, so that Analyze can restore it if the
            // analysis throws.
            AnalysisSetting oldSetting = document.Experiment.Analysis.Setting.DeepClone();

            var dialog = new AnalysisSettingWindow();
            dialog.Owner = Application.Current.MainWindow;
            dialog.ExperimentViewModel = document.ExperimentViewModel;
            if (dialog.ShowDialog() == true)
            {
                var infoModel = document.ExperimentViewModel.AnalysisSettingInfoModel;
                var onlySnpSettingChange = false;
                // The SNP-only path is taken only when the dialog reports the SnP category and
                // neither the passive setting nor the plate setting changed; any other change runs
                // the full analysis.
                if (dialog.ChangedSettingCategory==AnalysisSettingCategory.SnP &&
                    !infoModel.IsPassiveChanged() && !infoModel.IsPlateSettingChanged())
                {
                    onlySnpSettingChange = true;
                }
                DispatcherHelper.DoEvents();
                Analyze(document,oldSetting,onlySnpSettingChange);
            }
        }

        /// <summary>
        /// setting is used only to restore the experiment's setting after an exception; null skips
        /// the restore.
        /// </summary>
        public static void Analyze(PcrDocument document, AnalysisSetting setting ,bool onlySnpSettingChange=false)
        {
            try
            {
                // Checked again because callers can reach Analyze directly; this return happens
                // before the wait box starts.
                if (!document.ExperimentViewModel.Experiment.Plate.Wells.Any(x => x.Tasks.Count > 0))
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("Setup.PleaseSetPlate"));
                    return ;
                }

                // The lambda is passed to WaitBox.Process with the Analysis.Analysising message;
                // PrepareAnalysisSetting runs first on both paths.
                WaitBox.Process(x =>
                {
                    AnalysisHelper.PrepareAnalysisSetting(document.Experiment);
                    if (onlySnpSettingChange)
                    {
                        ServiceHelper.GetAnalysisService().ExcuteForSnpSettingChanged(document.Experiment);
                    }
                    else
                    {
                        Controllers.DataProvider.UIServiceDataProvider.Analyze(document.Experiment);
                    }
                    Models.Events.Delegates.NoArgDelegate method = () =>
                    {
                        document.ExperimentViewModel.FireAnalysisSuccessEvent();
                    };
                    // Dispatcher.Invoke runs the success event on the application's dispatcher at
                    // Background priority and waits until it finishes.
                    Application.Current.Dispatcher.Invoke(method, System.Windows.Threading.DispatcherPriority.Background);
                }, I18nHelper.GetMessage("Analysis.Analysising"));
                // Only the next statement is conditional: relative quantitative experiments get
                // their endogenous controls synchronized with the RQ analysis setting after the
                // wait box returns.
                if(document.Experiment.Properties.ExperimentType == ExperimentType.RelativeQuantitativeExperiment)
                document.ExperimentViewModel.BaseInfoViewModel.Detectors.SynchronousEndogenousControlWithRqAnalysisSetting();
            }
            catch (Exception e)
            {
                // Rolls back to the snapshot, logs the exception and shows its message after the
                // failure text.
                if (setting != null)
                {
                    document.Experiment.Analysis.Setting = setting;
                }
                AppCommon.Logger.Error(e);
                MsgBox.ShowError(I18nHelper.GetMessage("Analysis.AnalysisFialed") + Environment.NewLine + e.Message);
            }
        }
    }
}
