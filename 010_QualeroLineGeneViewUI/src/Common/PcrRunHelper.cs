/*
 * Drives a PCR run for one document from the UI thread. StartRun first checks that the experiment
 * has no result and that no run is active. It then registers a new RunExperimentController with
 * the shared RunExperimentManager, connects the instrument under a wait box if needed, optionally
 * runs a dry cycle, validates the run and asks for confirmation. Finally it starts the
 * BackgroundWorker whose DoWork calls the controller's Run. When the worker finishes, the
 * completion handler patches the last cycle's data, auto-analyzes, saves and shows a completion
 * popup. The static CheckIsRunEnable pre-checks whether a run may start, and
 * GetStartRunCheckErrorMsg turns its result into a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Qualero.LineGene.View.Controllers;
using Qualero.LineGene.View.Models.Models;
using static Qualero.LineGene.WaitBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services.Responses;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.Models;
using NoArgDelegate = Qualero.LineGene.View.Models.Events.Delegates.NoArgDelegate;

namespace Qualero.LineGene.View.UI.Common
{
    public class PcrRunHelper
    {
        public PcrDocument Document { get; set; }
        /// <summary>
        /// A single worker is wired by the constructor either to a full run or to attaching to a
        /// run already in progress. Both paths share bw_RunWorkerCompleted, and the IsBusy checks
        /// below keep it from being started twice.
        /// </summary>
        BackgroundWorker bw = new BackgroundWorker();

        /// <summary>
        /// Read through the manager singleton on every access, so it always returns the controller
        /// most recently registered by StartRun or SeeRunningExper.
        /// </summary>
        private RunExperimentController RunExperimentController
        {
            get
            {
                return RunExperimentManager.Instance.RunExperimentController;
            }
        }

        /// <summary>
        /// Null when Document is null or when its MainPage does not implement IPcrMainPage.
        /// </summary>
        private IPcrMainPage MainPage
        {
            get
            {
                if (Document != null)
                {
                    return Document.MainPage as IPcrMainPage;
                }
                return null;
            }
        }

        /// <summary>
        /// Constructor for starting a new run: the worker's DoWork calls Run on the registered
        /// controller.
        /// </summary>
        public PcrRunHelper(PcrDocument doc)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("PcrRunHelper-PcrDocument");
            }

            this.Document = doc;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
        }

        /// <summary>
        /// The isSeeRunningExper value is never read; choosing this overload is what wires the
        /// worker to attach to a run already in progress.
        /// </summary>
        public PcrRunHelper(PcrDocument doc, bool isSeeRunningExper)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("PcrRunHelper-PcrDocument");
            }

            this.Document = doc;
            bw.DoWork += bw_SeeRunningExper;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
        }

        /// <summary>
        /// Registers a controller for this document's experiment, then queues the worker start on
        /// the dispatcher at Normal priority, so it begins after the current UI work rather than
        /// inside this call.
        /// </summary>
        public void SeeRunningExper()
        {
            RunExperimentManager.Instance.NewController(new RunExperimentController(Document.Experiment), Document);

            NoArgDelegate del = () =>
            {
                bw.RunWorkerAsync();
                return;
            };

            Application.Current.Dispatcher.BeginInvoke(
               new Action(del), DispatcherPriority.Normal);
        }
        private void bw_SeeRunningExper(object sender, DoWorkEventArgs e)
        {
            RunExperimentManager.Instance.RunExperimentController.SeeRunningExper();
        }

        /// <summary>
        /// Returns without any message when the experiment already has a result or the manager
        /// reports a run in progress. failedCallback is invoked on the dispatcher only when
        /// connecting fails.
        /// </summary>
        public void StartRun(Action failedCallback)
        {
            if (Document.Experiment.HasResult())
            {
                return;
            }

            if (RunExperimentManager.Instance.IsRunning)
            {
                return;
            }

            // A new controller is registered on every call, replacing the previous one in the
            // manager before the checks below read it.
            RunExperimentManager.Instance.NewController(new RunExperimentController(Document.Experiment), Document);
            if (!RunExperimentController.IsConnected)
            {
                // When the controller is disconnected, the run-required flag and event are raised;
                // connect clears the flag again through the dispatcher after its attempt.
                RunExperimentManager.Instance.IsRunRequired = true;
                RunExperimentManager.Instance.FireOnRunRequired();
            }
            if (RunExperimentController.IsBusy)
            {
                // A busy controller aborts the start, and the flag raised above is reset so that
                // CheckIsRunEnable does not keep reporting RunRequired.
                RunExperimentManager.Instance.IsRunRequired = false;
                return;
            }
            this.connect(failedCallback);

        }

        /// <summary>
        /// Decides whether a connect is needed and, if so, connects under a wait box, falling back
        /// to TryConnectUpperInstrument. On success it hands off to tryDoDryAndRun on the
        /// dispatcher.
        /// </summary>
        private void connect(Action failedCallback = null)
        {
            bool isNeedConnect = !RunExperimentController.IsConnected;
            if (AppHelper.IsOnlineMode)
            {
                try
                {
                    // In online mode a connect is skipped only when the controller is connected,
                    // the instrument reports connected and its guard task is started. Example: a
                    // connected controller whose guard task is not started still yields true.
                    isNeedConnect = !(!isNeedConnect && RunExperimentController.ExpService.Context.Instrument.IsInstrumentConnected()) ||
                        !RunExperimentController.ExpService.Context.Instrument.IsGuardTaskStarted;
                }
                catch (Exception exp)
                {
                    // Errors from probing the instrument show a message and abort without calling
                    // failedCallback.
                    MsgBox.ShowError(exp.Message);
                    return;
                }
            }
            if (isNeedConnect)
            {
                try
                {
                    // An exception from Connect counts as a failure. The finally always queues
                    // clearing IsRunRequired, whether or not the connect succeeded.
                    Func<bool> connect = () =>
                    {
                        bool isConnected = false;
                        try
                        {
                            isConnected = RunExperimentController.Connect();
                        }
                        catch (Exception)
                        {
                            isConnected = false;
                        }
                        finally
                        {
                            Action act = () => { RunExperimentManager.Instance.IsRunRequired = false; };
                            Application.Current.Dispatcher.BeginInvoke(act, DispatcherPriority.Normal);
                        }

                        return isConnected;
                    };
                    bool connected = false;
                    // WaitBox.Process runs the delegate while showing the connecting message;
                    // connected is captured by the closure and read after Process returns.
                    WaitBox.Process(x =>
                    {
                        connected = connect();
                    }, I18nHelper.GetMessage("ConnectingInstrument"));
                    if (!connected)
                    {
                        // Second attempt: a refreshed upper-instrument connect that may retry for
                        // up to 180 seconds.
                        connected = TryConnectUpperInstrument(true);
                    }

                    if (connected)
                    {
                        NoArgDelegate del = () =>
                        {
                            tryDoDryAndRun();
                            return;
                        };
                        Application.Current.Dispatcher.BeginInvoke(
                            new Action(del), DispatcherPriority.Normal);
                    }
                    else
                    {
                        MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnect"));
                        AppCommon.Logger.Error(I18nHelper.GetMessage("FailedToConnect"));
                        // Dispatcher.Invoke is synchronous, so the callback has finished before
                        // connect returns.
                        if (failedCallback != null) Application.Current.Dispatcher.Invoke(failedCallback);
                        return;
                    }
                }
                catch (Exception exp)
                {
                    AppCommon.Logger.Error(exp);
                    MsgBox.ShowError(exp.Message);

                    if (failedCallback != null) Application.Current.Dispatcher.Invoke(failedCallback);
                }
            }
            else
            {
                // Already connected, so proceed directly on the current thread.
                tryDoDryAndRun();
            }
        }

        /// <summary>
        /// Builds a callback for an asynchronous connect. A completed BusyExecReslut&lt;bool&gt;
        /// state carrying false shows the connect failure and stops. Any other completed state,
        /// including null or another type, queues tryDoDryAndRun on the dispatcher.
        /// </summary>
        private AsyncCallback getConnectCallBack()
        {
            AsyncCallback res = new AsyncCallback((iar) =>
            {
                if (iar.IsCompleted)
                {
                    if (iar.AsyncState != null)
                    {
                        var result = iar.AsyncState as BusyExecReslut<bool>;
                        if (result != null)
                        {
                            if (result.Result == false)
                            {
                                MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnect"));
                                return;
                            }
                        }
                    }

                    NoArgDelegate del = new NoArgDelegate(() =>
                    {
                        tryDoDryAndRun();
                        return;
                    });
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(del), DispatcherPriority.Normal);
                }
            });
            return res;
        }

        /// <summary>
        /// If the controller needs drying, asks the user; on Yes it starts the busy indicator and
        /// calls doDry, which continues to the run afterwards, while on No the flow ends. Otherwise
        /// it validates the run, asks for confirmation and queues the worker start.
        /// </summary>
        private void tryDoDryAndRun()
        {
            try
            {
                if (RunExperimentController.IsNeedDry)
                {
                    var v = MsgBox.ShowYesNo(I18nHelper.GetMessage("InstrumentNeedDryDoIt"));
                    if (v == MsgBoxResult.Yes)
                    {
                        Action act = doDry;
                        MainPage.StartBusy(I18nHelper.GetMessage("Drying"));
                        doDry();
                    }
                }
                else
                {
                    try
                    {
                        PrepareRunResult canRunRes =
                            Qualero.LineGene.Services.ExperimentEditHelpers.ExperimentEditor.PrepareRunAndValidate(
                                Document.Experiment, RunExperimentController.RunExperimentContext.Instrument);
                        // ExperID is parsed as an integer and incremented before CanRun is
                        // checked, so it advances even when validation then fails. A non-numeric
                        // ID throws and is reported by the general catch below.
                        if (Document.Experiment.Properties.ExperID != null)
                        {
                            Document.Experiment.Properties.ExperID = (Convert.ToInt32(Document.Experiment.Properties.ExperID) + 1).ToString();
                        }
                        if (!canRunRes.CanRun)
                        {
                            // On failure only the first message is shown; on success all messages
                            // go to the confirm window.
                            MsgBox.ShowError(canRunRes.Messages[0]);
                            return;
                        }
                        // The confirmation dialog is skipped in single-file run mode; closing it
                        // with anything but true cancels the run.
                        if (!RunFromXmlFileHelper.IsSingleFile)
                        {
                            UI.Windows.RunConfirmWindow win = new UI.Windows.RunConfirmWindow();
                            win.Messages = canRunRes.Messages;
                            win.ExperimentViewModel = Document.ExperimentViewModel;
                            if (!win.ShowDialog().GetValueOrDefault())
                            {
                                return;
                            }
                        }
                    }
                    catch (ApplicationException exp)
                    {
                        // An ApplicationException is shown as information rather than as an error.
                        MsgBox.ShowInformation(exp.Message);
                        return;
                    }
                    catch (Exception exp)
                    {
                        MsgBox.ShowError(exp.Message);
                        return;
                    }
                    // The worker start is queued only when the worker is not already busy.
                    if (!bw.IsBusy)
                    {
                        NoArgDelegate del = () =>
                        {
                            bw.RunWorkerAsync();
                            return;
                        };
                        Application.Current.Dispatcher.BeginInvoke(
                            new Action(del), DispatcherPriority.Normal);
                    }
                }
            }
            catch (Exception exp)
            {
                MsgBox.ShowError(exp.Message);
                return;
            }
        }

        /// <summary>
        /// Sends the dry command with a completion action. That action stops the busy indicator
        /// through the dispatcher and, if the controller is still connected, offers to run. On Yes
        /// it re-validates and shows the confirm window before starting the worker. Unlike
        /// tryDoDryAndRun, this path shows the confirm window even in single-file mode and does not
        /// increment ExperID.
        /// </summary>
        private void doDry()
        {
            Action act = () =>
            {
                NoArgDelegate del = new NoArgDelegate(() =>
                {
                    MainPage.StopBusy();
                });
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(del), DispatcherPriority.Normal);

                // Disconnected after drying: completion is only reported, and no run is offered.
                if (!RunExperimentController.IsConnected)
                {
                    MsgBox.ShowInformation(I18nHelper.GetMessage("DryCompelete"));
                    return;
                }
                var v = MsgBox.ShowYesNo(I18nHelper.GetMessage("DryCompeletRunIt"));
                if (v == MsgBoxResult.Yes)
                {
                    try
                    {
                        PrepareRunResult runRes = Qualero.LineGene.Services.ExperimentEditHelpers.ExperimentEditor.PrepareRunAndValidate(
                            Document.Experiment, RunExperimentController.RunExperimentContext.Instrument);
                        if (!runRes.CanRun)
                        {
                            MsgBox.ShowError(runRes.Messages[0]);
                            return;
                        }
                        // The window and the worker start are queued to the dispatcher, so they
                        // happen on the UI thread whichever thread SendDry invokes act on.
                        NoArgDelegate del2 = () =>
                        {
                            var win = new UI.Windows.RunConfirmWindow();
                            win.Messages = runRes.Messages;
                            win.ExperimentViewModel = Document.ExperimentViewModel;
                            if (!win.ShowDialog().GetValueOrDefault())
                            {
                                return;
                            }

                            if (!bw.IsBusy)
                            {
                                bw.RunWorkerAsync();
                            }
                            return;
                        };
                        Application.Current.Dispatcher.BeginInvoke(
                            new Action(del2), DispatcherPriority.Normal);
                    }
                    catch (ApplicationException exp)
                    {
                        MsgBox.ShowInformation(exp.Message);
                        return;
                    }
                    catch (Exception exp)
                    {
                        MsgBox.ShowError(exp.Message);
                        return;
                    }
                }
            };
            try
            {
                RunExperimentController.SendDry(act);
            }
            catch (Exception exp)
            {
                // If SendDry throws, the busy indicator started in tryDoDryAndRun is stopped here.
                MainPage.StopBusy();
                MsgBox.ShowError(exp.Message);
                return;
            }
        }

        /// <summary>
        /// Runs on a worker thread; an exception thrown by Run reaches bw_RunWorkerCompleted as
        /// e.Error.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            RunExperimentManager.Instance.RunExperimentController.Run();
        }

        /// <summary>
        /// Cancelled runs, and documents without a page navigator, return before
        /// FireOnRunCompleted. For the rest the event fires, and an error is logged, shown and ends
        /// handling. Otherwise normal experiments with results are patched, auto-analyzed and
        /// switched to the result pages; sample reports are prepared for two experiment types; then
        /// the document is saved.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (RunExperimentController.RunExperimentContext.StopReason == ExperimentStopReason.Canceled)
                return;

            if (Document.PcrPageNavigator == null) return;
            
            var exper = Document.Experiment;

            RunExperimentManager.Instance.FireOnRunCompleted();
            if (e.Error != null)
            {
                AppCommon.Logger.Error(e.Error);
                MsgBox.ShowError(e.Error.Message);
                return;
            }
            PageGroup pageGroup = Document.PcrPageNavigator.GetPageGroup(UIConsts.GroupName_Analysis);

            bool isEnableAnalysis = exper.HasResult();

            if (ExperimentPurpose.IsNormalExperiment(exper) && isEnableAnalysis)
            {
                IAnalysisService analyService = ServiceHelper.GetAnalysisService();
                PaddingNotCollect(exper);
                analyService.AutoAnalyze(exper);
                Document.ExperimentViewModel.FireAnalysisSuccessEvent();
                PcrNavigateController.ShowPagesWhenRunCompelete(Document);
            }

            if (exper.Properties.ExperimentType == ExperimentType.normalDisplay || exper.Properties.ExperimentType == ExperimentType.nDevelopment)
                Qualero.LineGene.Services.ExperimentEditHelpers.ExperimentEditor.PrepareSampleReports(exper);

            // Single-file mode saves AppCommon.PcrDocuments.Current, which need not be this
            // Document, and shows no popup. Otherwise the document is saved only when it has a
            // path, and the completion popup follows.
            if (RunFromXmlFileHelper.IsSingleFile)
            {
                MainPage.StartBusy("");
                AppCommon.PcrDocuments.Current.Save(true);
                MainPage.StopBusy();
            }
            else
            {
                if (!string.IsNullOrEmpty(Document.FilePath))
                {
                    Document.Save(true);
                }
                SendCompeletMessage();
            }
        }

        /// <summary>
        /// Runs only with more than 3 cycles; the well and channel counts are taken from the first
        /// cycle and assumed to hold for the last two. For each well i and channel j, in both
        /// Intensities and RawIntensities, a last-cycle value below 1 that follows a previous value
        /// above 1 is replaced by that previous value. Example: previous 812.4 and last 0 makes
        /// last 812.4, while previous 0.5 and last 0 stays 0.
        /// </summary>
        private void PaddingNotCollect(Experiment exper)
        {
            int totCycCount = exper.RawData.Count();
            if (totCycCount > 3)
            {
                int wellCount = exper.RawData.FirstOrDefault().Intensities.Count();
                if (wellCount > 0)
                {
                    int flrCount = exper.RawData.FirstOrDefault().Intensities.FirstOrDefault().Count();
                    if (flrCount > 0)
                    {
                        for (int i = 0; i < wellCount; i++)
                        {
                            for (int j = 0; j < flrCount; j++)
                            {
                                double defaultVal = 1;
                                double cur = exper.RawData[totCycCount - 1].Intensities[i][j];
                                double last = exper.RawData[totCycCount - 2].Intensities[i][j];
                                if (cur < defaultVal && last > defaultVal)
                                {
                                    exper.RawData[totCycCount - 1].Intensities[i][j] = exper.RawData[totCycCount - 2].Intensities[i][j];
                                }

                                cur = exper.RawData[totCycCount - 1].RawIntensities[i][j];
                                last = exper.RawData[totCycCount - 2].RawIntensities[i][j];
                                if (cur < defaultVal && last > defaultVal)
                                {
                                    exper.RawData[totCycCount - 1].RawIntensities[i][j] = exper.RawData[totCycCount - 2].RawIntensities[i][j];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows a popup that cannot be closed directly. Without a file path it offers Yes/No, and
        /// Yes saves; with a path it offers only Close. Any button then shows the analysis pages
        /// for a normal experiment with results and stops the busy indicator started at the top.
        /// </summary>
        void SendCompeletMessage()
        {
            MainPage.StartBusy("");
            string str = CreateMessage(Document.ExperimentViewModel);
            var cxt = new MessageButtonContext(Document, str) { CloseAble = false };
            DefaultButtonModel buttonModel = new DefaultButtonModel();
            if (string.IsNullOrEmpty(Document.FilePath))
                buttonModel.DefaultButtons = Qualero.LineGene.View.UI.Controls.DefaultPopupButtonType.YesNo;
            else
                buttonModel.DefaultButtons = Qualero.LineGene.View.UI.Controls.DefaultPopupButtonType.Close;

            buttonModel.OnButtonClicked = (btn) =>
            {
                if (btn == Qualero.LineGene.View.UI.Controls.PopupButtons.Yes)
                {
                    Document.Save(true);

                }
                if (Document.ExperimentViewModel.Experiment.HasResult())
                {
                    if (ExperimentPurpose.IsNormalExperiment(Document.Experiment))
                    {
                        PcrNavigateController.ShowAnalysispages(Document);
                    }
                }
                MainPage.StopBusy();
            };
            cxt.DefaultButtons = buttonModel;
            MessageManager.Instance.Message = cxt;
        }

        /// <summary>
        /// Builds the experiment name, then the start and end times, each left blank when equal to
        /// DateTime.MinValue. An optional run message follows, set off by blank lines, and a
        /// closing line asks the user to save only when the document has no path.
        /// </summary>
        string CreateMessage(ExperimentViewModel ri)
        {
            System.Text.StringBuilder str = new StringBuilder(300);
            str.AppendFormat(I18nHelper.GetMessage("RunNotify.ExperimentNameA"), ri.BaseInfoViewModel.ExperimentName).AppendLine();

            string startTime = "";
            if (ri.RunMonitorViewModel.RunInfoViewModel.StartTime != DateTime.MinValue)
            {
                startTime = ri.RunMonitorViewModel.RunInfoViewModel.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            str.AppendFormat(I18nHelper.GetMessage("RunNotify.ExperimentStartTimeA"), startTime).AppendLine();

            string endTime = "";
            if (ri.RunMonitorViewModel.RunInfoViewModel.EndTime != DateTime.MinValue)
            {
                endTime = ri.RunMonitorViewModel.RunInfoViewModel.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            str.AppendFormat(I18nHelper.GetMessage("RunNotify.ExperimentEndTimeA"), endTime).AppendLine();
            if (!string.IsNullOrEmpty(ri.RunMonitorViewModel.RunInfoViewModel.Message))
            {
                str.AppendLine();
                str.AppendLine(ri.RunMonitorViewModel.RunInfoViewModel.Message);
                str.AppendLine();
            }
            if (string.IsNullOrEmpty(Document.FilePath))
            {
                str.AppendLine(I18nHelper.GetMessage("ExpertimentIsOverClickOkToSave", I18nHelper.GetMessage("Yes", null)));
            }
            else
            {
                str.AppendLine(I18nHelper.GetMessage("ExpertimentIsOver"));
            }
            return str.ToString();
        }

        /// <summary>
        /// Checks run in order and the first failure wins. They cover: development and
        /// amplification types denied in the diagnosis version, an existing result and a pending
        /// run request. In online mode they add upper connection, login, the "exper:run" permission
        /// and the instrument connection. The instrument busy check comes last. Offline mode skips
        /// every upper, login and permission check.
        /// </summary>
        public static StartRunCheckResult CheckIsRunEnable(PcrDocument Document)
        {
            if (AppHelper.IsDiagnosisVersion && (Document.Experiment.Properties.ExperimentType == ExperimentType.nDevelopment ||
                Document.Experiment.Properties.ExperimentType == ExperimentType.nAmplification))
            {
                return StartRunCheckResult.ExperimentDenyDevelopmen;
            }

            if (Document.Experiment.HasResult())
            {
                return StartRunCheckResult.HasResult;
            }

            if (RunExperimentManager.Instance.IsRunRequired)
            {
                return StartRunCheckResult.RunRequired;
            }

            if (AppHelper.IsOnlineMode)
            {
                // Auto-login and instrument connect apply when started from the Metro UI or in
                // pad simple mode.
                if (AppHelper.IsStartupFromMetroUI || AppHelper.IsPadSimpleMode)
                {
                    // With the upper service disconnected or no user name, an automatic login is
                    // attempted. On success it stores the user set and available instruments, then
                    // connects the upper instrument without a refresh.
                    if (!UpperService.Current.IsConnected ||
                        UpperService.CurrentUserSet.UserInfo == null || string.IsNullOrEmpty(UpperService.CurrentUserSet.UserInfo.UserName))
                    {
                        var loginResult = UserManagementHelper.AutomaticLogin(AppCommon.PlateType);
                        if (loginResult == null)
                        {
                            return StartRunCheckResult.AutoLoginNoResponse;
                        }

                        if (loginResult.Result != UserLoginResults.Success)
                        {
                            return StartRunCheckResult.AutoLoginFailed;
                        }

                        UpperService.CurrentUserSet = loginResult.CurrentUserSet;
                        UpperService.UpperInstrumentsInfo.AvailableInstruments = loginResult.AvailableInstruments;

                        if (AppHelper.IsStartupFromMetroUI || AppHelper.IsPadSimpleMode)
                        {
                            if (!TryConnectUpperInstrument(false))
                            {
                                return StartRunCheckResult.NotConnectToInstrument;
                            }
                        }
                    }

                    if (!PcrInstrument.Current.IsConnected)
                    {
                        // If the instrument is still disconnected, the connect is retried with a
                        // refresh.
                        if (!TryConnectUpperInstrument(true))
                        {
                            return StartRunCheckResult.NotConnectToInstrument;
                        }
                    }
                }
                
                if (!UpperService.Current.IsConnected)
                {
                    return StartRunCheckResult.NotConnectToUpper;
                }
                if (UpperService.CurrentUserSet.UserInfo == null || string.IsNullOrEmpty(UpperService.CurrentUserSet.UserInfo.UserName))
                {
                    return StartRunCheckResult.NotLogin;
                }
                if (!UpperService.CurrentUserSet.UserPermissions.Contains("exper:run"))
                {
                    return StartRunCheckResult.NotPermission;
                }
                // A missing serial number is treated the same as a disconnected instrument.
                if (!PcrInstrument.Current.IsConnected || string.IsNullOrEmpty(PcrInstrument.Current.SerialNo))
                {
                    if (!TryConnectUpperInstrument(true))
                    {
                        return StartRunCheckResult.NotConnectToInstrument;
                    }
                }
            }
            
            PcrInstrument.Current.SetMustUpdateState();
            if (PcrInstrument.Current.IsBusy)
            {
                return StartRunCheckResult.InstrumentBusy;
            }
            return StartRunCheckResult.Enable;
        }

        /// <summary>
        /// Calls AutoConnectUpperInstrument under a wait box until it returns 0 or 180 seconds have
        /// passed since the call. The first attempt uses isNeedRefresh and every later one forces a
        /// refresh; attempts follow one another with no pause, and false is returned on timeout.
        /// </summary>
        private static bool TryConnectUpperInstrument(bool isNeedRefresh)
        {
            bool isConnected = false;
            int errCnt = 0;
            bool isNeedRefreshUpper = isNeedRefresh;
            DateTime connStartTime = DateTime.Now;
            WaitBox.Process(x =>
            {
                while (!isConnected)
                {
                    if (connStartTime.AddSeconds(180) < DateTime.Now)
                    {
                        break;
                    }
                    if (errCnt > 0)
                    {
                        isNeedRefreshUpper = true;
                    }
                    if (ConnectInstrumentHelper.AutoConnectUpperInstrument(isNeedRefreshUpper, false) == 0)
                    {
                        isConnected = true;
                    }
                    else
                    {
                        errCnt++;
                    }
                }
            }, I18nHelper.GetMessage("WaitBox.RefreshInstrument"));
            return isConnected;
        }


        /// <summary>
        /// Looks up the text keyed by the enum name, e.g. NotLogin gives
        /// "RunSettingControl.StartRunCheckResult.NotLogin", then formats it into the CanNotRun
        /// template.
        /// </summary>
        public static string GetStartRunCheckErrorMsg(StartRunCheckResult result)
        {
            string err = I18nHelper.GetMessage("RunSettingControl.StartRunCheckResult." + result.ToString());
            err = I18nHelper.GetMessage("RunSettingControl.CanNotRun", err);
            return err;
        }
    }
}
