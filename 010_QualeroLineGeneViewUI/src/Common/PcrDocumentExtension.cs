/*
 * Extension methods that save, save-as and close experiment and gene study documents. Save writes
 * to FilePath and falls back to SaveAs when there is no path. SaveAs asks for a path, stores it,
 * then calls Save again. Close may ask whether to save and then calls Save. Save exceptions are
 * shown to the user and turn into a false result.
 */
using Qualero.LineGene;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI;
using Qualero.LineGene.View.UI.Common;
using static Qualero.LineGene.WaitBoxHelper;
using System;
using System.IO;
using System.Windows;
namespace Qualero.LineGene.View.UI.Common {
    public static class PcrDocumentExtension {
        static ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// An experiment view model takes precedence over a study view model. True is returned only
        /// after a file was written. With no path and saveAsIfPathNotExists false, the result is
        /// false.
        /// </summary>
        public static bool Save(this PcrDocument doc, bool saveAsIfPathNotExists = true) {
            try {
                if (doc.ExperimentViewModel != null) {
                    doc.ExperimentViewModel.OnContentChanged();
                    if (string.IsNullOrEmpty(doc.FilePath)) {
                        if (saveAsIfPathNotExists) {
                            var initDocumentName = ExperimentFileHelper.GetSaveFileName(doc.Experiment);
                            return doc.SaveAs(initDocumentName);
                        }
                        return false;
                    } else {
                        var expr = doc.ExperimentViewModel.Experiment;
                        // IsNeedAnalyzeAgain is set only for the write, from whether the analysis
                        // settings changed. The finally block restores the in-memory value even on
                        // an early return or an exception.
                        bool tempIsNeedAnalyzeAgain = expr.Analysis.IsNeedAnalyzeAgain;
                        try {
                            expr.Analysis.IsNeedAnalyzeAgain = doc.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged();
                            UIServiceDataProvider.SaveExperiment(expr, doc.FilePath);
                            // Server experiments outside single mode are also uploaded. Without a
                            // connection or logged-in user, a warning appears and false is
                            // returned, although the local file was already written.
                            if (!AppHelper.IsSingleMode && doc.IsOpenServerExpr) {
                                if (!UpperService.Current.IsConnected || UpperService.CurrentUserSet.UserInfo == null) {
                                    MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.LoginFirst"));
                                    return false;
                                }
                                WaitBox.Process(x => {
                                    // An upload result of 0 only shows a warning; Save still
                                    // returns true.
                                    if (UpperService.Current.ExperServProvider.UploadExper(doc.Experiment)==0)
                                        MsgBox.ShowWarning(I18nHelper.GetMessage("ExperManagementWindow.UpdateFail"));
                                }, I18nHelper.GetMessage("WaitBox.Save"));
                            }
                            doc.ExperimentViewModel.FireIsArchivedChanged();
                            doc.ExperimentViewModel.AcceptChange();
                            (Application.Current.MainWindow as IMainWindow).ResetDocumentPath();
                        } finally {
                            expr.Analysis.IsNeedAnalyzeAgain = tempIsNeedAnalyzeAgain;
                        }
                    }
                    // Reached only after the file at the existing path was written.
                    return true;
                } else if (doc.StudyViewModel != null) {
                    // A study with no path and saveAsIfPathNotExists false falls through to the
                    // final false.
                    if (string.IsNullOrEmpty(doc.FilePath)) {
                        if (saveAsIfPathNotExists) {
                            var initDocumentName = GeneStudyFileHelper.GetSaveFileName(doc.StudyViewModel.StudyInfo);
                            return doc.SaveAs(initDocumentName);
                        }
                    } else {
                        GeneStudyFileHelper.Save(doc.FilePath, doc.StudyViewModel.StudyInfo);
                        doc.StudyViewModel.AcceptChange();
                        (Application.Current.MainWindow as IMainWindow).ResetDocumentPath();
                        return true;
                    }
                }
            } catch (Exception e) {
                // IO and permission errors show their own message. Any other exception is logged
                // and replaced by a generic save-failed message.
                if (e is IOException || e is UnauthorizedAccessException) {
                    MsgBox.ShowError(e.Message);
                }else {
                    logger.Error(e);
                    MsgBox.ShowError(I18nHelper.GetMessage("File.SaveFileFialed"));
                }
                
            }
            return false;
        }
        /// <summary>
        /// The file filter follows the document kind. A cancelled dialog returns false and leaves
        /// FilePath unchanged. Once a path is set, the inner Save no longer takes the SaveAs
        /// branch.
        /// </summary>
        public static bool SaveAs(this PcrDocument doc, string defaultFileName="") {
            string fileFilter = null;
            if (doc.ExperimentViewModel != null)
                fileFilter = I18nHelper.GetMessage("PcrFileFilter.Experiment");
            else if (doc.StudyViewModel != null)
                fileFilter = I18nHelper.GetMessage("StudyFileFilter");
            string saveFilePath = FileNameGetter.GetSaveFileName(
                fileFilter,
                x => { x.DefaultFileName = defaultFileName; });
            if (!string.IsNullOrEmpty(saveFilePath)) {
                doc.FilePath = saveFilePath;
                return doc.Save();
            }
            return false;
        }
        /// <summary>
        /// Returns true when the document may be closed. Yes saves first, No closes without saving,
        /// and Cancel keeps the document open.
        /// </summary>
        public static bool Close(this PcrDocument doc) {
            if (doc.DocumentType == PcrDocumentType.GeneStudy) {
                if (doc.StudyViewModel.IsChanged()) {
                    string fileName = doc.StudyViewModel.StudyName;
                    if (!string.IsNullOrEmpty(doc.FilePath))
                        fileName = System.IO.Path.GetFileName(doc.FilePath);
                    var result = Qualero.LineGene.MsgBoxHelper.MsgBox.ShowYesNoCancel(
                        I18nHelper.GetMessage("ConfirmSaveBeforeCloseA", fileName));
                    if (result == MsgBoxResult.Yes) {
                        return doc.Save();
                    } else if (result == MsgBoxResult.Cancel) {
                        return false;
                    }
                }
            } else {
                doc.ExperimentViewModel.OnContentChanged();
                // Archived experiments close without any prompt.
                if (doc.Experiment.IsArchivedExperiment()) {
                    return true;
                }
                //如果实验正在运行，且处于单机模式模式则禁止关闭实验
                if (doc.IsRunning) {
                    if (!AppHelper.IsOnlineMode) {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("CannotCloseFileWhenExperimentIsRunning"));
                        return false;
                    }
                }
                // A new experiment with no path always prompts, even when nothing changed. If the
                // chosen save fails, the document stays open.
                if (string.IsNullOrEmpty(doc.FilePath) || doc.ExperimentViewModel.HasChanged()) {
                    string fileName = doc.Experiment.Properties.Name;
                    if (!string.IsNullOrEmpty(doc.FilePath))
                        fileName = System.IO.Path.GetFileName(doc.FilePath);
                    var result = Qualero.LineGene.MsgBoxHelper.MsgBox.ShowYesNoCancel(
                        I18nHelper.GetMessage("ConfirmSaveBeforeCloseA", fileName));
                    if (result == MsgBoxResult.Yes) {
                        if (!doc.Save())
                            return false;
                    } else if (result == MsgBoxResult.Cancel) {
                        return false;
                    }
                }
                //在线模式下，如果实验运行或暂停则强制先结束实验
                if (AppHelper.IsOnlineMode) {
                    if (doc.IsRunning) {
                        //强制结束实验
                        RunExperimentManager.Instance.RunExperimentController.ExpService.SetExperimentStopReason(ExperimentStopReason.ExpEnded);
                    }
                }
            }
            return true;
        }
    }
}
