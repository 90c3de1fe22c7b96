/*
 * Main shell window of a PCR application. It binds every menu command (file, instrument, tool,
 * analysis, report, data summary and server user commands) to an execute handler and a can-execute
 * check, and hosts the open documents in a navigation list with one content frame. Handlers read
 * the selected document through the shared AppCommon.PcrDocuments collection and
 * GetCurrentExperiment, most exports first check that analysis settings are unchanged, and errors
 * are logged and shown in a message box. Long work runs inside WaitBoxHelper.WaitBox.Process and
 * hands document creation back to the application dispatcher. Startup runs the constructor, which
 * registers the bindings, then Window_Loaded, then Window_ContentRendered, which logs in and opens
 * command-line files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Qualero.LineGene;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.Configs;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Controllers.DataProvider;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.ConsolidatedReports;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Views;
using Qualero.LineGene.View.UI.Wizard.Winows;
using Qualero.LineGene.View.UI.Windows;
using System.Text;
using Qualero.LineGene.Services.FileUpgrade;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Media.Animation;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using System.Linq;
using TargetLibraryEditor = Qualero.LineGene.Services.ExperimentEditHelpers.TargetLibraryEditor;
using Qualero.LineGene.Communications.Protocols;
using CommunicateWithMetroUIHelper = Qualero.LineGene.Services.CommunicateWithMetroUIHelper;
using Color = System.Windows.Media.Color;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IMainWindow
    {
        /// <summary>
        /// Raised by FireOnSampleAutoCompleteColumnChanged. It is a public delegate field rather
        /// than an event, so outside code can assign it as well as add handlers to it.
        /// </summary>
        public EventHandler OnSampleAutoCompleteColumnChanged;
        /// <summary>
        /// Holds the single open query window. Its Closed handler sets it back to null, so the next
        /// query command creates a fresh window instead of activating a closed one.
        /// </summary>
        private DataQueryWindow _currentQueryWindow;
        /// <summary>
        /// Captured once from AppCommon.PcrDocuments when the class is first used; the class reads
        /// the document collection through both names.
        /// </summary>
        private static readonly PcrDocumentCollection PcrDocuments = AppCommon.PcrDocuments;
        /// <summary>
        /// Class logger, used only by DoBeforeMetroCommand and RunFromXmlFile; every other handler
        /// logs through AppCommon.Logger.
        /// </summary>
        private static readonly Qualero.LineGene.Commons.Log.ILogger logger = Qualero.LineGene.Commons.Log.LogManager.GetCurrentClassLogger();

        #region "Analysis Commands"
        //设定命令绑定等
        void RegisterAnalysisCommands()
        {
            // All three analysis commands share OnCanExecuteAnalysisCommand. It enables them only
            // for a finished experiment with results while the Analysis or Report page group is
            // shown.
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.AnalysisSettings,
                    OnExecuteAnalysisSettingsCommand,
                    OnCanExecuteAnalysisCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.Analyze,
                    OnExecuteAnalyzeCommand,
                    OnCanExecuteAnalysisCommand));
            this.CommandBindings.Add(
               new CommandBinding(ManagedDocumentCommands.QcSummary,
                    OnExecuteQcSummaryCommand,
                    OnCanExecuteAnalysisCommand));
        }

        /// <summary>
        /// Queries from any other sender keep the default CanExecute of false. For this window the
        /// current experiment must exist, have results and have RunState Finished, and the current
        /// page group must be Analysis or Report. QC summary also needs quantitative results and no
        /// pending analysis setting change. Example: a finished run viewed in any other page group
        /// stays disabled.
        /// </summary>
        protected virtual void OnCanExecuteAnalysisCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                Experiment exper = GetCurrentExperiment();
                if (exper == null
                    || !exper.HasResult()
                    || exper.RunState != RunStatus.Finished)
                {
                    e.CanExecute = false;
                }
                else
                {
                    // Current is read without a null check. A non-null experiment from
                    // GetCurrentExperiment implies that a current document exists.
                    string groupname = PcrDocuments.Current.PcrPageNavigator.GetCurrentPageGroupName();
                    if (groupname != UIConsts.GroupName_Analysis && groupname != UIConsts.GroupName_Report)
                    {
                        e.CanExecute = false;
                    }
                    else
                    {
                        if (e.Command == ManagedDocumentCommands.QcSummary)
                        {
                            // While IsSettingChanged reports true, or while no quantitative result
                            // exists, the QC summary stays disabled and the method returns before
                            // the final assignment.
                            if (!AppCommon.PcrDocuments.Current.Experiment.HasQuanResult() || AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                            {
                                e.CanExecute = false;
                                return;
                            }
                        }
                        e.CanExecute = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the analysis settings UI for the current document. e.Handled is set before the
        /// try, so the command counts as handled even when the helper throws; the error is then
        /// logged and its message shown.
        /// </summary>
        protected virtual void OnExecuteAnalysisSettingsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                UIAnalysisHelper.ShowAnalysisSettings(AppCommon.PcrDocuments.Current);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Re-analyzes the current document through UIAnalysisHelper.Analyze, passing null and
        /// false as its two extra arguments.
        /// </summary>
        protected virtual void OnExecuteAnalyzeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                UIAnalysisHelper.Analyze(AppCommon.PcrDocuments.Current, null, false);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Navigates to the QC summary page of the Report group. The finally block clears
        /// IsInConsolidatedReport whether or not navigation succeeded.
        /// </summary>
        protected virtual void OnExecuteQcSummaryCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                PcrDocuments.Current.PcrPageNavigator.Navigate(UIConsts.GroupName_Report, UIConsts.Uri_Report_QcSummaryReportPage);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
            finally
            {
                PcrDocuments.Current.ExperimentViewModel.IsInConsolidatedReport = false;
            }
        }
        #endregion
        #region "DataSummary Commands"
        /// <summary>
        /// True only for a current document whose type is neither NormalExperiment nor System. Path
        /// display, closing by double-clicking the title, and the view refresh after a setup import
        /// all depend on it.
        /// </summary>
        public bool IsCurrentDocuemt
        {
            get
            {
                return
                    AppCommon.PcrDocuments.Current != null
                    && AppCommon.PcrDocuments.Current.DocumentType != PcrDocumentType.NormalExperiment
                    && AppCommon.PcrDocuments.Current.DocumentType != PcrDocumentType.System;
            }
        }
        //设定命令绑定等
        void RegisterDataSummaryCommands()
        {
            // The query and archive-directory commands are always enabled for this window. Export
            // and archive depend on the current experiment; see OnCanExecuteDataSummaryCommand.
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SampleResultQuery,
                    OnExecuteSampleResultQueryCommand,
                    OnCanExecuteDataSummaryCommand));
            this.CommandBindings.Add(
                new CommandBinding(
                    ManagedDocumentCommands.ExportSampleResultToDb,
                    OnExecuteExportSampleResultToDbCommand,
                    OnCanExecuteDataSummaryCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ArchivedExperimentDirectory,
                    OnExecuteArchivedExperimentDirectoryCommand,
                    OnCanExecuteDataSummaryCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExperimentArchive,
                    OnExecuteExperimentArchiveCommand,
                    OnCanExecuteDataSummaryCommand));
        }

        /// <summary>
        /// Checks the command first and the experiment second. Query and archive directory need
        /// nothing. Every other command needs a current experiment. Database export needs
        /// quantitative results, and archiving needs a finished run with results. Anything else
        /// passes. Queries from other senders keep the default false.
        /// </summary>
        protected virtual void OnCanExecuteDataSummaryCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                if (e.Command == ManagedDocumentCommands.SampleResultQuery
                    || e.Command == ManagedDocumentCommands.ArchivedExperimentDirectory)
                {
                    e.CanExecute = true;
                }
                else
                {
                    Experiment exper = GetCurrentExperiment();
                    if (exper == null)
                    {
                        e.CanExecute = false;
                    }
                    else if (e.Command == ManagedDocumentCommands.ExportSampleResultToDb
                        || e.Command == ManagedDocumentCommands.ExportSampleResultToCsv)
                    {
                        e.CanExecute = exper.HasQuanResult();
                    }
                    else if (e.Command == ManagedDocumentCommands.ExperimentArchive)
                    {
                        e.CanExecute = exper.RunState == RunStatus.Finished && exper.HasResult();
                    }
                    else e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// Opens the sample result query window as a modeless window, or brings the existing one
        /// forward.
        /// </summary>
        protected virtual void OnExecuteSampleResultQueryCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                // Single-instance rule: create and show a window when none exists, otherwise
                // activate the one already shown.
                if (_currentQueryWindow == null)
                {
                    _currentQueryWindow = new Windows.DataQueryWindow();
                    // Clearing the field on close lets the next command create a new window
                    // instead of calling Activate on a closed one.
                    _currentQueryWindow.Closed += (sender1, e1) =>
                                                      {
                                                          _currentQueryWindow = null;
                                                      };
                    _currentQueryWindow.Show();
                }
                else
                {
                    _currentQueryWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Exports the current experiment's sample results into a database file the user picks.
        /// Export is refused while analysis settings are changed and not yet re-analyzed.
        /// Cancelling the dialog gives an empty path and ends the command quietly.
        /// </summary>
        protected virtual void OnExecuteExportSampleResultToDbCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("CannotExportToDbBecauseOfNeedAnayzeAgain"));
                    return;
                }
                // The configured database path seeds the save dialog. OverwritePrompt is off, so
                // picking an existing file raises no overwrite question.
                string dbPath = AppHelper.Config.GetDataQueryFilePath();
                dbPath = FileDlgHelper.Save(I18nHelper.GetMessage("DataQueryFileFilter"),
                    x =>
                    {
                        x.DefaultFileName = dbPath;
                        x.OverwritePrompt = false;
                    }).GetFilename();
                if (String.IsNullOrEmpty(dbPath)) return;
                Experiment exper = GetCurrentExperiment();
                ISubMainWindowPage subPage = PcrDocuments.Current.MainPage as ISubMainWindowPage;
                // When the document's current sub-page is an InspectionPage, sample reports are
                // not prepared again before export. On every other page PrepareSampleReports runs
                // first.
                if (subPage != null && subPage.CurrentPage != null && typeof(InspectionPage).IsInstanceOfType(subPage.CurrentPage))
                {
                    //do nothing
                }
                else
                {
                    ExperimentEditor.PrepareSampleReports(exper);
                }
                // The DataAccessor is built on the chosen path with null as its second argument
                // and handed to the exporter, which writes when Execute is called.
                Qualero.LineGene.Services.DataQuery.ExperToDbExporter exporter =
                    new Qualero.LineGene.Services.DataQuery.ExperToDbExporter(exper, new Qualero.LineGene.Services.DataQuery.DataAccessor(dbPath, null));
                exporter.Execute();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Shows the archive directory dialog modally over this window.
        /// </summary>
        protected virtual void OnExecuteArchivedExperimentDirectoryCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                ExperimentArchivedDirectoryWindow dlg = new ExperimentArchivedDirectoryWindow();
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Archives the current experiment after three checks in order: an experiment exists,
        /// analysis settings are not pending re-analysis, and an archive directory is configured.
        /// If no directory is set, the directory dialog opens, and the command stops when the user
        /// still leaves it unset.
        /// </summary>
        protected virtual void OnExecuteExperimentArchiveCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                Experiment exper = GetCurrentExperiment();
                if (exper == null) return;
                // OnContentChanged is called before IsSettingChanged is read. The Excel, text,
                // inspection and template paths in this class use the same order.
                AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
                if (AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("CannotArchiveBecauseOfNeedAnayzeAgain"));
                    return;
                }
                if (String.IsNullOrEmpty(AppHelper.UserConfig.ExperimentArchivedDirectory))
                {
                    ExperimentArchivedDirectoryWindow dlg = new ExperimentArchivedDirectoryWindow();
                    dlg.Owner = this;
                    dlg.ShowDialog();
                    if (String.IsNullOrEmpty(AppHelper.UserConfig.ExperimentArchivedDirectory)) return;
                }
                // Archive returns the written path, which is inserted into the success message.
                string path = ExperimentArchiveService.Archive(exper);
                MsgBox.ShowInformation(I18nHelper.GetMessage("ExperimentArchivedSuccessA", path));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        #endregion
        #region "File Commands"
        //设定命令绑定等
        void RegisterFileCommands()
        {
            // Ctrl+N is bound with CommandParameter "1". OnExecuteFileCommand parses that text, so
            // the shortcut creates an absolute quantification experiment through NewDocuemnt(1).
            CommandBinding commandBind = new CommandBinding(ManagedDocumentCommands.NewDocument, OnExecuteFileCommand, OnCanExecuteFileCommand);
            InputBinding inputBind = new InputBinding(commandBind.Command, new KeyGesture(Key.N, ModifierKeys.Control)) { CommandParameter = "1" };
            this.InputBindings.Add(inputBind);
            this.CommandBindings.Add(commandBind);
            // Commands with their own execute handlers still share OnCanExecuteFileCommand, which
            // gates them on document count, document type, results or instrument status.
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.NewGeneStudy, OnExecuteNewGeneStudyCommand, OnCanExecuteFileCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.WizardDocument, OnExecuteWizardCommand, OnCanExecuteFileCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.OpenRack, OnExecuteOpenRackCommand, OnCanExecuteFileCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.CloseRack, OnExecuteCloseRackCommand, OnCanExecuteFileCommand));

            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SaveCurrent,
                    OnExecuteSaveCommand,
                    OnCanExecuteFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SaveAs,
                    OnExecuteSaveAsCommand,
                    OnCanExecuteFileCommand));
            // SaveAsTemplate, Exit, Open, CloseTab, Import and the Excel and text exports are all
            // routed to OnExecuteFileCommand, which branches on e.Command.
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SaveAsTemplate,
                    OnExecuteFileCommand,
                    OnCanExecuteFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExportStandardCurve,
                    OnExecuteExportStandardCurveCommand,
                    OnCanExecuteExportStandardCurveCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.Exit,
                    OnExecuteFileCommand,
                    OnCanExecuteFileCommand));

            // Ctrl+O carries no parameter; the Open branch does not need one.
            commandBind = new CommandBinding(ManagedDocumentCommands.Open, OnExecuteFileCommand, OnCanExecuteFileCommand);
            inputBind = new InputBinding(commandBind.Command, new KeyGesture(Key.O, ModifierKeys.Control));
            this.InputBindings.Add(inputBind);
            this.CommandBindings.Add(commandBind);
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.ImportFileSetting, OnExecuteImportFileSettingCommand, OnCanExecuteImportFileSettingCommand));

            
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.CloseTabCommand,
                    OnExecuteFileCommand,
                    OnCanExecuteFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.Import,
                    OnExecuteFileCommand,
                    OnCanExecuteFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExportToExcelCommand,
                    OnExecuteFileCommand,
                    OnCanExecuteFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExportToTextCommand,
                    OnExecuteFileCommand,
                    OnCanExecuteFileCommand));
            // FileInfo, import and export of corrections, and raw data export use
            // OnCanExecuteExperFileCommand, which looks at the experiment's results and
            // calibration state.
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.FileInfo,
                    OnExecuteFileInfoCommand,
                    OnCanExecuteExperFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ImportCorrection,
                    OnExecuteImportCorrectionCommand,
                    OnCanExecuteExperFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExportCorrection,
                    OnExecuteExportCorrectionCommand,
                    OnCanExecuteExperFileCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExportRawData,
                    OnExecuteExportRawDataCommand,
                    OnCanExecuteExperFileCommand));
        }

        /// <summary>
        /// Dispatches several file commands by e.Command and marks each one handled. It does
        /// nothing when an earlier handler already set Handled. Exceptions end here, including
        /// Excel COM errors that ExportToExcel wraps and rethrows, and are logged and shown.
        /// </summary>
        protected virtual void OnExecuteFileCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (!e.Handled)
                {
                    if (e.Command == ManagedDocumentCommands.Exit)
                    {
                        App.Current.MainWindow.Close();
                        e.Handled = true;
                    }
                    else if (e.Command == ManagedDocumentCommands.SaveAsTemplate)
                    {
                        saveAsTemplate();
                        e.Handled = true;
                    }
                    else if (e.Command == ManagedDocumentCommands.NewDocument)
                    {
                        // The parameter text is parsed as an integer: "1" gives 1 and an absolute
                        // quantification document. A non-numeric parameter throws FormatException,
                        // which the catch below reports.
                        int type = Int32.Parse(e.Parameter.ToString());
                        NewDocuemnt(type);
                        e.Handled = true;
                    }
                    else if (e.Command == ManagedDocumentCommands.Open)
                    {
                        OpenExperiment();
                        e.Handled = true;
                    }
                    else if (e.Command == ManagedDocumentCommands.CloseTabCommand)
                    {
                        CloseDocument(e);
                        e.Handled = true;
                    }
                    else if (e.Command == ManagedDocumentCommands.ExportToExcelCommand)
                    {
                        ExportToExcel();
                        e.Handled = true;
                    }
                    else if (e.Command == ManagedDocumentCommands.ExportToTextCommand)
                    {
                        ExportToText();
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Evaluated only for this window and only when a document is current. It starts from true
        /// and narrows per command. New, new gene study and open compare the document count with
        /// UIConsts.MaxAvailableDocuments using &lt;=. Example: with a limit of 10 and 10 documents
        /// open, a Home document included when present, the commands stay enabled; at 11 they turn
        /// off.
        /// </summary>
        protected virtual void OnCanExecuteFileCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                if (AppCommon.PcrDocuments.Current != null)
                {
                    e.CanExecute = true;
                    PcrDocument pcrDoc = AppCommon.PcrDocuments.Current;
                    if (e.Command == ManagedDocumentCommands.NewDocument || e.Command == ManagedDocumentCommands.NewGeneStudy || e.Command == ManagedDocumentCommands.Open)
                    {
                        e.CanExecute = AppCommon.PcrDocuments.Count <= UIConsts.MaxAvailableDocuments;
                    }
                    else if (e.Command == ManagedDocumentCommands.SaveCurrent || e.Command == ManagedDocumentCommands.SaveAs)
                    {
                        e.CanExecute = pcrDoc.DocumentType != PcrDocumentType.System;
                    }
                    else if (e.Command == ManagedDocumentCommands.Import)
                    {
                        e.CanExecute = pcrDoc.Experiment != null;
                    }
                    else if (e.Command == ManagedDocumentCommands.SaveAsTemplate)
                    {
                        // Templates need an experiment. In the diagnosis version, relative
                        // quantification and SNP experiments cannot be saved as templates.
                        if (pcrDoc.Experiment == null)
                        {
                            e.CanExecute = false;
                        }
                        else {
                            if (AppHelper.IsDiagnosisVersion)
                            {
                                if (pcrDoc.Experiment.Properties.ExperimentType == ExperimentType.RelativeQuantization
                                    || pcrDoc.Experiment.Properties.ExperimentType == ExperimentType.SnpTest)
                                {
                                    e.CanExecute = false;
                                }
                            }
                        }
                    }
                    else if (e.Command == ManagedDocumentCommands.ExportToExcelCommand)
                    {
                        PcrDocument pcrDoc1 = AppCommon.PcrDocuments.Current;
                        e.CanExecute = pcrDoc1.Experiment != null
                                    && pcrDoc1.Experiment.HasResult();
                    }
                    else if (e.Command == ManagedDocumentCommands.ExportToTextCommand)
                    {
                        PcrDocument pcrDoc2 = AppCommon.PcrDocuments.Current;
                        e.CanExecute = pcrDoc2.Experiment != null
                                    && pcrDoc2.Experiment.HasResult();
                    }
                    else if (e.Command == ManagedDocumentCommands.OpenRack)
                    {
                        // Rack open and close are enabled only while the status icon tooltip
                        // equals the localized connected-instrument text, which setImgStatusInfo
                        // writes. A null tooltip or any other text disables both.
                        e.CanExecute = imgStatus.ToolTip != null && imgStatus.ToolTip.ToString() == I18nHelper.GetMessage("MainWindow.ConnectedInstrument");
                    }
                    else if (e.Command == ManagedDocumentCommands.CloseRack)
                    {
                        e.CanExecute = imgStatus.ToolTip != null && imgStatus.ToolTip.ToString() == I18nHelper.GetMessage("MainWindow.ConnectedInstrument");
                    }
                }
            }
        }

        /// <summary>
        /// Runs for any sender. FileInfo needs only an experiment, and the other commands also need
        /// results. ImportCorrection is enabled when a crosstalk or fluorescence proportion file
        /// exists for the run's serial number and that correction is not yet enabled in the
        /// experiment. Export correction and raw data export need at least one of the two
        /// corrections enabled.
        /// </summary>
        protected virtual void OnCanExecuteExperFileCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            Experiment exper = GetCurrentExperiment();
            if (exper == null)
            {
                e.CanExecute = false;
            }
            else if (e.Command == ManagedDocumentCommands.FileInfo)
            {
                e.CanExecute = true;
            }
            else if (!exper.HasResult())
            {
                e.CanExecute = false;
            }
            else if (e.Command == ManagedDocumentCommands.ImportCorrection)
            {
                string serial = exper.RunInfo.SerialNo;
                if ((!exper.Calibration.CrosstalkEnabled && AppHelper.ConfigFile.GetCrosstalkFile(serial).Exists())
                    || (!exper.Calibration.FlrProportionEnabled && AppHelper.ConfigFile.GetFlrProportionFile(serial).Exists()))
                {
                    e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = exper.Calibration.CrosstalkEnabled || exper.Calibration.FlrProportionEnabled;
            }
        }

        /// <summary>
        /// Shows file details for the current experiment; the command is enabled only when one
        /// exists.
        /// </summary>
        protected virtual void OnExecuteFileInfoCommand(object sender, ExecutedRoutedEventArgs e)
        {
            FileInfoWindow dlg = new FileInfoWindow();
            dlg.Experiment = GetCurrentExperiment();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Loads correction data for the run's serial number. The crosstalk file and the
        /// fluorescence proportion file are each loaded only when that correction is not already
        /// enabled. gain_setting.ini is read from the serial-number subfolder of the config
        /// directory. If anything was loaded, the experiment is marked for re-analysis, the
        /// setting-changed event is fired and a success message is shown.
        /// </summary>
        protected virtual void OnExecuteImportCorrectionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            Experiment exper = GetCurrentExperiment();
            try
            {
                bool isLoadFile = false;
                string serial = exper.RunInfo.SerialNo;
                if (!exper.Calibration.CrosstalkEnabled)
                {
                    IModelFile2<CaliCrosstalk> crosstalkFile = AppHelper.ConfigFile.GetCrosstalkFile(serial);
                    if (crosstalkFile.Exists())
                    {
                        exper.Calibration.Crosstalk = crosstalkFile.Load().Model;
                        isLoadFile = true;
                    }
                }
                if (!exper.Calibration.FlrProportionEnabled)
                {
                    IModelFile2<CaliFlrProportion> flrProportionFile = AppHelper.ConfigFile.GetFlrProportionFile(serial);
                    if (flrProportionFile.Exists())
                    {
                        exper.Calibration.FlrProportion = flrProportionFile.Load().Model;
                        isLoadFile = true;
                    }
                }
                // Example: config directory D and serial S give D\S\gain_setting.ini. Reading it
                // fills the static GainSettingConfig, whose CrosstalkFlag is then copied into the
                // experiment's gain setting.
                string path = Path.Combine(Path.Combine(AppHelper.Config.GetConfigDir(), exper.RunInfo.SerialNo), "gain_setting.ini");
                if (File.Exists(path))
                {
                    GainSettingConfig.SetGainConfig(path);
                    isLoadFile = true;
                    exper.GainSetting.CrosstalkFlag = GainSettingConfig.CrosstalkFlag;
                }
                if (isLoadFile)
                {
                    exper.Analysis.IsNeedAnalyzeAgain = true;
                    AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
                    MsgBox.ShowInformation(I18nHelper.GetMessage("CalibrationImportSuccess"));
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Saves a copy of the current experiment without correction data. Only a deep clone is
        /// changed, so the open document keeps its crosstalk and proportion data. The saved copy
        /// carries IsNeedAnalyzeAgain set to true.
        /// </summary>
        protected virtual void OnExecuteExportRawDataCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            string filter = I18nHelper.GetMessage("PcrFileFilter.Experiment");
            string path = FileDlgHelper.Save(filter).GetFilename();
            if (!String.IsNullOrEmpty(path))
            {
                try
                {
                    Experiment exper = GetCurrentExperiment().DeepClone();
                    exper.Analysis.IsNeedAnalyzeAgain = true;
                    exper.Calibration.Crosstalk = null;
                    exper.Calibration.FlrProportion = null;
                    UIServiceDataProvider.SaveExperiment(exper, path);
                }
                catch (Exception ex)
                {
                    AppCommon.Logger.Error(ex);
                    MsgBox.ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the current experiment's calibration parameters to the path chosen in the dialog;
        /// a cancelled dialog does nothing.
        /// </summary>
        protected virtual void OnExecuteExportCorrectionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            string filter = I18nHelper.GetMessage("CalibrationZipFileFilter");
            string path = FileDlgHelper.Save(filter).GetFilename();
            if (!String.IsNullOrEmpty(path))
            {
                try
                {
                    Experiment exper = GetCurrentExperiment();
                    CalibrationParameterHelper.ExportCalibrationParameters(path, exper);

                }
                catch (Exception ex)
                {
                    AppCommon.Logger.Error(ex);
                    MsgBox.ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Setup import is allowed only before a run: the experiment must have the normal purpose,
        /// must not be running, and must have no results. Every other case keeps the false set at
        /// the top.
        /// </summary>
        protected virtual void OnCanExecuteImportFileSettingCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            Experiment exper = GetCurrentExperiment();
            if (exper == null) return;
            if (ExperimentPurpose.IsNormalExperiment(exper)
                && exper.RunState != RunStatus.Running
                && !exper.HasResult()) e.CanExecute = true;
        }

        /// <summary>
        /// Copies setup parts from another experiment file into the current one. The file must have
        /// the same experiment type. The options chosen in ImportFileSetupWindow decide what
        /// ImportSetup copies. Exceptions accepted by ExceptionHelper.CanIgnore are logged without
        /// a message box.
        /// </summary>
        protected virtual void OnExecuteImportFileSettingCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                string path = FileDlgHelper.Open(I18nHelper.GetMessage("PcrFileFilter.All2")).GetFilename();
                if (String.IsNullOrEmpty(path)) return;
                Experiment expFromFile = ExperimentFileHelper.Load(path);
                Experiment exper = GetCurrentExperiment();
                if (exper.Properties.ExperimentType != expFromFile.Properties.ExperimentType)
                {
                    MsgBox.ShowError(I18nHelper.GetMessage("ImportSetup.CannotImportBecauseOfExperimentTypeNotSame"));
                    return;
                }
                ImportFileSetupWindow dlg = new ImportFileSetupWindow();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    ExperimentEditor.ImportSetup(exper, expFromFile, dlg.ImportSetupOptions);
                    // The view is refreshed only when IsCurrentDocuemt is true.
                    if (IsCurrentDocuemt)
                    {
                        PcrDocuments.Current.ExperimentViewModel.UpdateView();
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                if (!ExceptionHelper.CanIgnore(ex)) MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Maps the type number to a new 96-well experiment: 0 relative quantification, 1 absolute
        /// quantification, 2 SNP, 3 high-resolution melting. Any other number leaves exp null, and
        /// nothing opens. The file menu, the Ctrl+N shortcut and Metro UI NEW commands all come
        /// through here.
        /// </summary>
        private static void NewDocuemnt(int type)
        {
            Experiment exp = null;
            if (type == 0)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.RelativeQuantization, PlateType.Pt96);
            }
            else if (type == 1)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.AbsoluteQuantization, PlateType.Pt96);
            }
            else if (type == 2)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.SnpTest, PlateType.Pt96);
            }
            else if (type == 3)
            {
                exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.HighResolutionMelting, PlateType.Pt96);
            }

            if (exp != null) {
                // Opening runs inside the wait box. Dispatcher.Invoke runs App.OpenPcrDocument on
                // the application dispatcher's thread, where WPF objects for the new document must
                // be created.
                WaitBoxHelper.WaitBox.Process(x => {
                    Action action = () => {
                        App.OpenPcrDocument(exp, true);
                    };
                    App.Current.Dispatcher.Invoke(action);
                }, I18nHelper.GetMessage("WaitBox.CreateDocument"));
            }
        }

        /// <summary>
        /// Only the file name part of the current path is offered to SaveAs, and a null path stays
        /// null. After a successful save the view model accepts its changes and the title is
        /// refreshed.
        /// </summary>
        void saveAsCurrent()
        {
            string filePath = AppCommon.PcrDocuments.Current.FilePath;
            if (filePath != null) filePath = Path.GetFileName(filePath);
            if (AppCommon.PcrDocuments.Current.SaveAs(filePath))
            {
                if (AppCommon.PcrDocuments.Current.ExperimentViewModel != null)
                    AppCommon.PcrDocuments.Current.ExperimentViewModel.AcceptChange();
                ResetWindowTitle();
            }
        }
        /// <summary>
        /// Save(true) decides whether the title is refreshed; a false return leaves the title as it
        /// was.
        /// </summary>
        void saveCurrent()
        {
            if (AppCommon.PcrDocuments.Current.Save(true))
            {
                ResetWindowTitle();
            }
        }
        /// <summary>
        /// Calls OnContentChanged before reading the experiment, then lets SaveTemplateWindow save
        /// it as a template.
        /// </summary>
        void saveAsTemplate()
        {
            AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
            Experiment exper = AppCommon.PcrDocuments.Current.ExperimentViewModel.Experiment;
            SaveTemplateWindow dlg = new SaveTemplateWindow(exper);
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Opens an experiment or gene study chosen in the open dialog. A file that is already open
        /// is selected instead of being loaded twice. Loading runs in a wait box, and the extension
        /// tells study files and old absolute-format files apart. Old files are first upgraded into
        /// a temporary file, 48-well and 16-well plates are refused, and the new document is
        /// created on the dispatcher thread.
        /// </summary>
        private void OpenExperiment()
        {
            try
            {
                string filePath = FileNameGetter.GetOpenExperimentFileName();
                DispatcherHelper.DoEvents();
                if (!string.IsNullOrEmpty(filePath))
                {
                    // The match is an exact, case-sensitive comparison of FilePath strings.
                    PcrDocument doc = AppCommon.PcrDocuments.FirstOrDefault(d => (d.FilePath == filePath));
                    if (doc != null)
                    {
                        doc.IsSelected = true;
                        return;
                    }
                    WaitBoxHelper.WaitBox.Process(x =>
                    {
                        if (filePath.ToLower().EndsWith(I18nHelper.GetMessage("StudyFileExt")))
                        {
                            GeneStudyInfo studyInfo = RecentOpenExperHelper.OpenStudy(filePath);
                            Action action = () =>
                            {
                                PcrDocument doc1 = App.OpenPcrDocument(studyInfo, false);
                                doc1.FilePath = filePath;
                                doc1.IsSelected = true;
                            };
                            App.Current.Dispatcher.Invoke(action);
                        }
                        else
                        {
                            bool isOldFile = false;
                            // An old absolute-format file is converted by FileUpgrader into a .tmp
                            // file in the temp directory, named from the current time to the
                            // millisecond. Any State other than "successed" is logged and raised
                            // as an ApplicationException, which the outer catch shows.
                            if (filePath.ToLower().EndsWith(I18nHelper.GetMessage("PcrFileExt.Old.Absolute")))
                            {
                                isOldFile = true;
                                UpgradingFile uf = new UpgradingFile()
                                {
                                    OldFileName = filePath,
                                    NewFileName = Path.Combine(AppHelper.Config.GetTempDir(), DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".tmp"),
                                };
                                FileUpgrader.Upgrade(uf);
                                if (uf.State != "successed")
                                {
                                    AppCommon.Logger.Error("Upgrade file '{0}' failed:{1}", uf.OldFileName, uf.State);
                                    throw new ApplicationException(I18nHelper.GetMessage("FileUpgrade.UpgradeFailed"));
                                }
                                else
                                {
                                    // From here filePath names the upgraded temp file. That file
                                    // is loaded and then deleted, and isOldFile keeps the temp
                                    // path out of the new document's FilePath.
                                    filePath = uf.NewFileName;
                                }
                            }
                            Experiment exp = UIServiceDataProvider.OpenExperiment(filePath);
                            // Experiments on 48-well or 16-well plates get the same error message
                            // and are not opened.
                            if (exp.Plate.PlateType.AreEqual(PlateType.Pt48)) {
                                MsgBox.ShowError(I18nHelper.GetMessage("HomePage.Open96WellExp"));
                                return;
                            } else if (exp.Plate.PlateType.AreEqual(PlateType.Pt16))
                            {
                                MsgBox.ShowError(I18nHelper.GetMessage("HomePage.Open96WellExp"));
                                return;
                            }
                            if (isOldFile) FileHelper.Delete(filePath);
                            Action action = () =>
                            {
                                // When the loaded experiment has no run temperatures but has
                                // analysis settings, a TemplateSetting is filled from those
                                // settings and the run and result are cleared. The
                                // TemplateContents property, when present, is an integer of
                                // ExperTemplateContents flags; when absent it means All. Example:
                                // a value with ChannelGainSetting set and SnpSetting unset copies
                                // the assay settings and skips the X and Y Ct thresholds.
                                if (exp.RunInfo.Temps.Count == 0 && exp.Analysis.Setting != null)
                                {
                                    exp.TemplateSetting = new ExperTemplateSettingContent();
                                    Services.ExperTemplateContents contents = Services.ExperTemplateContents.All;
                                    string cont = exp.Properties.Properties.Get("TemplateContents");
                                    if (!String.IsNullOrEmpty(cont))
                                    {
                                        contents = (Services.ExperTemplateContents)Int32.Parse(cont);
                                    }
                                    if (contents.HasFlag(Services.ExperTemplateContents.ChannelGainSetting))
                                    {
                                        exp.TemplateSetting.AssaySettings = exp.Analysis.Setting.CtSetting.AssaySettings;
                                    }
                                    if (contents.HasFlag(Services.ExperTemplateContents.ReferenceChannelGain))
                                    {
                                        exp.TemplateSetting.IsUseTemplateGain = true;
                                    }
                                    if (contents.HasFlag(Services.ExperTemplateContents.SnpSetting))
                                    {
                                        // Only the first SNP detector's thresholds are copied, so
                                        // this branch needs at least one detector setting.
                                        exp.TemplateSetting.XCtThreshold = exp.Analysis.Setting.SnpSetting.DetectorSettings[0].XCtThreshold;
                                        exp.TemplateSetting.YCtThreshold = exp.Analysis.Setting.SnpSetting.DetectorSettings[0].YCtThreshold;
                                    }
                                    exp.ClearRunAndResult();
                                }
                                // OpenPcrDocument(exp, false) creates the document. FilePath is
                                // set only for files opened directly, not for upgraded temp files.
                                PcrDocument doc1 = App.OpenPcrDocument(exp, false);
                                if (!isOldFile) doc1.FilePath = filePath;
                                doc1.IsSelected = true;
                            };
                            Application.Current.Dispatcher.Invoke(action);
                        }
                    }, I18nHelper.GetMessage("WaitBox.OpenDocument"));
                }
            }
            catch (Exception e)
            {
                AppCommon.Logger.Error(e);
                MsgBox.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Closes the document passed as the command parameter. It is removed from the collection
        /// only when Close returns true. A missing parameter, or one that is not a document, does
        /// nothing.
        /// </summary>
        void CloseDocument(ExecutedRoutedEventArgs e)
        {
            PcrDocument pcrDoc = null;
            if (e.Parameter != null)
            {
                pcrDoc = e.Parameter as PcrDocument;
            }
            if (pcrDoc != null)
            {
                if (pcrDoc.Close())
                {
                    AppCommon.PcrDocuments.Remove(pcrDoc);
                }
            }
        }

        /// <summary>
        /// Exports the current experiment to Excel through a dialog and refuses while analysis
        /// settings await re-analysis. With IsMergedIntoOneFolder, the method walks the program
        /// stages, points the Ct and melt settings at each amplification or melting stage in turn,
        /// re-analyzes and exports per stage, then restores the saved stage settings and analyzes
        /// once more. Otherwise one export runs with the current settings. COM errors are wrapped
        /// and rethrown to OnExecuteFileCommand.
        /// </summary>
        private void ExportToExcel()
        {
            try
            {
                Experiment exper = GetCurrentExperiment();
                // The original stage selections are saved here so they can be put back after the
                // per-stage loop.
                int[] oldUsedStages = exper.Analysis.Setting.CtSetting.UsedStages;
                short oldUsedStageIndex = (short)exper.Analysis.Setting.MeltSetting.UsedStageIndex;
                RunStageCollection stages = exper.Program.Stages;
                // A one-element array reused for every amplification stage. The same array object
                // is assigned to UsedStages, so writing usedStage[0] for a later stage also
                // changes the value assigned earlier.
                int[] usedStage = new int[1];
                int stage = 0;
                AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
                if (AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("CannotExportToExcelBecauseOfNeedAnayzeAgain"));
                    return;
                }
                ExperExportExcelWindow dlg = new ExperExportExcelWindow();
                dlg.Owner = this;
                dlg.Experiment = exper;
                dlg.NPOIExportItems = ExperExportHelper.GetNPOIAvailableExportExcelItems(GetCurrentExperiment());
                dlg.ExportItems = ExperExportHelper.GetAvailableExportExcelItems(GetCurrentExperiment());
                dlg.WellArrangeMethod = ExperExportWellArrangeMethod.By;
                dlg.IsNotExportEmptyWell = true;
                if (dlg.ShowDialog() != true) return;
                ExperExportWellArrangeMethod wellArrangeMethod = dlg.WellArrangeMethod;
                string path = dlg.ExportOldPath;
                // When the chosen path ends in .xls, its directory is what gets remembered as the
                // export path in UtilConfig.
                bool isDirectory = path.EndsWith(".xls");
                if (isDirectory) path = Path.GetDirectoryName(path);
                UtilConfig.export_to_excel_path = path;
                ExperExportItems exportItems = dlg.ExportItems;
                bool isNotExportEmptyWell = dlg.IsNotExportEmptyWell;
                // The user config value export_no_smooth_data is passed to the Excel service as
                // true only when it is exactly "true".
                IExcelService es = new DefaultExcelServiceImpl(AppHelper.UserConfig.GetValue("export_no_smooth_data") == "true");
                if (dlg.IsMergedIntoOneFolder)
                {
                    WaitBoxHelper.WaitBox.Process(x =>
                    {
                        exportItems = dlg.NPOIExportItems;
                        // Trace with the stages Hold, FQPCR (40 cycles, 1 scan), Melting. j=0 is
                        // skipped. j=1 sets UsedStages to [1], finds Melting next, sets
                        // UsedStageIndex to 2, advances j to 2 and exports with stage 1. The loop
                        // then ends. Hold and Spectra stages are never exported.
                        for (int j = 0; j < stages.Count; j++)
                        {
                            stage = j;
                            if (stages[j].StageType == RunStageType.Hold || stages[j].StageType == RunStageType.Spectra)
                            {
                                continue;
                            }
                            if (stages[j].StageType == RunStageType.FQPCR)
                            {
                                usedStage[0] = j;
                                // Amplification stages with fewer than 6 cycles or no scans are
                                // skipped without export. stage is set back to j at the top of the
                                // next pass.
                                if (stages[j].CycleCount < 6 || stages[j].ScanCount < 1)
                                {
                                    stage = -1;
                                    continue;
                                }
                                // An amplification stage directly followed by a melting stage is
                                // exported together with it. ++j keeps that melting stage from
                                // being exported again on its own.
                                if (j < stages.Count - 1 && stages[j + 1].StageType == RunStageType.Melting)
                                {
                                    exper.Analysis.Setting.CtSetting.UsedStages = usedStage;
                                    exper.Analysis.Setting.MeltSetting.UsedStageIndex = (short)(j + 1);
                                    ++j;
                                }
                                else
                                {
                                    exper.Analysis.Setting.CtSetting.UsedStages = usedStage;
                                }
                            }
                            else if (stages[j].StageType == RunStageType.Melting)
                            {
                                // A melting stage without an amplification stage just before it
                                // changes only the melt stage index; the Ct stages keep their last
                                // value.
                                exper.Analysis.Setting.MeltSetting.UsedStageIndex = (short)j;
                            }

                            // Each export first re-analyzes the whole current experiment with the
                            // stage selection set above. It then passes the stage index and the
                            // merge folder ExportNewPath to the service.
                            if (stage > -1)
                            {
                                ServiceHelper.GetAnalysisService().Analyze(AppCommon.PcrDocuments.Current.Experiment);
                                es.ExportCommonExperimentData(GetCurrentExperiment(), exportItems, wellArrangeMethod, isNotExportEmptyWell, stage, dlg.ExportNewPath);
                            }
                        }
                        // After the loop the saved stage settings are restored and the experiment
                        // is analyzed again, so the document's results match its own settings.
                        AppCommon.PcrDocuments.Current.Experiment.Analysis.Setting.CtSetting.UsedStages = oldUsedStages;
                        AppCommon.PcrDocuments.Current.Experiment.Analysis.Setting.MeltSetting.UsedStageIndex = oldUsedStageIndex;
                        ServiceHelper.GetAnalysisService().Analyze(AppCommon.PcrDocuments.Current.Experiment);
                    }, I18nHelper.GetMessage("WaitBox.ExportToExcel"));

                    // The shell opens the export target when a path was given.
                    if (dlg.ExportNewPath != null) Process.Start(dlg.ExportNewPath);

                }
                else
                {
                    // A single export keeps the settings the user analyzed with and writes to
                    // ExportOldPath.
                    WaitBoxHelper.WaitBox.Process(x => es.ExportCommonExperimentData(GetCurrentExperiment(), exportItems, wellArrangeMethod, isNotExportEmptyWell, dlg.ExportOldPath),
                        I18nHelper.GetMessage("WaitBox.ExportToExcel"));
                    if (dlg.ExportOldPath != null) Process.Start(dlg.ExportOldPath);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Excel COM failures become the helper's wrapped exception and propagate to the
                // calling command handler.
                throw ExcelExceptionHelper.Wrap(ex);
            }
        }

        /// <summary>
        /// Exports to text after the same re-analysis check as the Excel export. The export
        /// directory is remembered in UtilConfig. Afterwards the shell opens the file's folder when
        /// ExportPath is a file, or the directory itself when it is a directory.
        /// </summary>
        private void ExportToText()
        {
            AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
            if (AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("CannotExportToTextBecauseOfNeedAnayzeAgain"));
            }
            else
            {
                Experiment exper = GetCurrentExperiment();
                ExperExportTextWindow dlg = new ExperExportTextWindow();
                dlg.Owner = this;
                dlg.Experiment = exper;
                if (dlg.ShowDialog() != true) return;
                ExperExportToTextService svr = new ExperExportToTextService(AppHelper.UserConfig.GetValue("export_no_smooth_data") == "true");
                string path = dlg.ExportPath;
                path = Path.GetDirectoryName(path);
                UtilConfig.export_to_txt_path = path;
                svr.Export(exper, dlg.ExportItems, dlg.ExportPath);
                if (File.Exists(dlg.ExportPath)) Process.Start(Path.GetDirectoryName(dlg.ExportPath));
                else if (Directory.Exists(dlg.ExportPath)) Process.Start(dlg.ExportPath);
            }
        }

        /// <summary>
        /// Marks the query handled and enables standard-curve export only when all of these hold: a
        /// finished experiment with quantitative results, settings that match the last analysis, a
        /// standard curve not taken from an imported setting, and at least one standard result with
        /// two or more valid standards. Example: results with 1 and 3 valid standards enable it.
        /// OnContentChanged runs on every query of this state.
        /// </summary>
        protected virtual void OnCanExecuteExportStandardCurveCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = false;
            Experiment exp = GetCurrentExperiment();
            if (exp == null || exp.RunState != RunStatus.Finished || !exp.HasQuanResult()) return;
            AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
            if (AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged()) return;
            if (exp.Analysis.Setting != null && exp.Analysis.Setting.StdCurveSetting.IsUsedImportedSetting) return;
            if (!exp.Analysis.Result.StandardResults.Any(x => x.NumberOfValidStandard >= 2)) return;
            e.CanExecute = true;
        }

        private void OnExecuteExportStandardCurveCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            string path = FileDlgHelper.Save(I18nHelper.GetMessage("StandardCurveFileFilter")).GetFilename();
            if (!String.IsNullOrEmpty(path))
            {
                Experiment exp = GetCurrentExperiment();
                // GetFile picks a file handler from the chosen path, and that handler saves the
                // current experiment.
                ExperimentFileHelper.GetFile(path).Save(exp);
            }
        }

        /// <summary>
        /// Wraps NewGeneStudy so that errors while creating the study are logged and shown.
        /// </summary>
        private void OnExecuteNewGeneStudyCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                NewGeneStudy();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Creates a gene study inside the wait box and opens it as a new document on the
        /// dispatcher thread. The menu command and the Metro UI GENE_STUDY command both use it.
        /// </summary>
        private static void NewGeneStudy()
        {
            WaitBoxHelper.WaitBox.Process(x =>
            {
                GeneStudyInfo exper = GeneStudyHelper.CreateStudy();
                Action action = () =>
                {
                    App.OpenPcrDocument(exper, true);
                };
                Application.Current.Dispatcher.Invoke(action);
            }, I18nHelper.GetMessage("WaitBox.CreateDocument"));
        }


        /// <summary>
        /// Archived experiments cannot be saved in place. The check applies only to documents that
        /// hold an experiment; other documents go straight to saveCurrent.
        /// </summary>
        private void OnExecuteSaveCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                PcrDocument doc = AppCommon.PcrDocuments.Current;
                if (doc.Experiment != null)
                {
                    if (GetCurrentExperiment().IsArchivedExperiment())
                    {
                        MsgBox.ShowWarning(I18nHelper.GetMessage("MainWindow.CannotSaveArchivedExperiment"));
                        return;
                    }
                }
                saveCurrent();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }


        /// <summary>
        /// Save As goes straight to saveAsCurrent, without the archived-experiment check that Save
        /// performs.
        /// </summary>
        private void OnExecuteSaveAsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                saveAsCurrent();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// A two-step wizard. WizardBasicWindow picks the type (0 relative, 1 absolute, 2 SNP, 3
        /// HRM) and fills the name fields, and WizardSettingWindow edits the new experiment. If the
        /// second step ends with isSave, the experiment is written to a file and not opened;
        /// otherwise it opens as a document. Cancelling the first step leaves exp null and ends
        /// here.
        /// </summary>
        private void OnExecuteWizardCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                Experiment exp = null;
                WizardBasicWindow wizard1 = new WizardBasicWindow();
                if (wizard1.ShowDialog() == true)
                {
                    if (wizard1.ExperimentType == 0)
                        exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.RelativeQuantization, PlateType.Pt96);
                    else if (wizard1.ExperimentType == 1)
                        exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.AbsoluteQuantization, PlateType.Pt96);
                    else if (wizard1.ExperimentType == 2)
                        exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.SnpTest, PlateType.Pt96);
                    else if (wizard1.ExperimentType == 3)
                        exp = UIServiceDataProvider.GetNewExperiment(ExperimentType.HighResolutionMelting, PlateType.Pt96);
                    // The basic step's comment, user name and experiment name text boxes are
                    // copied into the experiment properties.
                    exp.Properties.Comment = wizard1.comment.Text;
                    exp.Properties.UserName = wizard1.userName.Text;
                    exp.Properties.Name = wizard1.experimentName.Text;
                }

                if (exp != null) {
                    WizardSettingWindow wizard = new WizardSettingWindow(exp);
                    if (wizard.ShowDialog() == true)
                    {
                        if (wizard.isSave)
                        {
                            string filter = I18nHelper.GetMessage("PcrFileFilter.Experiment");
                            // The experiment name seeds the save dialog's file name.
                            string path = FileNameGetter.GetSaveFileName(filter, x => x.DefaultFileName = exp.Properties.Name);
                            if (!String.IsNullOrEmpty(path))
                            {
                                UIServiceDataProvider.SaveExperiment(exp, path);
                            }
                        }
                        else
                        {
                            WaitBoxHelper.WaitBox.Process(x =>
                            {
                                Action action = () =>
                                {
                                    App.OpenPcrDocument(exp, true);
                                };
                                Application.Current.Dispatcher.Invoke(action);
                            }, I18nHelper.GetMessage("WaitBox.CreateDocument"));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
            
        }


        /// <summary>
        /// Sends the open-cover protocol over the server connection inside a wait box, after a
        /// one-second pause.
        /// </summary>
        private void OnExecuteOpenRackCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                OpenOrCloseCoverProtocol protocol = UpperService.Current.Conn.CreateProtocol<OpenOrCloseCoverProtocol>();
                protocol.IsOpen = true;
                WaitBoxHelper.WaitBox.Process(x =>
                {
                    Thread.Sleep(1000);
                    protocol.Execute();
                }, I18nHelper.GetMessage("OpenRackString"));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Sends the same protocol with IsOpen false, directly on the calling thread, with no wait
        /// box or pause.
        /// </summary>
        private void OnExecuteCloseRackCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                OpenOrCloseCoverProtocol protocol = UpperService.Current.Conn.CreateProtocol<OpenOrCloseCoverProtocol>();
                protocol.IsOpen = false;
                protocol.Execute();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        #endregion
        #region "Instrument Commands"
        /// <summary>
        /// All instrument commands share OnCanExecuteInstrumentCommand. In online mode it first
        /// requires a logged-in user with run permission.
        /// </summary>
        void RegisterInstrumentCommands()
        {
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.Connect,
                    OnExecuteConnectCommand,
                    OnCanExecuteInstrumentCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SearchInstrument,
                    OnExecuteSearchInstrumentCommand,
                    OnCanExecuteInstrumentCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.Disconnect,
                    OnExecuteDisconnectCommand,
                    OnCanExecuteInstrumentCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.BuzzerAlarmSetting,
                    OnExecuteBuzzerAlarmSettingCommand,
                    OnCanExecuteInstrumentCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.InstrumentInformation,
                    OnExecuteInstrumentInformationCommand,
                    OnCanExecuteInstrumentCommand));
        }

        /// <summary>
        /// In online mode every instrument command is disabled unless the server connection is up,
        /// the current user has a non-empty name, and the permissions contain "exper:run". Beyond
        /// that, connect and search are enabled while no instrument is connected, disconnect and
        /// information while one is, and buzzer alarm settings always.
        /// </summary>
        protected virtual void OnCanExecuteInstrumentCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                //在线模式下判断权限
                if (AppHelper.IsOnlineMode)
                {
                    if (!(UpperService.Current.IsConnected
                            && UpperService.CurrentUserSet.UserInfo != null
                            && !String.IsNullOrEmpty(UpperService.CurrentUserSet.UserInfo.UserName)
                            && UpperService.CurrentUserSet.UserPermissions != null
                            && UpperService.CurrentUserSet.UserPermissions.Contains("exper:run")))
                    {
                        e.CanExecute = false;
                        return;
                    }
                }
                if (e.Command == ManagedDocumentCommands.Connect)
                {
                    e.CanExecute = !PcrInstrument.Current.IsInstrumentConnected();
                }
                else if (e.Command == ManagedDocumentCommands.SearchInstrument)
                {
                    e.CanExecute = !PcrInstrument.Current.IsInstrumentConnected();
                }
                else if (e.Command == ManagedDocumentCommands.Disconnect)
                {
                    e.CanExecute = PcrInstrument.Current.IsInstrumentConnected();
                }
                else if (e.Command == ManagedDocumentCommands.InstrumentInformation)
                {
                    e.CanExecute = PcrInstrument.Current.IsInstrumentConnected();
                }
                else if (e.Command == ManagedDocumentCommands.BuzzerAlarmSetting) e.CanExecute = true;
            }
        }

        /// <summary>
        /// Online mode: a parameter must be a port and state pair whose instrument plate type
        /// matches AppCommon.PlateType, and its key becomes the port. With no parameter, server
        /// instruments are refreshed and auto-connected in a wait box. Offline mode: the parameter
        /// is the port name string. Any port name containing "auto" in any letter case, such as
        /// "Auto", becomes null before ConnectInstrument is called.
        /// </summary>
        protected virtual void OnExecuteConnectCommand(object sender, ExecutedRoutedEventArgs e)
        {
            string portName = null;
            if (AppHelper.IsOnlineMode)
            {
                if (e.Parameter != null)
                {
                    KeyValuePair<string, InstrumentState> pair = (KeyValuePair<string, InstrumentState>)e.Parameter;
                    if (!pair.Value.InstFeature.PlateType.AreEqual(AppCommon.PlateType))
                    {
                        MsgBox.ShowError(I18nHelper.GetMessage("MainWindow.xaml.Instrument.PlateTypeError"));
                        e.Handled = true;
                        return;
                    }
                    portName = pair.Key;
                }
                else
                {
                    WaitBoxHelper.WaitBox.Process(x => ConnectInstrumentHelper.AutoConnectUpperInstrument(true, true),
                        I18nHelper.GetMessage("WaitBox.RefreshInstrument"));
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                portName = (string)e.Parameter;
            }
            if (portName != null && portName.ToLower().IndexOf("auto") >= 0) portName = null;
            e.Handled = true;
            ConnectInstrumentHelper.ConnectInstrument(portName);
        }
        /// <summary>
        /// Shows the search dialog, then connects in a wait box to a serial address for the chosen
        /// port. A failure to connect shows a fixed localized message instead of the exception
        /// text; other failures show the exception message.
        /// </summary>
        protected virtual void OnExecuteSearchInstrumentCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                SearchInstrumentWindow dlg = new SearchInstrumentWindow();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    string portName = dlg.SelectedPortName;
                    DispatcherHelper.DoEvents();
                    try
                    {
                        WaitBoxHelper.WaitBox.Process(x => { PcrInstrument.Current.Connect(InstrumentAddress.CreateSerialAddress(portName)); }, I18nHelper.GetMessage("WaitBox.ConnectInstrument"));
                    }
                    catch (Exception ex)
                    {
                        AppCommon.Logger.Error("Failed to connect to instrument. Error:{0}", ex.Message);
                        MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnect"));
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Disconnecting is refused while the instrument's run context reports a running program.
        /// </summary>
        protected virtual void OnExecuteDisconnectCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (PcrInstrument.Current.RunContext != null
                    && PcrInstrument.Current.RunContext.IsRunning)
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("CannotDisconnectBecauseOfProgramIsRunning"));
                    return;
                }
                PcrInstrument.Current.Close();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error("Failed to disconnect from instrument. Error:{0}", ex.Message);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Reads the current alarm setting into the dialog and saves the edited setting after OK.
        /// </summary>
        protected virtual void OnExecuteBuzzerAlarmSettingCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                InstrumentAlarmSettingWindow dlg = new InstrumentAlarmSettingWindow();
                dlg.Owner = this;
                dlg.AlarmSetting = BuzzerAlarmSettingHelper.ReadAlarmSetting();
                if (dlg.ShowDialog() == true)  BuzzerAlarmSettingHelper.SaveAlarmSetting(dlg.AlarmSetting);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Returns without a dialog when no instrument is connected.
        /// </summary>
        protected virtual void OnExecuteInstrumentInformationCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!PcrInstrument.Current.IsInstrumentConnected()) return;
            ShowInstrumentInformation();
        }

        /// <summary>
        /// Calls ReadRunMinutes before building InstrumentInfo, so HasRunMinutes is read after it.
        /// The info also holds the serial number, port address and running state.
        /// </summary>
        public void ShowInstrumentInformation()
        {
            try
            {
                PcrInstrument.Current.ReadRunMinutes();
                InstrumentInfo inst = new InstrumentInfo()
                {
                    SerialNo = PcrInstrument.Current.SerialNo,
                    RunMinutes = PcrInstrument.Current.HasRunMinutes,
                    PortName = PcrInstrument.Current.ConnectedAddress.Address,
                    IsRunning = PcrInstrument.Current.RunContext != null && PcrInstrument.Current.RunContext.IsRunning,
                };

                InstrumentInformationWindow dlg = new InstrumentInformationWindow();
                dlg.Owner = this;
                dlg.InstrumentInfo = inst;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Shows the server instrument information window. connectInformation goes to its
        /// constructor, and no owner is set for the dialog.
        /// </summary>
        public void ShowConnectInformation(bool connectInformation)
        {
            try
            {
                UpperInstrumentInformationWindow dlg = new UpperInstrumentInformationWindow(connectInformation);
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        #endregion

        #region "Report Commands"
        /// <summary>
        /// Report commands share OnCanExecuteReportCommand and are enabled unless one of its checks
        /// fails.
        /// </summary>
        void RegisterReportCommands()
        {
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ReportTemplateDesign,
                    OnExecuteReportTemplateDesignCommand,
                    OnCanExecuteReportCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ReportPrintSetting,
                    OnExecuteReportPrintSettingCommand,
                    OnCanExecuteReportCommand));

            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.DefaultNegativeJudgementSetting,
                    OnExecuteDefaultNegativeJudgementSettingCommand,
                    OnCanExecuteReportCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.NegativeJudgementSetting, OnExecuteNegativeJudgementSettingCommand, OnCanExecuteReportCommand));

            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ConsolidatedReports,
                    OnExecuteConsolidatedReportsCommand,
                    OnCanExecuteReportCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.InspectionSchedule,
                    OnExecuteInspectionScheduleCommand,
                    OnCanExecuteReportCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.InspectionResultSummary,
                    OnExecuteInspectionResultSummaryCommand,
                    OnCanExecuteReportCommand));
        }

        /// <summary>
        /// Other senders keep the default false. Consolidated reports need results, a
        /// normal-purpose experiment and no pending setting change. Negative judgement needs
        /// absolute quantification with at least one detector. Inspection schedule needs absolute
        /// quantification, and the inspection result summary also needs quantitative results. A
        /// failed check returns before CanExecute is set, and all other report commands are
        /// enabled.
        /// </summary>
        protected virtual void OnCanExecuteReportCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                if (e.Command == ManagedDocumentCommands.ConsolidatedReports)
                {
                    Experiment exp = GetCurrentExperiment();
                    if (exp == null
                        || !exp.HasResult()
                        || !ExperimentPurpose.IsNormalExperiment(exp)) return;
                    if (AppCommon.PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged()) return;
                }
                else if (e.Command == ManagedDocumentCommands.NegativeJudgementSetting)
                {
                    Experiment exp = GetCurrentExperiment();
                    if (exp == null
                        || exp.Properties.ExperimentType != ExperimentType.AbsoluteQuantization
                        || exp.Detectors.Count == 0) return;
                }
                else if (e.Command == ManagedDocumentCommands.InspectionSchedule)
                {
                    Experiment exp = GetCurrentExperiment();
                    if (exp == null
                        || exp.Properties.ExperimentType != ExperimentType.AbsoluteQuantization) return;
                }
                else if (e.Command == ManagedDocumentCommands.InspectionResultSummary)
                {
                    Experiment exp = GetCurrentExperiment();
                    if (exp == null
                        || exp.Properties.ExperimentType != ExperimentType.AbsoluteQuantization) return;
                    if (!exp.HasQuanResult()) return;
                }
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// The parameter text selects the designer: "1" user report, "2" match report, "3" melt
        /// report. Any other value does nothing.
        /// </summary>
        protected virtual void OnExecuteReportTemplateDesignCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {

                if (e.Parameter.ToString() == "1")
                {
                    InspectionSheetHelper.StartDesigner(ReportType.User);
                }
                else if (e.Parameter.ToString() == "2")
                {
                    InspectionSheetHelper.StartDesigner(ReportType.Match);
                }
                else if (e.Parameter.ToString() == "3")
                {
                    InspectionSheetHelper.StartDesigner(ReportType.Melt);
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Parameter "3" opens the melt print settings window. Otherwise ReportPrintSettingWindow
        /// opens with the Melt type for "2" and the User type for anything else. After OK with the
        /// User type, an open inspection page reloads its report content.
        /// </summary>
        protected virtual void OnExecuteReportPrintSettingCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (e.Parameter.ToString() == "3")
                {
                    MeltReportPrintSettingWindow dlg = new MeltReportPrintSettingWindow();
                    dlg.Owner = this;
                    dlg.ShowDialog();
                }
                else
                {
                    ReportPrintSettingWindow dlg = new ReportPrintSettingWindow();
                    dlg.Owner = this;
                    dlg.ReportType = (e.Parameter ?? string.Empty).ToString() == "2" ? ReportType.Melt : ReportType.User;
                    if (dlg.ShowDialog() == true)
                    {
                        if (dlg.ReportType == ReportType.User)
                        {
                            ReloadPageIfCurrentPageIsInspectionPage();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Hands the current view model and file path to the consolidated report window, and sets
        /// IsInConsolidatedReport while it is shown. The finally block clears the flag after the
        /// dialog closes or fails.
        /// </summary>
        protected virtual void OnExecuteConsolidatedReportsCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {

                ConsolidatedReportWindow dlg = new ConsolidatedReportWindow();
                dlg.Owner = this;
                dlg.Experiment = PcrDocuments.Current.ExperimentViewModel;
                dlg.ExperFileName = PcrDocuments.Current.FilePath;
                dlg.Experiment.IsInConsolidatedReport = true;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
            finally
            {
                PcrDocuments.Current.ExperimentViewModel.IsInConsolidatedReport = false;
            }
        }

        /// <summary>
        /// Edits the default negative judgement rules in their own modal dialog; this handler reads
        /// nothing back from it.
        /// </summary>
        protected virtual void OnExecuteDefaultNegativeJudgementSettingCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                DefaultNegativeJudgementSettingWindow dlg = new DefaultNegativeJudgementSettingWindow();
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Edits per-detector negative judgement settings. A missing default setting is filled from
        /// NegativeJudgementHelper before the dialog opens. On OK the dialog's default setting is
        /// stored back and an open inspection page reloads.
        /// </summary>
        protected virtual void OnExecuteNegativeJudgementSettingCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                Experiment exp = GetCurrentExperiment();
                NegativeJudgementSettingWindow dlg = new NegativeJudgementSettingWindow(PcrDocuments.Current.Experiment.Detectors);
                dlg.Owner = this;
                dlg.Detectors = exp.Detectors;
                if (exp.AnalysisSetting2.DefaultNegativeJudgementSetting == null)
                    exp.AnalysisSetting2.DefaultNegativeJudgementSetting = NegativeJudgementHelper.GetDefaultSetting();
                dlg.DefaultJudgementSetting = exp.AnalysisSetting2.DefaultNegativeJudgementSetting;
                if (dlg.ShowDialog() == true)
                {
                    exp.AnalysisSetting2.DefaultNegativeJudgementSetting = dlg.DefaultJudgementSetting;
                    ReloadPageIfCurrentPageIsInspectionPage();
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Reloads report content only when the current document's main page is a SubMainWindowPage
        /// whose current page is an InspectionPage; otherwise it does nothing.
        /// </summary>
        private static void ReloadPageIfCurrentPageIsInspectionPage()
        {
            SubMainWindowPage pg = PcrDocuments.Current.MainPage as SubMainWindowPage;
            if (pg != null)
            {
                InspectionPage inspectionPage = pg.CurrentPage as InspectionPage;
                if (inspectionPage != null) inspectionPage.ReloadReportContent();
            }
        }

        /// <summary>
        /// Exports the inspection schedule to an Excel file whose default name is built from the
        /// experiment name. Only COM errors are caught, and they are rethrown wrapped, so this
        /// handler shows nothing itself.
        /// </summary>
        protected virtual void OnExecuteInspectionScheduleCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
                Experiment exper = GetCurrentExperiment();
                
                string path = FileDlgHelper.Save(I18nHelper.GetMessage("XlsFileFilter")
                    , x => { x.DefaultFileName = FileHelper.AsFileName(I18nHelper.GetMessage("ExportFileName.InspectionScheduleA", exper.Properties.Name)); })
                    .GetFilename();
                if (String.IsNullOrEmpty(path)) return;
                Services.InspectionScheduleHelper.Export(GetCurrentExperiment(), path);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw ExcelExceptionHelper.Wrap(ex);
            }
        }

        /// <summary>
        /// Same flow as the inspection schedule export, for the inspection result summary. The name
        /// passes through FileHelper.AsFileName before it seeds the dialog.
        /// </summary>
        protected virtual void OnExecuteInspectionResultSummaryCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                AppCommon.PcrDocuments.Current.ExperimentViewModel.OnContentChanged();
                Experiment exper = GetCurrentExperiment();
              
                string path = FileDlgHelper.Save(I18nHelper.GetMessage("XlsFileFilter")
                    , x => { x.DefaultFileName = FileHelper.AsFileName(I18nHelper.GetMessage("ExportFileName.InspectionResultSummaryA", exper.Properties.Name)); })
                    .GetFilename();
                if (String.IsNullOrEmpty(path)) return;
                Services.InspectionResultSummaryHelper.Export(exper, path);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw ExcelExceptionHelper.Wrap(ex);
            }
        }
        #endregion

        #region "Tool Commands"
        //设定命令绑定等
        void RegisterToolCommands()
        {
            // All tool commands except the sample auto-complete definition share
            // OnCanExecuteToolCommand. Several target library and crosstalk commands share one
            // execute handler that branches on e.Command.
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.GainSetting,
                    OnExecuteGainSettingCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.CalculateSetting,
                    OnCalculateSettingCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ScanMethod,
                    OnExecuteScanMethodCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.CustomizeDye,
                    OnExecuteCustomizeDyeCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.CustomizeColumn,
                    OnExecuteCustomizeColumnCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SelectColumn,
                    OnExecuteSelectColumnCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.SampleAutoCompleteColumnDef,
                    OnExecuteSampleAutoCompleteColumnDefCommand,
                    OnCanExecuteSampleAutoCompleteColumnDefCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.TargetLibrary,
                    OnExecuteTargetLibraryCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.AbsoluteTargetLibrary,
                    OnExecuteTargetLibraryCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.RelativeTargetLibrary,
                    OnExecuteTargetLibraryCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.SnpTargetLibrary,
                    OnExecuteTargetLibraryCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.HRMTargetLibrary,
                    OnExecuteTargetLibraryCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.InstrumentCalibrationParameter,
                    OnExecuteInstrumentCalibrationParameterCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ImportInstrumentCalibrationParameter,
                    OnExecuteImportInstrumentCalibrationParameterCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.CrosstalkCorrectionParameterMeasurement,
                    OnExecuteCrosstalkMeasurementCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.CrosstalkGainParameterMeasurement,
                    OnExecuteCrosstalkMeasurementCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
            new CommandBinding(ManagedDocumentCommands.SystemMaintain,
                        OnExecuteSystemMaintainCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.AdjustYAxis,
                        OnExecuteAdjustYAxisCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.AdjustXAxis,
                        OnExecuteAdjustXAxisCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.RunTime,
                        OnExecuteRunTimeCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.SerialNo,
                        OnExecuteSerialNoCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.PMTInfo,
                        OnExecutePMTInfoCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.BaselineMeasurement,
                        OnExecuteBaselineMeasurementCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                    new CommandBinding(ManagedDocumentCommands.ReferenceGainMeasurement,
                        OnExecuteReferenceGainMeasurementCommand,
                        OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.EfficiencyParameterExtraction,
                    OnExecuteEfficiencyParameterExtractionCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.OldFileUpgrade,
                    OnExecuteOldFileUpgradeCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.FirmwareUpgrade,
                    OnExecuteFirmwareUpgradeCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.TaCalculator,
                    OnTaCalculatorCommand,
                    OnCanExecuteToolCommand));
            this.CommandBindings.Add(
            new CommandBinding(ManagedDocumentCommands.SetChannelCoefficient,
                OnSetChannelCoefficientCommand,
                OnCanExecuteToolCommand));
        }

        /// <summary>
        /// Gain setting needs an experiment. It is disabled only when the run info has a serial
        /// number of exactly nine characters; no run info or no serial number allows it. Axis
        /// adjustment, run time, serial number and PMT commands need a connected, idle instrument.
        /// Baseline and reference gain measurement are always enabled. Efficiency extraction needs
        /// an absolute quantification document with quantitative results. All other tool commands
        /// are enabled.
        /// </summary>
        protected virtual void OnCanExecuteToolCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                if (e.Command == ManagedDocumentCommands.GainSetting)
                {
                    if (AppCommon.PcrDocuments.Current.Experiment != null)
                    {
                        if (AppCommon.PcrDocuments.Current.Experiment.RunInfo == null)
                        {
                            e.CanExecute = true;
                        }
                        else
                        {
                            if (AppCommon.PcrDocuments.Current.Experiment.RunInfo.SerialNo == null)
                            {
                                e.CanExecute = true;
                            }
                            else
                            {
                                if (AppCommon.PcrDocuments.Current.Experiment.RunInfo.SerialNo.Length == 9)
                                {
                                    e.CanExecute = false;
                                }
                                else
                                {
                                    e.CanExecute = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        e.CanExecute = false;
                    }
                }
                else if (e.Command == ManagedDocumentCommands.AdjustYAxis
                    || e.Command == ManagedDocumentCommands.AdjustXAxis
                    || e.Command == ManagedDocumentCommands.RunTime
                    || e.Command == ManagedDocumentCommands.SerialNo
                    || e.Command == ManagedDocumentCommands.PMTInfo)
                {
                    // Both connection checks must pass, and IsBusy must be false.
                    e.CanExecute = PcrInstrument.Current.IsConnected && !PcrInstrument.Current.IsBusy;
                    e.CanExecute = e.CanExecute && PcrInstrument.Current.IsInstrumentConnected();
                }
                else if (e.Command == ManagedDocumentCommands.BaselineMeasurement
                    || e.Command == ManagedDocumentCommands.ReferenceGainMeasurement)
                {
                    e.CanExecute = true;
                }
                else if (e.Command == ManagedDocumentCommands.EfficiencyParameterExtraction)
                {
                    e.CanExecute = AppCommon.PcrDocuments.Current.DocumentType == PcrDocumentType.AbsoluteQuantization
                        && AppCommon.PcrDocuments.Current.Experiment.HasQuanResult();
                }
                else
                {
                    e.CanExecute = true;
                }
            }
        }

        protected virtual void OnCanExecuteSampleAutoCompleteColumnDefCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Ignored for System documents. The gain dialog allows edits only when the experiment is
        /// not running and has no results.
        /// </summary>
        protected virtual void OnExecuteGainSettingCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (AppCommon.PcrDocuments.Current.DocumentType == PcrDocumentType.System) return;
            try
            {
                Experiment exper = AppCommon.PcrDocuments.Current.Experiment;
                GainSettingWindow dlg = new GainSettingWindow();
                dlg.Owner = this;
                dlg.Gain = exper.Calibration.Gain;
                dlg.exper = exper;
                dlg.CanEditGain = (exper.RunState != RunStatus.Running) && !exper.HasResult();
                dlg.ValidChannelCount = exper.GetValidChannelCount();
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// The experiment is passed through a static field, which must be set before the view is
        /// created. On OK the thresholds are written to calculate.cfg in the config directory.
        /// </summary>
        protected virtual void OnCalculateSettingCommand( object sender, ExecutedRoutedEventArgs e )
        {
            e.Handled = true;
            try
            {
                CalculateSettingView.experiment = GetCurrentExperiment();
                CalculateSettingView dlg = new CalculateSettingView();
                if ( dlg.ShowDialog() == true ) CalculateConfig.WriteThreshold( Path.Combine( AppHelper.Config.GetConfigDir(), "calculate.cfg" ) );
            }
            catch ( Exception ex )
            {
                AppCommon.Logger.Error( ex );
                MsgBox.ShowError( ex.Message );
            }
        }

        /// <summary>
        /// The scan method is parsed from the user config, edited, and written back as scan_method
        /// text on OK. Editing is off while the instrument is busy. The write casts UserConfig to
        /// GenericUserConfig.
        /// </summary>
        protected virtual void OnExecuteScanMethodCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                ScanMethodWindow dlg = new ScanMethodWindow();
                dlg.Owner = this;
                dlg.ScanMethod = ScanMethodHelper.Parse(AppHelper.UserConfig.ScanMethod);
                dlg.IsCanEdit = !PcrInstrument.Current.IsBusy;
                if (dlg.ShowDialog() == true) (AppHelper.UserConfig as GenericUserConfig).Set("scan_method", ScanMethodHelper.AsString(dlg.ScanMethod));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// DyeHelper.UsedDyes is handed to the dialog, and that same collection reference is saved
        /// to the dye file after OK.
        /// </summary>
        protected virtual void OnExecuteCustomizeDyeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            CustomizeDyeWindow dlg = new CustomizeDyeWindow();
            dlg.Owner = this;
            dlg.DyeColumns = DyeHelper.UsedDyes;
            if (dlg.ShowDialog() == true)
            {
                AppHelper.ConfigFile.GetDyeFile().Save(DyeHelper.UsedDyes);
            }
        }
        /// <summary>
        /// Column customization, column selection and sample auto-complete definitions each open a
        /// modal dialog and read no result here.
        /// </summary>
        protected virtual void OnExecuteCustomizeColumnCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            CustomizeColumnWindow dlg = new CustomizeColumnWindow();
            dlg.Owner = this;
            dlg.ShowDialog();
        }
        protected virtual void OnExecuteSelectColumnCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SelectColumnWindow dlg = new SelectColumnWindow();
            dlg.Owner = this;
            dlg.ShowDialog();
        }
        protected virtual void OnExecuteSampleAutoCompleteColumnDefCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            SampleAutoCompleteColumnDefWindow dlg = new SampleAutoCompleteColumnDefWindow();
            dlg.Owner = this;
           
            dlg.ShowDialog();
        }
        /// <summary>
        /// Shows the instrument calibration parameter window modally over this window.
        /// </summary>
        protected virtual void OnExecuteInstrumentCalibrationParameterCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            InstrumentCalibrationParameterWindow dlg = new InstrumentCalibrationParameterWindow();
            dlg.Owner = this;
            dlg.ShowDialog();
        }
        /// <summary>
        /// Extracts calibration parameter infos from every selected file and imports them. Errors
        /// from extraction or import are logged and shown.
        /// </summary>
        protected virtual void OnExecuteImportInstrumentCalibrationParameterCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            string[] fileNames = FileDlgHelper.Open(I18nHelper.GetMessage("ImportInstrumentCalibrationParametersFileFilter")).GetFilenames();
            try
            {
                IEnumerable<InstrumentCalibrationParameterInfo> infos = CalibrationParameterHelper.
                    ExtractInstrumentCalibrationParameters(fileNames);
                CalibrationParameterHelper.ImportInstrumentCalibrationParameters(infos);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Unlocks the system maintenance menu entries after a password check. The entered text
        /// must equal the setting property stored under the key joined from two literals. On
        /// success ctrlMenu shows its maintenance children.
        /// </summary>
        protected virtual void OnExecuteSystemMaintainCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            PasswordWindow pwdwind = new PasswordWindow();
            pwdwind.Owner = this;
            pwdwind.VerifyPassword = x =>
            {
                return x == AppHelper.Config.Setting.Properties.Get(string.Format("{0}{1}", "MaintenancePas", "sword"));
            };
            // This second assignment replaces the owner set above with the application's main
            // window.
            pwdwind.Owner = Application.Current.MainWindow;
            if (pwdwind.ShowDialog() == true)
            {
                ctrlMenu.ShowSystemMaintainChildren();
            }
        }

        protected virtual void OnExecuteAdjustYAxisCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                PcrInstrument.Current.AdjustYAxis();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// After the channel dialog returns OK, sets AdjustingXAxis and starts the adjustment. The
        /// callback receives a per-channel result array and is marshalled to this window's
        /// dispatcher, which builds and shows the positions.
        /// </summary>
        protected virtual void OnExecuteAdjustXAxisCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                AdjustXAxisWindow dlg = new AdjustXAxisWindow();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    InstrumentControlHelper.AdjustingXAxis = true;
                    PcrInstrument.Current.AdjustXAxis(dlg.SelectedChannels, result =>
                                                                       {
                                                                           this.Dispatcher.Invoke(new Action(() =>
                                                                                                                 {
                                                                                                                     StringBuilder sb =
                                                                                                                         new StringBuilder();
                                                                                                                     sb.Append
                                                                                                                         (
                                                                                                                             I18nHelper
                                                                                                                                 .GetMessage
                                                                                                                                 (
                                                                                                                                     "MainWindow.OriginPos"))
                                                                                                                         .AppendLine();
                                                                                                                     // The loop covers the configured valid channel
                                                                                                                     // count. result[i,0] and result[i,1] are the two
                                                                                                                     // values reported for channel i.
                                                                                                                     for
                                                                                                                         (int
                                                                                                                             i =
                                                                                                                                 0;
                                                                                                                             i <
                                                                                                                             AppHelper
                                                                                                                                 .Config
                                                                                                                                 .GetValidChannelCount(); ++i)
                                                                                                                     {
                                                                                                                         // When both values are positive they are printed;
                                                                                                                         // otherwise "?" is printed for both. Example: i=0
                                                                                                                         // with 120 and 340 gives "F1, A1=120, A12=340"; the
                                                                                                                         // letter is 'A' plus the channel index.
                                                                                                                         if
                                                                                                                             (result[
                                                                                                                                 i,
                                                                                                                                 0] >
                                                                                                                              0 &&
                                                                                                                              result[
                                                                                                                                  i,
                                                                                                                                  1] >
                                                                                                                              0)
                                                                                                                             sb.
                                                                                                                                 AppendFormat
                                                                                                                                 (
                                                                                                                                     "F{0}, {1}1={2}, {1}12={3}",
                                                                                                                                     i + 1,
                                                                                                                                     (char)
                                                                                                                                     (65 +
                                                                                                                                      i),
                                                                                                                                     result
                                                                                                                                         [
                                                                                                                                         i,
                                                                                                                                         0],
                                                                                                                                     result
                                                                                                                                         [
                                                                                                                                         i,
                                                                                                                                         1])
                                                                                                                                 .
                                                                                                                                 AppendLine();
                                                                                                                         else
                                                                                                                             sb.
                                                                                                                                 AppendFormat
                                                                                                                                 (
                                                                                                                                     "F{0}, {1}1={2}, {1}12={3}",
                                                                                                                                     i + 1,
                                                                                                                                     (char)
                                                                                                                                     (65 +
                                                                                                                                      i),
                                                                                                                                     "?",
                                                                                                                                     "?")
                                                                                                                                 .
                                                                                                                                 AppendLine();
                                                                                                                     }
                                                                                                                     // Drops the last two characters, the line break
                                                                                                                     // added by the final AppendLine, so the message has
                                                                                                                     // no trailing empty line.
                                                                                                                     sb.Remove
                                                                                                                         (
                                                                                                                             sb
                                                                                                                                 .
                                                                                                                                 Length -
                                                                                                                             2,
                                                                                                                             2);
                                                                                                                     MsgBox
                                                                                                                         .
                                                                                                                         ShowInformation(
                                                                                                                             sb
                                                                                                                                 .
                                                                                                                                 ToString
                                                                                                                                 ());
                                                                                                                 }));
                                                                       });
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }


        /// <summary>
        /// Asks for confirmation first, then resets the instrument's run time inside a wait box.
        /// </summary>
        protected virtual void OnExecuteRunTimeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (MsgBox.ShowOkCancel(I18nHelper.GetMessage("ConfirmClearRunTime")) != MsgBoxResult.Ok) return;
            try
            {
                WaitBoxHelper.WaitBox.Process(x =>
                {
                    PcrInstrument.Current.ResetRunTime();
                }, I18nHelper.GetMessage("WaitBox.ResetRunTime"));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Edits the instrument serial number and writes it to the instrument after OK.
        /// </summary>
        protected virtual void OnExecuteSerialNoCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                SerialNoWindow dlg = new SerialNoWindow();
                dlg.Owner = this;
                dlg.SerialNo = PcrInstrument.Current.SerialNo;
                if (dlg.ShowDialog() == true)
                {
                    DispatcherHelper.DoEvents();
                    PcrInstrument.Current.SetSerialNo(dlg.SerialNo);
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Returns when neither connection check holds. When InstFeature.Version prints as "4",
        /// nothing else happens. Otherwise the PMT information is read once if the instrument has
        /// none cached, shown, and written back only after OK while editing was allowed.
        /// </summary>
        protected virtual void OnExecutePMTInfoCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!PcrInstrument.Current.IsConnected && !PcrInstrument.Current.IsInstrumentConnected()) return;
            try
            {
                if (PcrInstrument.Current.InstFeature.Version.ToString() == "4")
                {
                }
                else
                {
                    if (PcrInstrument.Current.PMT == null) PcrInstrument.Current.ReadPMTInfo();
                    PMTSettingWindow dlg = new PMTSettingWindow();
                    dlg.Owner = this;
                    dlg.PMTInfoCollection = PcrInstrument.Current.PMT;
                    dlg.CanEdit = !PcrInstrument.Current.IsBusy;
                    if (dlg.ShowDialog() == true && dlg.CanEdit)
                    {
                        PcrInstrument.Current.SetPMTInfo(dlg.PMTInfoCollection);
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Loads gain settings for the current server instrument, or the defaults, before it
        /// creates and opens a 96-well baseline measurement experiment.
        /// </summary>
        protected virtual void OnExecuteBaselineMeasurementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                GetGainSetting();
                Experiment exp = ExperimentEditor.CreateBaselineMeasurementExperiment(PlateType.Pt96);
                App.OpenPcrDocument(exp, true);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Loads gain_setting.ini from the serial-number folder of the server's current instrument
        /// into the static GainSettingConfig. With no current instrument the defaults are applied
        /// instead. Baseline and both crosstalk measurements call this first.
        /// </summary>
        private static void GetGainSetting()
        {
            if (UpperService.UpperInstrumentsInfo.CurrentInstrument != null)
            {
                GainSettingConfig.SetGainConfig(Path.Combine(Path.Combine(AppHelper.Config.GetConfigDir(), UpperService.UpperInstrumentsInfo.CurrentInstrument.SerialNo), "gain_setting.ini"));
            }
            else
            {
                GainSettingConfig.SetDefaultGain();
            }
        }
        /// <summary>
        /// Unlike baseline and crosstalk measurement, this path loads no gain setting before the
        /// 96-well experiment is created.
        /// </summary>
        protected virtual void OnExecuteReferenceGainMeasurementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                Experiment exp = ExperimentEditor.CreateReferenceGainMeasurementExperiment(PlateType.Pt96);
                App.OpenPcrDocument(exp, true);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Correction and gain crosstalk measurement share this handler. e.Command chooses the
        /// experiment, and nothing opens for any other command.
        /// </summary>
        protected virtual void OnExecuteCrosstalkMeasurementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                GetGainSetting();
                Experiment exp = null;
                if (e.Command == ManagedDocumentCommands.CrosstalkCorrectionParameterMeasurement)
                    exp = Services.ExperimentEditHelpers.ExperimentEditor.CreateCrosstalkCorrectionParameterMeasurementExperiment(PlateType.Pt96);
                else if (e.Command == ManagedDocumentCommands.CrosstalkGainParameterMeasurement)
                    exp = Services.ExperimentEditHelpers.ExperimentEditor.CreateCrosstalkGainParameterMeasurementExperiment(PlateType.Pt96);
                if (exp != null) App.OpenPcrDocument(exp, true);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Starts FileUpgrade.exe from the entry assembly's folder as a separate process.
        /// </summary>
        protected virtual void OnExecuteOldFileUpgradeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                dir = Path.Combine(dir, "FileUpgrade.exe");
                Process.Start(dir);
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Saves efficiency parameters of the current experiment inside a wait box. The command is
        /// enabled only for absolute quantification documents with quantitative results.
        /// </summary>
        protected virtual void OnExecuteEfficiencyParameterExtractionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                WaitBoxHelper.WaitBox.Process(x =>
                {
                    AmplificationEfficiencyHelper.Save(GetCurrentExperiment());
                }, I18nHelper.GetMessage("WaitBox.EfficiencyParameterExtraction"));
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        /// <summary>
        /// The generic TargetLibrary command returns at once. The typed commands open the library
        /// editor for 96-well plates with IsSelectAble false. Absolute quantification is the
        /// default; relative, SNP or HRM is chosen by command.
        /// </summary>
        protected virtual void OnExecuteTargetLibraryCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (e.Command == ManagedDocumentCommands.TargetLibrary) return;
                ExperimentType type = ExperimentType.AbsoluteQuantization;
                if (e.Command == ManagedDocumentCommands.RelativeTargetLibrary) type = ExperimentType.RelativeQuantization;
                else if (e.Command == ManagedDocumentCommands.SnpTargetLibrary) type = ExperimentType.SnpTest;
                else if (e.Command == ManagedDocumentCommands.HRMTargetLibrary) type = ExperimentType.HighResolutionMelting;

                TargetLibraryWindow dlg = new TargetLibraryWindow();
                dlg.Owner = this;
                dlg.TargetLibraryEditor = new TargetLibraryEditor(type, PlateType.Pt96);
                dlg.IsSelectAble = false;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Also reached from the Metro UI UPGRADE command with the FIRMWARE parameter, through
        /// DoUpgradeCommand.
        /// </summary>
        protected virtual void OnExecuteFirmwareUpgradeCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            FirmwareUpgrade();
        }

        private void FirmwareUpgrade()
        {
            try
            {
                FirmwareUpgradeWindow dlg = new FirmwareUpgradeWindow();
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Writes the dialog's default channel coefficients to the instrument after OK. Failures
        /// are only logged; no message is shown.
        /// </summary>
        protected virtual void OnSetChannelCoefficientCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                DefaultPMTGain dlg = new DefaultPMTGain();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    PcrInstrument.Current.SetChannelCoff(dlg.DefaultCoff);
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
            }
        }
        /// <summary>
        /// Shows the Ta calculator dialog; errors are logged and shown.
        /// </summary>
        protected virtual void OnTaCalculatorCommand(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                TaCalculatorWindow dlg = new TaCalculatorWindow();
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }
        #endregion
        #region "Upper Commands"
        /// <summary>
        /// Server commands share OnCanExecuteUpperCommand, which is keyed on connection state and
        /// the user's permission strings.
        /// </summary>
        void RegisterUpperCommands()
        {
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.SeeRunningExperManagement,
                    OnSeeRunningExperManagement,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.UserManagement,
                    OnUserManagementCommand,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExpManagement,
                    OnExpManagementCommand,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExpManagementDeleted,
                    OnExpManagementDeletedCommand,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.UserLoginManagement,
                    OnUserLoginManagementCommand,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ChangePasswordManagement,
                    OnChangePasswordManagementCommand,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(
                new CommandBinding(ManagedDocumentCommands.ExitUser,
                    OnExitUserManagementCommand,
                    OnCanExecuteUpperCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.TemplateManagement
                    , OnTemplateManagementCommand, OnCanExecuteUpperCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.CloseUpperConnect, OnCloseUpperConnectCommand, OnCanExecuteUpperCommand));
        }

        /// <summary>
        /// Connect and search are enabled while disconnected, and close while connected. Password
        /// change needs a logged-in user. User management also needs "user:manage". Experiment
        /// management, active or deleted, needs "exper:manage" or "exper:view". Seeing the running
        /// experiment also needs a current server instrument. Template management also needs pad
        /// simple or online mode. Other commands are enabled.
        /// </summary>
        protected virtual void OnCanExecuteUpperCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (sender == this)
            {
                if (e.Command == ManagedDocumentCommands.ConnectUpper
                    || e.Command == ManagedDocumentCommands.SearchUpper)
                {
                    e.CanExecute = !UpperService.Current.IsConnected;
                }
                else if (e.Command == ManagedDocumentCommands.CloseUpperConnect)
                {
                    e.CanExecute = UpperService.Current.IsConnected;
                }
                else if (e.Command == ManagedDocumentCommands.UserManagement)
                {
                    e.CanExecute = UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null
                        && UpperService.CurrentUserSet.UserPermissions.Contains("user:manage");
                }
                else if (e.Command == ManagedDocumentCommands.ExpManagement || e.Command == ManagedDocumentCommands.ExpManagementDeleted)
                {
                    e.CanExecute = UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null
                                   && (UpperService.CurrentUserSet.UserPermissions.Contains("exper:manage")
                                       || UpperService.CurrentUserSet.UserPermissions.Contains("exper:view"));
                }
                else if (e.Command == ManagedDocumentCommands.ChangePasswordManagement)
                {
                    e.CanExecute = UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null;
                }
                else if (e.Command == ManagedDocumentCommands.SeeRunningExperManagement)
                {
                    e.CanExecute = UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null
                                   && UpperService.UpperInstrumentsInfo.CurrentInstrument != null
                                   && (UpperService.CurrentUserSet.UserPermissions.Contains("exper:manage")
                                       || UpperService.CurrentUserSet.UserPermissions.Contains("exper:view"));
                }
                else if (e.Command == ManagedDocumentCommands.TemplateManagement)
                {
                    e.CanExecute = UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null &&
                                   ((AppHelper.IsPadSimpleMode  || AppHelper.IsOnlineMode) && (UpperService.CurrentUserSet.UserPermissions.Contains("exper:manage")
                                       || UpperService.CurrentUserSet.UserPermissions.Contains("exper:view")));
                }
                else e.CanExecute = true;
            }
        }
        /// <summary>
        /// Asks the server to disconnect the user service and writes any error to the debug output.
        /// The finally block closes the connection when it is still open.
        /// </summary>
        private void OnCloseUpperConnectCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (UpperService.Current.IsConnected)
                {
                    UpperService.Current.UserServProvider.DoDisconnect();
                }
            }
            catch (Exception ex)
            {
                Debug.Write(ex.Message);
            }
            finally
            {
                if (UpperService.Current.IsConnected)
                {
                    UpperService.Current.Close();
                }
            }
        }

        private void OnSeeRunningExperManagement(object sender, ExecutedRoutedEventArgs e)
        {
            SeeRunningExper();
        }

        /// <summary>
        /// Opens the experiment currently running on the server. It must be in the Running state
        /// and not already open, matched by ExperID. It is saved to &lt;temp
        /// dir&gt;\&lt;name&gt;.fqd, opened as a running server document, shown on the run graph
        /// page, and then followed by a PcrRunHelper.
        /// </summary>
        private void SeeRunningExper()
        {
            Experiment exper = UpperService.Current.RunExperServProvider.GetRunningExperiment();
            if (exper != null)
            {
                if (exper.RunState != RunStatus.Running)
                {
                    MsgBox.ShowError(I18nHelper.GetMessage("NoRunningExperimentOnUpper"));
                    return;
                }
                //检查实验是否已打开
                bool isExisted = false;
                foreach (var pcrdoc in AppCommon.PcrDocuments)
                {
                    if (pcrdoc.Experiment != null)
                    {
                        if (pcrdoc.Experiment.Properties.ExperID == exper.Properties.ExperID)
                        {
                            isExisted = true;
                            break;
                        }
                    }
                }
                if (isExisted)
                {
                    MsgBox.ShowError(I18nHelper.GetMessage("RunningExperimentIsAlreadyOpened"));
                    return;
                }

                string filePath = Path.Combine(AppHelper.Config.GetTempDir(), exper.Properties.Name + ".fqd");
                ExperimentFileHelper.Save(filePath, exper);

                // pd is set only inside the dispatcher action, so it is checked before navigation.
                PcrDocument pd = null;
                WaitBoxHelper.WaitBox.Process(x =>
                {
                    Action action = () =>
                    {
                        pd = PcrDocumentHelper.OpenPcrDocument(exper, false);
                        pd.IsRunning = true;
                        pd.FilePath = filePath;
                        pd.IsSelected = true;
                        pd.IsOpenServerExpr = true;
                    };
                    App.Current.Dispatcher.Invoke(action);
                }, I18nHelper.GetMessage("WaitBox.OpenDocument"));
                if (pd != null)
                {
                    pd.PcrPageNavigator.Navigate(UIConsts.GroupName_ProgramRunning, UIConsts.Uri_RunFlrGraphPage);
                    PcrRunHelper prh = new PcrRunHelper(pd, true);
                    prh.SeeRunningExper();
                }
            }
            else
            {
                MsgBox.ShowError(I18nHelper.GetMessage("NoRunningExperimentOnUpper"));
            }
        }

        private void OnUserManagementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            UserManagementWindow dlg = new UserManagementWindow();
            dlg.Owner = this;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
        }
        /// <summary>
        /// ExperManagementWindow takes false for current experiments and true for deleted ones.
        /// </summary>
        private void OnExpManagementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ExperManagementWindow dlg = new ExperManagementWindow(false);
            dlg.Owner = this;
            dlg.ShowDialog();
        }
        private void OnExpManagementDeletedCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ExperManagementWindow dlg = new ExperManagementWindow(true);
            dlg.Owner = this;
            dlg.ShowDialog();
        }
        private void OnUserLoginManagementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            UserLoginWindow dlg = new UserLoginWindow();
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                ShowConnectInstrumentWindow();
            }
        }

        /// <summary>
        /// The connect window appears only when the server listed at least one available
        /// instrument. The chosen port is connected through ConnectInstrumentHelper.
        /// </summary>
        private void ShowConnectInstrumentWindow()
        {
            if (UpperService.UpperInstrumentsInfo.AvailableInstruments.Count > 0)
            {
                ConnectInstrumentWindow dlg = new ConnectInstrumentWindow();
                dlg.Owner = this;
                if (dlg.ShowDialog() == true)
                {
                    ConnectInstrumentHelper.ConnectInstrument(dlg.SelectedPortName);
                }
            }
        }

        /// <summary>
        /// Opens the password change dialog with a null constructor argument.
        /// </summary>
        private void OnChangePasswordManagementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ChangePasswordWindow dlg = new ChangePasswordWindow(null);
            dlg.Owner = this;
            dlg.ShowDialog();
        }
        /// <summary>
        /// Logout is refused while any open document is running. Otherwise the user is logged out
        /// on the server and the local server state is reset.
        /// </summary>
        private void OnExitUserManagementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (PcrDocument doc in PcrDocuments)
            {
                if (doc.IsRunning)
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("NotExitWhenExperIsRunning"));
                    return;
                }
            }
            UpperService.Current.UserServProvider.DoUserLogout();
            UpperService.ResetUpperService();
        }
        /// <summary>
        /// Shows or clears the user name and exit button depending on whether a named user is
        /// logged in. Each update goes through the control's Dispatcher.Invoke, so the handler
        /// works from any thread.
        /// </summary>
        private void UpdateUserLoginInfo()
        {
            if (UpperService.CurrentUserSet.UserInfo == null || string.IsNullOrEmpty(UpperService.CurrentUserSet.UserInfo.UserName))
            {
                txtUserName.Dispatcher.Invoke(new Action(() => txtUserName.Text = ""));
                btnExit.Dispatcher.Invoke(new Action(() => btnExit.Visibility = Visibility.Collapsed));
            }
            else
            {
                txtUserName.Dispatcher.Invoke(new Action(() => txtUserName.Text = UpperService.CurrentUserSet.UserInfo.UserName));
                btnExit.Dispatcher.Invoke(new Action(() => btnExit.Visibility = Visibility.Visible));
            }
        }
        /// <summary>
        /// Shows the template management window centred over this window.
        /// </summary>
        private void OnTemplateManagementCommand(object sender, ExecutedRoutedEventArgs e)
        {
            TemplateManagementWindow dlg = new TemplateManagementWindow();
            dlg.Owner = this;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
        }
        #endregion

        #region "Main Window"
        /// <summary>
        /// Result of CheckAndDoMetroUICommand: a parsed command that ran, an fqx file that could
        /// not be parsed, or a path that is not a Metro UI command file.
        /// </summary>
        private enum CheckAndDoMetroUICommandResult
        {
            Success = 0,
            Failed = 1,
            NotMetroUICommand = 2,
        }

        /// <summary>
        /// Tooltip of the document that owns the popup shown last. PcrDocuments_DocumentRemoved
        /// compares against it to clear that message.
        /// </summary>
        private string toolTip = null;
        /// <summary>
        /// Cached status-bar panel for the setting-changed notice. It is built once, so its looping
        /// animation is created only once.
        /// </summary>
        private StackPanel messageSpBackup = null;
        /// <summary>
        /// A field named like its type. It holds MessageManager.Instance, while
        /// PcrDocuments_DocumentRemoved uses MessageManager.Instance directly.
        /// </summary>
        private MessageManager MessageManager = MessageManager.Instance;
        /// <summary>
        /// The message context shown now. When it is non-null, MessageManager_MessageChanged closes
        /// the old popup first.
        /// </summary>
        private MessageButtonContext currentMsg = null;

        /// <summary>
        /// Order matters. InitializeComponent creates the named controls the handlers use. The
        /// collection events are hooked before InitNavDocument adds the Home document. Commands are
        /// registered before the window shows. ProcessWaiting gets callbacks that show, hide and
        /// advance the progress bar pb. In online mode, server disconnect and user-info handlers
        /// are added here and removed again when the window closes.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Closing += MainWindow_Closing;
            PcrDocuments.CurrentChanged += PcrDocuments_CurrentChanged;
            PcrDocuments.CollectionChanged += PcrDocuments_CollectionChanged;
            PcrDocuments.DocumentRemoved += PcrDocuments_DocumentRemoved;
            InitNavDocument();
            RegisterCommands();
            MessageManager.MessageChanged += MessageManager_MessageChanged;
            ProcessWaiting.Initialize(isShow =>
            {
                if (isShow)
                {
                    pb.IsIndeterminate = true;
                    pb.Visibility = Visibility.Visible;
                }
                else
                {
                    pb.IsIndeterminate = false;
                    pb.Visibility = Visibility.Collapsed;
                }
            }, forwordPercent =>
            {
                pb.ProcessForward(forwordPercent);
            });
            new InstrumentStatusController(this);
            statusGrid.SizeChanged += statusGrid_SizeChanged;
            if (AppHelper.IsOnlineMode)
            {
                UpperService.Current.DisconnectedHandlers.Add(UpperServerDisconnected);
                UpperService.UserInfoChangedHandler.Add(UpdateUserLoginInfo);
                Closed += (o, e) =>
                {
                    UpperService.Current.DisconnectedHandlers.Remove(UpperServerDisconnected);
                    UpperService.UserInfoChangedHandler.Remove(UpdateUserLoginInfo);
                    if (AppHelper.IsStartupFromMetroUI)
                    {
                        CommunicateWithMetroUIHelper.InstatanceRunningExperStop();
                    }
                };
            }
        }

        /// <summary>
        /// Raises the event only when at least one handler is attached.
        /// </summary>
        public void FireOnSampleAutoCompleteColumnChanged()
        {
            if (OnSampleAutoCompleteColumnChanged != null)
            {
                OnSampleAutoCompleteColumnChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A closed document clears the popup only when it owns it, matched by tooltip text. Focus
        /// then returns to the navigation list.
        /// </summary>
        private void PcrDocuments_DocumentRemoved(object sender, DocumentRemovedEventArgs e)
        {
            if (e.Document.Tooltip == toolTip) MessageManager.Instance.Message = null;
            NavListBox.Focus();
        }

        /// <summary>
        /// Resizing changes the column width that ResetDocumentPath fits the path into.
        /// </summary>
        private void statusGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResetDocumentPath();
        }

        /// <summary>
        /// Shows the current document path in the status bar, shortened to fit column 2 of
        /// statusGrid less 30 pixels. A path that is too wide becomes the root plus "..." and a
        /// tail found by measuring characters from the end. Example: with 200 pixels available and
        /// a 60-pixel prefix, characters are counted from the end until their widths exceed 140.
        /// Home, System and normal experiment documents show an empty path.
        /// </summary>
        public void ResetDocumentPath()
        {
            string path = string.Empty;
            if (IsCurrentDocuemt)
            {
                path = AppCommon.PcrDocuments.Current.FilePath;
                if (!string.IsNullOrEmpty(path))
                {
                    Func<string, int> measure = text =>
                    {
                        FormattedText formatted = new FormattedText(text, Thread.CurrentThread.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(docFullPath.FontFamily, docFullPath.FontStyle, docFullPath.FontWeight, docFullPath.FontStretch),
                            docFullPath.FontSize, Brushes.Black);
                        return (int)formatted.WidthIncludingTrailingWhitespace;
                    };
                    // statusGrid must have a column at index 2; 30 pixels are kept as margin.
                    int maxWidth = (int)statusGrid.ColumnDefinitions[2].ActualWidth - 30;
                    int width = measure(path);
                    if (width > maxWidth)
                    {
                        string prefix = string.Format("{0}...", Path.GetPathRoot(path));
                        int remain = maxWidth - measure(prefix);
                        char[] chars = path.ToCharArray();
                        for (int i = chars.Length - 1; i >= 0; i--)
                        {
                            // The loop stops at the character that drives the budget below zero,
                            // and Substring(i) keeps the tail from that character on.
                            remain -= measure(chars[i].ToString());
                            if (remain < 0)
                            {
                                path = prefix + path.Substring(i);
                                break;
                            }
                        }
                    }
                }
            }
            docFullPath.Text = path;
        }

        /// <summary>
        /// The getter reads statusBar, while the setter replaces the children of gridStatusBar. A
        /// non-empty string becomes a new TextBlock; an empty or null string clears the panel.
        /// </summary>
        public string StatusBarString
        {
            get { return statusBar.Text; }
            set { setStatusContent(value); }
        }

        public Panel StatusPanel
        {
            get { return gridStatusBar; }
        }

        private void setStatusContent(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                TextBlock tb = new TextBlock();
                tb.Text = str;
                setStatusContent(tb);
            }
            else setStatusContent((UIElement)null);
        }

        private void setStatusContent(UIElement element)
        {
            gridStatusBar.Children.Clear();
            if (element != null) gridStatusBar.Children.Add(element);
        }

        /// <summary>
        /// The title is the configured application title plus " - " and either the experiment name
        /// or, for a study document, the study name. Example: title T and experiment Run1 give "T -
        /// Run1".
        /// </summary>
        public void ResetWindowTitle()
        {
            string title = AppHelper.Config.Setting.AppTitle;
            Experiment exper = GetCurrentExperiment();
            if (exper != null)
            {
                title = string.Format("{0} - {1}", title, exper.Properties.Name);
            }
            else if (PcrDocuments.Current.StudyViewModel != null)
            {
                title = string.Format("{0} - {1}", title, PcrDocuments.Current.StudyViewModel.StudyName);
            }
            Title = title;
        }

        public void SetAnalysisSettingChangedMsg()
        {
            setSettingChangeMessage();
        }

        /// <summary>
        /// Clears everything in gridStatusBar, not only the setting-changed notice.
        /// </summary>
        public void ClearAnalysisSettingChangedMsg()
        {
            gridStatusBar.Children.Clear();
        }

        /// <summary>
        /// Builds the red pulsing notice once and reuses it afterwards. The storyboard starts when
        /// the notice is built and keeps running on the cached TextBlock.
        /// </summary>
        private void setSettingChangeMessage()
        {
            if (messageSpBackup == null)
            {
                StackPanel sp = new StackPanel();
                sp.Margin = new Thickness(10, 5, 0, 0);
                sp.Orientation = Orientation.Horizontal;
                TextBlock tb = new TextBlock();
                tb.Opacity = 0.4;
                Storyboard sb = getHeightlightSB(tb);
                tb.Foreground = Brushes.Red;
                tb.Text = I18nHelper.GetMessage("Analysis.SettingHasChangedReAnalysisPlz");
                sp.Children.Add(tb);
                sb.Begin();
                messageSpBackup = sp;
            }
            setStatusContent(messageSpBackup);
        }

        /// <summary>
        /// Opacity animation that starts after 0.1 s: 0.4 at 0.1 s, 1 at 0.5 s, held to 0.9 s, then
        /// reversed and repeated forever.
        /// </summary>
        private Storyboard getHeightlightSB(TextBlock tb)
        {
            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
            animation.BeginTime = TimeSpan.FromSeconds(0.1);
            Storyboard.SetTarget(animation, tb);
            Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.Opacity)"));
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.1))));
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.9))));
            Storyboard sb = new Storyboard();
            sb.AutoReverse = true;
            sb.RepeatBehavior = RepeatBehavior.Forever;
            sb.Children.Add(animation);
            return sb;
        }

        /// <summary>
        /// Runs after every binding group is added. With Info logging on, a logging handler is
        /// attached to each binding in CommandBindings at this point, so bindings added later are
        /// not logged.
        /// </summary>
        private void RegisterCommands()
        {
            RegisterFileCommands();
            RegisterInstrumentCommands();
            RegisterToolCommands();
            RegisterAnalysisCommands();
            RegisterReportCommands();
            RegisterDataSummaryCommands();
            RegisterUpperCommands();
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.About, OnExecuteAboutCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.HelpContent, OnExecuteHelpContentCommand));
            this.CommandBindings.Add(new CommandBinding(ManagedDocumentCommands.BackToMetroUI, OnExecuteBackToMetroUICommand));
            if (AppCommon.Logger.IsInfoEnabled)
            {
                // A single shared handler. It runs after each binding's own Executed handler
                // because it subscribes later.
                ExecutedRoutedEventHandler handler = (sender, e) => LogExecutedRoutedEvent(sender, e);
                foreach (CommandBinding binding in this.CommandBindings) binding.Executed += handler;
            }
        }

        /// <summary>
        /// Logs the sender, command name and parameter. A sender whose text begins with the view
        /// namespace loses that prefix, so "Qualero.LineGene.View.UI.MainWindow" becomes
        /// "MainWindow". A command that is not a RoutedCommand logs a null name.
        /// </summary>
        private static void LogExecutedRoutedEvent(object sender, ExecutedRoutedEventArgs e)
        {
            string commandName = null;
            RoutedCommand command = e.Command as RoutedCommand;
            if (command != null) commandName = command.Name;
            string senderName = (sender ?? "").ToString();
            if (senderName.StartsWith("Qualero.LineGene.View.UI.")) senderName = senderName.Substring("Qualero.LineGene.View.UI.".Length);
            AppCommon.Logger.Info("[excute], Sender:{0}, Command:{1}, Parameter:{2}", senderName, commandName, e.Parameter);
        }

        /// <summary>
        /// Shows the About dialog modally over this window.
        /// </summary>
        private void OnExecuteAboutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            AboutWindow dlg = new AboutWindow();
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Opens UserGuide.pdf from the executing assembly's folder with the shell. Only
        /// IOException is shown; other errors propagate.
        /// </summary>
        private void OnExecuteHelpContentCommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "UserGuide.pdf");
                Process.Start(path);
            }
            catch (IOException ex)
            {
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Asks the Metro UI to show its main page; only IOException is caught.
        /// </summary>
        private void OnExecuteBackToMetroUICommand(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                CommunicateWithMetroUIHelper.BackToMetroUI("main");
            }
            catch (IOException ex)
            {
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Both close paths only clear MessageManager.Message. The MessageChanged handler then
        /// removes the popup.
        /// </summary>
        private void messageCtrl_CtrlClose(object sender, RoutedEventArgs e)
        {
            MessageManager.Message = null;
        }

        private void messageCtrl_OnClose(PopupMessageCloseEventArgs e)
        {
            MessageManager.Message = null;
        }

        /// <summary>
        /// Removes the popup from its placeholder and forgets currentMsg; an empty placeholder
        /// leaves currentMsg as it was.
        /// </summary>
        private void CloseMessage()
        {
            if (messageCtrlPalceHolder.Children.Count > 0)
            {
                messageCtrlPalceHolder.Children.Clear();
                currentMsg = null;
            }
        }

        /// <summary>
        /// A storyboard that grows the popup's height from 0 to 200 and its opacity from 0.4 to 1,
        /// between 0.1 s and 1 s after it starts.
        /// </summary>
        private Storyboard CreateShowMessageStoryboard(PopupMessageControl messageCtrl)
        {
            DoubleAnimationUsingKeyFrames heightAnimation = new DoubleAnimationUsingKeyFrames();
            heightAnimation.BeginTime = TimeSpan.FromSeconds(0.1);
            Storyboard.SetTarget(heightAnimation, messageCtrl);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath("(FrameworkElement.Height)"));
            heightAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.1))));
            heightAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(200, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1))));

            DoubleAnimationUsingKeyFrames opacityAnimation = new DoubleAnimationUsingKeyFrames();
            opacityAnimation.BeginTime = TimeSpan.FromSeconds(0.1);
            Storyboard.SetTarget(opacityAnimation, messageCtrl);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(UIElement.Opacity)"));
            opacityAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.1))));
            opacityAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1))));

            Storyboard sb = new Storyboard();
            sb.Children.Add(heightAnimation);
            sb.Children.Add(opacityAnimation);
            return sb;
        }

        /// <summary>
        /// Builds a popup 250 pixels wide, docked at the bottom of the placeholder above every
        /// sibling, starting at height 0 so the storyboard reveals it. Custom buttons each get
        /// their own click action. Without them the default button set is added, and clicks go to
        /// OnButtonClicked when it is set. The owner document's tooltip is recorded for removal
        /// handling.
        /// </summary>
        private void ShowMessage(MessageButtonContext context)
        {
            toolTip = context.OwerDocument.Tooltip;
            currentMsg = context;
            PopupMessageControl messageCtrl = new PopupMessageControl();
            Panel.SetZIndex(messageCtrl, int.MaxValue);
            messageCtrl.Opacity = 1;
            messageCtrl.Height = 0;
            messageCtrl.Width = 250;
            DockPanel.SetDock(messageCtrl, Dock.Bottom);
            messageCtrlPalceHolder.Children.Add(messageCtrl);
            messageCtrl.MessageString = context.Message;
            messageCtrl.CloseAble = context.CloseAble;
            messageCtrl.OnClose += messageCtrl_OnClose;
            if (context.CustomButtons != null)
            {
                foreach (MessageButton button in context.CustomButtons)
                {
                    messageCtrl.AddButton(button.Content, button.ClickAction);
                }
            }
            else
            {
                messageCtrl.AddButton(context.DefaultButtons.DefaultButtons);
                messageCtrl.ButtonClickAction = action =>
                {
                    if (context.DefaultButtons.OnButtonClicked != null)
                    {
                        context.DefaultButtons.OnButtonClicked(action);
                    }
                };
            }
            Storyboard sb = CreateShowMessageStoryboard(messageCtrl);
            sb.Begin();
        }

        /// <summary>
        /// Every change first closes the current popup, then shows the new message if there is one;
        /// setting null only closes.
        /// </summary>
        private void MessageManager_MessageChanged(object sender, EventArgs e)
        {
            MessageManager manager = sender as MessageManager;
            if (currentMsg != null) CloseMessage();
            if (manager.Message != null)
            {
                ShowMessage(manager.Message);
            }
        }

        /// <summary>
        /// Outside single-file and Metro UI startup, a Home document is added first, so it takes
        /// index 0. Both navigation lists bind to the shared collection, and index 0 is selected.
        /// </summary>
        private void InitNavDocument()
        {
            if (!RunFromXmlFileHelper.IsSingleFile && !AppHelper.IsStartupFromMetroUI)
            {
                PcrDocument home = DocumentCreator.CreateDocument();
                home.Title = "Home";
                home.Tooltip = "Home";
                home.Id = "Home";
                PcrDocuments.Add(home);
            }
            NavListBox.ItemsSource = AppCommon.PcrDocuments;
            lbDocs.ItemsSource = AppCommon.PcrDocuments;
            NavListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Refreshes the title and path. The setting-changed notice is shown only for an experiment
        /// that has results and changed analysis settings; every other case clears the status bar.
        /// </summary>
        private void PcrDocuments_CurrentChanged(object sender, EventArgs e)
        {
            ResetWindowTitle();
            ResetDocumentPath();
            if (PcrDocuments.Current.Experiment != null)
            {
                if (PcrDocuments.Current.Experiment.HasResult() && PcrDocuments.Current.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged())
                {
                    SetAnalysisSettingChangedMsg();
                }
                else
                {
                    setStatusContent(string.Empty);
                }
            }
            else
            {
                setStatusContent(string.Empty);
            }
        }

        /// <summary>
        /// Selecting a document closes the home drop-down, makes the document current, and swaps
        /// its main page into frame, which holds one child at a time. A document with a null Id is
        /// not made current, but the home button colour and scrolling still update.
        /// </summary>
        private void NavListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            if (ddbHome.IsOpen)
            {
                ddbHome.IsOpen = false;
            }
            PcrDocument doc = (PcrDocument)e.AddedItems[0];
            if (doc != null && doc.Id != null)
            {
                PcrDocuments.Current = doc;
                frame.Children.Clear();
                frame.Children.Add((UIElement)doc.MainPage);
            }
            setHomeButtonBackColor();
            NavListBox.ScrollIntoView(doc);
        }

        /// <summary>
        /// The window is activated first, and closing is cancelled when any document refuses to
        /// close in saveDocuments.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            Activate();
            if (!saveDocuments())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Hides menus for single-file or Metro UI startup, then registers openDocumentCallback
        /// with FileAssociationHelper for later file-open requests.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (RunFromXmlFileHelper.IsSingleFile) ShowSingleFileModeUI();
            if (AppHelper.IsStartupFromMetroUI) ShowStartupFromMetroModeUI();
            new FileAssociationHelper().Registry(this, openDocumentCallback);
        }

        /// <summary>
        /// Runs on the window's dispatcher and brings the window forward. An fqx path is a Metro UI
        /// command; every command except SEE first closes the open documents and stops if one
        /// refuses. Other paths open as experiment or study files. Errors are logged and shown.
        /// </summary>
        private void openDocumentCallback(string filePath)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    ActiveWindow();
                    // The lowercased path is tested for "fqx" without a leading dot.
                    if (filePath.ToLower().EndsWith("fqx"))
                    {
                        AppHelper.IsStartupFromMetroUI = true;
                        MetroCommand command = MetroCommandHelper.ParseMetroCommand(filePath);
                        if (command != null)
                        {
                            if (!command.Command.Equals("SEE"))
                            {
                                if (!DoBeforeMetroCommand()) return;
                            }
                            DoMetroCommand(command);
                        }
                    }
                    else
                    {
                        OpenExperFile(filePath);
                    }
                }
                catch (Exception ex)
                {
                    AppCommon.Logger.Error(ex);
                    MsgBox.ShowError(ex.Message);
                }
            }));
        }

        /// <summary>
        /// Returns the result of saveDocuments. An exception while closing is logged and counted as
        /// success, so the Metro command still runs.
        /// </summary>
        private bool DoBeforeMetroCommand()
        {
            bool result = false;
            try
            {
                result = saveDocuments();
            }
            catch (Exception ex)
            {
                result = true;
                logger.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Restores a minimized window to maximized, then sets Topmost around Activate to bring it
        /// to the front without leaving it always on top.
        /// </summary>
        private void ActiveWindow()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
            Topmost = true;
            Activate();
            Topmost = false;
        }

        /// <summary>
        /// Public login entry: shows the login dialog without an owner, then the connect window
        /// whatever the dialog returned.
        /// </summary>
        public void UserLogin()
        {
            UserLoginWindow dlg = new UserLoginWindow();
            dlg.ShowDialog();
            ShowConnectInstrumentWindow();
        }

        /// <summary>
        /// Maps each failure result to its localized warning. Success and unlisted values show
        /// nothing.
        /// </summary>
        private void ShowLoginErrorMsg(UserLoginResult ret)
        {
            switch (ret.Result)
            {
                case UserLoginResults.Disabled:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Disabled"));
                    break;
                case UserLoginResults.Locked:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Locked"));
                    break;
                case UserLoginResults.InvalidPassword:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.InvalidPassword"));
                    break;
                case UserLoginResults.InvalidUsername:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.InvalidUsername"));
                    break;
                case UserLoginResults.Failed:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Failed"));
                    break;
                case UserLoginResults.Denied:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Denied"));
                    break;
                case UserLoginResults.Error:
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Error"));
                    break;
            }
        }

        private void RunFromXmlFile()
        {
            try
            {
                if (RunFromXmlFileHelper.IsSingleFile)
                {
                    string[] args = Environment.GetCommandLineArgs();
                    // Example: "app.exe /run plan.xml out.fqd" gives four entries, with args[2]
                    // "plan.xml" and args[3] "out.fqd". "/run" must match exactly, while the
                    // extensions match in any letter case.
                    if (args.Length == 4 && args[1].Equals("/run") && args[2].ToLower().EndsWith(".xml") && args[3].ToLower().EndsWith(".fqd"))
                    {
                        string xmlPath = args[2];
                        if (File.Exists(xmlPath))
                        {
                            PcrDocument doc = null;
                            try
                            {
                                XmlExperSerializer serializer = new XmlExperSerializer();
                                Experiment exp = serializer.Load(xmlPath, PlateType.Pt96);
                                doc = App.OpenPcrDocument(exp, true);
                                doc.FilePath = args[3];
                                RunFromXmlFileHelper.ShowRunPage(doc);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex.Message);
                                MsgBox.ShowError(I18nHelper.GetMessage("CanNotOpenXmlFile"));
                                Application.Current.Shutdown();
                                return;
                            }
                            // A failed pre-run check shows its message but leaves the application
                            // open.
                            StartRunCheckResult checkResult = PcrRunHelper.CheckIsRunEnable(doc);
                            if (checkResult != StartRunCheckResult.Ok)
                            {
                                MsgBox.ShowError(PcrRunHelper.GetStartRunCheckErrorMsg(checkResult));
                                return;
                            }
                            try
                            {
                                RunFromXmlFileHelper.StartRun(doc);
                            }
                            catch (Exception)
                            {
                                // A failed start creates a marker file named after the .fqd path
                                // plus ".error", such as out.fqd.error. The exception then goes on
                                // to the outer catch.
                                File.Create(args[3] + ".error");
                                throw;
                            }
                        }
                        else
                        {
                            AppCommon.Logger.Warn("Cannot find file [" + xmlPath + "]");
                        }
                        return;
                    }
                    if (OpenExperimentFile() < 0)
                    {
                        MsgBox.ShowError(I18nHelper.GetMessage("StartupArgumentIsWrong"));
                        Application.Current.Shutdown();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppCommon.Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Returns -1 when the command line has no file path or an fqx command cannot be parsed.
        /// Returns 0 when a Metro command ran or an ordinary file was opened.
        /// </summary>
        private int OpenExperimentFile()
        {
            string filePath = FileAssociationHelper.GetFilePathFromCommandLine();
            if (!string.IsNullOrEmpty(filePath))
            {
                CheckAndDoMetroUICommandResult result = CheckAndDoMetroUICommand(filePath);
                if (result == CheckAndDoMetroUICommandResult.Failed) return -1;
                else if (result == CheckAndDoMetroUICommandResult.Success) return 0;
                else
                {
                    OpenExperFile(filePath);
                    return 0;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Only fqx paths count as Metro UI commands. Success is returned whatever DoMetroCommand
        /// returns.
        /// </summary>
        private CheckAndDoMetroUICommandResult CheckAndDoMetroUICommand(string filePath)
        {
            if (filePath.ToLower().EndsWith("fqx"))
            {
                MetroCommand command = MetroCommandHelper.ParseMetroCommand(filePath);
                if (command == null)
                {
                    return CheckAndDoMetroUICommandResult.Failed;
                }
                else
                {
                    DoMetroCommand(command);
                    return CheckAndDoMetroUICommandResult.Success;
                }
            }
            else
            {
                return CheckAndDoMetroUICommandResult.NotMetroUICommand;
            }
        }

        /// <summary>
        /// OPEN opens an existing file. For a missing file it shows an error, sends the Metro UI
        /// back to its template page for template-extension paths or its recent file page
        /// otherwise, shuts the application down and returns false. NEW, SEE and UPGRADE go to
        /// their helpers. Unknown commands do nothing and return true.
        /// </summary>
        private bool DoMetroCommand(MetroCommand metroCommand)
        {
            switch (metroCommand.Command)
            {
                case "OPEN":
                    if (File.Exists(metroCommand.Parameter))
                    {
                        OpenExperFile(metroCommand.Parameter);
                        break;
                    }
                    MsgBox.ShowError(I18nHelper.GetMessage("MainWindow.FileNotExist"));
                    string page = metroCommand.Parameter.ToLower().EndsWith(I18nHelper.GetMessage("PcrFileExt.Template"))
                        ? "template"
                        : "recently_file";
                    CommunicateWithMetroUIHelper.BackToMetroUI(page);
                    Application.Current.Shutdown();
                    return false;
                case "NEW":
                    NewMetroCommandExperiment(metroCommand.Parameter);
                    break;
                case "SEE":
                    SeeCurrentInfo(metroCommand.Parameter);
                    break;
                case "UPGRADE":
                    DoUpgradeCommand(metroCommand.Parameter);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Only the FIRMWARE parameter opens the firmware upgrade dialog.
        /// </summary>
        private void DoUpgradeCommand(string p)
        {
            if (p != "FIRMWARE") return;
            FirmwareUpgrade();
        }

        /// <summary>
        /// Maps Metro names to NewDocuemnt numbers (ABSOLUTE 1, RELATIVE 0, SNP 2, HRM 3).
        /// GENE_STUDY creates a new study, and CROSSTALK_TEST opens a 96-well crosstalk correction
        /// measurement. Other names do nothing.
        /// </summary>
        private void NewMetroCommandExperiment(string p)
        {
            switch (p)
            {
                case "ABSOLUTE":
                    NewDocuemnt(1);
                    break;
                case "RELATIVE":
                    NewDocuemnt(0);
                    break;
                case "SNP":
                    NewDocuemnt(2);
                    break;
                case "HRM":
                    NewDocuemnt(3);
                    break;
                case "GENE_STUDY":
                    NewGeneStudy();
                    break;
                case "CROSSTALK_TEST":
                    {
                        Experiment exp = ExperimentEditor.CreateCrosstalkCorrectionParameterMeasurementExperiment(PlateType.Pt96);
                        if (exp != null)
                        {
                            App.OpenPcrDocument(exp, true);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Only RUNNING_EXPERIMENT is handled. With no documents open, the server's running
        /// experiment opens directly. Otherwise the name taken from the second entry of a two-entry
        /// info array is compared with the current experiment's name. A match brings the window
        /// forward, with a fixed notice when the document is no longer running. A mismatch closes
        /// documents first and opens the running experiment only if every one closed.
        /// </summary>
        private void SeeCurrentInfo(string p)
        {
            if (p != "RUNNING_EXPERIMENT") return;
            if (AppCommon.PcrDocuments.Count == 0)
            {
                SeeRunningExper();
            }
            else
            {
                string[] runningInfo = CommunicateWithMetroUIHelper.GetRunningExperInfo();
                string runningName = string.Empty;
                if (runningInfo != null && runningInfo.Length == 2)
                {
                    runningName = runningInfo[1];
                }
                if (!string.IsNullOrEmpty(runningName) && AppCommon.PcrDocuments.Current.Experiment != null
                    && runningName.Equals(AppCommon.PcrDocuments.Current.Experiment.Properties.Name))
                {
                    if (!AppCommon.PcrDocuments.Current.IsRunning)
                    {
                        MsgBox.ShowInformation("实验已经运行结束");
                    }
                    ActiveWindow();
                }
                else
                {
                    bool canContinue = true;
                    if (AppCommon.PcrDocuments.Count > 0)
                    {
                        canContinue = DoBeforeMetroCommand();
                    }
                    if (canContinue)
                    {
                        SeeRunningExper();
                    }
                }
            }
        }

        /// <summary>
        /// Selects a document already open with exactly this path; otherwise opens a study or
        /// experiment as a new document and stores the path. Only the experiment branch resets the
        /// window title here.
        /// </summary>
        private void OpenExperFile(string filePath)
        {
            if (PcrDocuments.Any(x => x.FilePath == filePath))
            {
                PcrDocuments.First(x => x.FilePath == filePath).IsSelected = true;
            }
            else
            {
                if (filePath.ToLower().EndsWith(I18nHelper.GetMessage("StudyFileExt")))
                {
                    GeneStudyInfo studyInfo = RecentOpenExperHelper.OpenStudy(filePath);
                    App.OpenPcrDocument(studyInfo, true).FilePath = filePath;
                }
                else
                {
                    Experiment exp = UIServiceDataProvider.OpenExperiment(filePath);
                    App.OpenPcrDocument(exp, true).FilePath = filePath;
                    ResetWindowTitle();
                }
            }
        }

        /// <summary>
        /// The home drop-down and its dummy button are shown only while more than one document is
        /// open; the Home document counts.
        /// </summary>
        private void PcrDocuments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (PcrDocuments.Count > 1)
            {
                ddbHome.Visibility = Visibility.Visible;
                ddbHomeDummy.Visibility = Visibility.Visible;
            }
            else
            {
                ddbHome.Visibility = Visibility.Collapsed;
                ddbHomeDummy.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Index 0 is the Home document whenever InitNavDocument added it.
        /// </summary>
        private void btHome_Click(object sender, RoutedEventArgs e)
        {
            NavListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Double-clicking the title closes the current document only when IsCurrentDocuemt is
        /// true, and removes it only when Close returns true.
        /// </summary>
        private void LabelDocumentTitle_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IsCurrentDocuemt)
            {
                PcrDocument doc = AppCommon.PcrDocuments.Current;
                if (doc.Close())
                {
                    PcrDocuments.Remove(doc);
                }
            }
        }

        /// <summary>
        /// Closes documents of every type except System and NormalExperiment. It iterates over a
        /// copy because removal changes the collection. The first document that refuses stops the
        /// loop and returns false; documents closed before it stay removed.
        /// </summary>
        private bool saveDocuments()
        {
            foreach (PcrDocument doc in PcrDocuments.ToList())
            {
                if (doc.DocumentType != PcrDocumentType.System && doc.DocumentType != PcrDocumentType.NormalExperiment)
                {
                    if (!doc.Close())
                    {
                        return false;
                    }
                    PcrDocuments.Remove(doc);
                }
            }
            return true;
        }

        /// <summary>
        /// Collapses the main menu, the navigation border and the first grid row (height 0).
        /// Minimized restores them with a 35-pixel row.
        /// </summary>
        public void Maximized()
        {
            ctrlMenu.Visibility = Visibility.Collapsed;
            NavBorder.Visibility = Visibility.Collapsed;
            gridMain.RowDefinitions[0].Height = new GridLength(0);
        }

        public void Minimized()
        {
            ctrlMenu.Visibility = Visibility.Visible;
            NavBorder.Visibility = Visibility.Visible;
            gridMain.RowDefinitions[0].Height = new GridLength(35);
        }

        /// <summary>
        /// Null when no document is current. Otherwise it returns the current document's
        /// Experiment, which may itself be null.
        /// </summary>
        public Experiment GetCurrentExperiment()
        {
            if (PcrDocuments.Current == null)
            {
                return null;
            }
            else return PcrDocuments.Current.Experiment;
        }

        /// <summary>
        /// Three looks for the home button: the selected style when a System document is current,
        /// the selected background on mouse-over, and the unselected style otherwise. Under the
        /// "human" theme, opacity 1 marks selection or hover and 0.6 marks the rest.
        /// </summary>
        private void setHomeButtonBackColor()
        {
            if (PcrDocuments.Current.DocumentType == PcrDocumentType.System)
            {
                btHome.Background = (Brush)this.FindResource("DocumentSelectedBackgroundBrush");
                btHome.BorderBrush = (Brush)this.FindResource("DocumentSelectedBorderBrush");
                if (AppHelper.CurrentTheme.GetThemeName().Equals("human"))
                {
                    btHome.Opacity = 1;
                }
            }
            else if (btHome.IsMouseOver)
            {
                btHome.Background = (Brush)this.FindResource("DocumentSelectedBackgroundBrush");
                if (AppHelper.CurrentTheme.GetThemeName().Equals("human"))
                {
                    btHome.Opacity = 1;
                }
            }
            else
            {
                btHome.Background = (Brush)this.FindResource("DocumentNotSelectedBackgroundBrush");
                btHome.BorderBrush = (Brush)this.FindResource("DocumentNotSelectedBorderBrush");
                if (AppHelper.CurrentTheme.GetThemeName().Equals("human"))
                {
                    btHome.Opacity = 0.6;
                }
            }
        }

        private void ddbHomeDummy_Click(object sender, RoutedEventArgs e)
        {
            ddbHome.IsOpen = true;
        }

        public void setImgLabelDoubleClickHandler(MouseButtonEventHandler handler)
        {
            imgLabel.MouseDoubleClick += handler;
        }

        /// <summary>
        /// Sets the status icon. Its tooltip text also drives the open and close rack can-execute
        /// check. When no named user is logged in on a connected server, the user name and exit
        /// button are cleared.
        /// </summary>
        public void setImgStatusInfo(string toolTip, ImageSource source)
        {
            imgStatus.ToolTip = toolTip;
            imgStatus.Source = source;
            if (!(UpperService.Current.IsConnected && UpperService.CurrentUserSet.UserInfo != null)
                || string.IsNullOrEmpty(UpperService.CurrentUserSet.UserInfo.UserName))
            {
                txtUserName.Dispatcher.Invoke(new Action(() => txtUserName.Text = ""));
                btnExit.Dispatcher.Invoke(new Action(() => btnExit.Visibility = Visibility.Collapsed));
            }
        }

        /// <summary>
        /// Single-file mode hides the main menu and navigation and lets the sub menu switch to its
        /// own layout; ShowStartupFromMetroModeUI does the same for Metro UI startup.
        /// </summary>
        public void ShowSingleFileModeUI()
        {
            ctrlMenu.Visibility = Visibility.Collapsed;
            ctrlSubMenu.ShowSingleFileModeUI();
            NavBorder.Visibility = Visibility.Collapsed;
        }

        public void ShowStartupFromMetroModeUI()
        {
            ctrlMenu.Visibility = Visibility.Collapsed;
            ctrlSubMenu.ShowStartupFromMetroModeUI();
            NavBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// On server disconnect, a running experiment gets UpperDisconnected as its stop reason.
        /// Each link of the chain is checked for null first.
        /// </summary>
        public void UpperServerDisconnected()
        {
            RunExperimentManager manager = RunExperimentManager.Instance;
            if (manager.RunExperimentController != null
                && manager.RunExperimentController.ExpService != null
                && manager.RunExperimentController.ExpService.Context != null
                && manager.RunExperimentController.ExpService.Context.IsRunning)
            {
                manager.RunExperimentController.ExpService.SetExperimentStopReason(ExperimentStopReason.UpperDisconnected);
            }
        }

        /// <summary>
        /// Runs after first render. Automatic login comes first, then either the single-file XML
        /// run or, inside a wait box on the dispatcher, opening a command-line file. The result of
        /// OpenExperimentFile is not checked here.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            AutoLogin();
            if (RunFromXmlFileHelper.IsSingleFile)
            {
                RunFromXmlFile();
            }
            else
            {
                WaitBoxHelper.WaitBox.Process(x =>
                {
                    Action action = () =>
                    {
                        OpenExperimentFile();
                    };
                    Application.Current.Dispatcher.Invoke(action);
                }, I18nHelper.GetMessage("WaitBox.CreateDocument"));
            }
        }

        /// <summary>
        /// Online mode only. After a successful automatic login, the user set and instrument list
        /// are stored; in Metro UI or pad simple mode the instrument is auto-connected in a wait
        /// box, and otherwise the connect window is offered. A failed login shows its reason, then
        /// the login dialog and the connect window. With no result, the login dialog appears unless
        /// the app is in Metro UI or pad simple mode.
        /// </summary>
        private void AutoLogin()
        {
            if (AppHelper.IsOnlineMode)
            {
                UserLoginResult result = UserManagementHelper.AutomaticLogin(AppCommon.PlateType);
                if (result != null)
                {
                    if (result.Result == UserLoginResults.Success)
                    {
                        UpperService.CurrentUserSet = result.CurrentUserSet;
                        UpperService.UpperInstrumentsInfo.AvailableInstruments = result.AvailableInstruments;
                        if (AppHelper.IsStartupFromMetroUI || AppHelper.IsPadSimpleMode)
                        {
                            WaitBoxHelper.WaitBox.Process(x =>
                            {
                                ConnectInstrumentHelper.AutoConnectUpperInstrument(false, true);
                            }, I18nHelper.GetMessage("WaitBox.RefreshInstrument"));
                        }
                        else
                        {
                            ShowConnectInstrumentWindow();
                        }
                    }
                    else
                    {
                        ShowLoginErrorMsg(result);
                        UserLoginWindow dlg = new UserLoginWindow();
                        dlg.ShowDialog();
                        ShowConnectInstrumentWindow();
                    }
                }
                else
                {
                    if (!AppHelper.IsStartupFromMetroUI && !AppHelper.IsPadSimpleMode)
                    {
                        UserLoginWindow dlg = new UserLoginWindow();
                        dlg.ShowDialog();
                        ShowConnectInstrumentWindow();
                    }
                }
            }
        }
        #endregion
    }
}
