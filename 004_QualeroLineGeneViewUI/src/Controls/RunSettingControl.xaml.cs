/*
 * Shows the settings and live status of one PCR document's run, and gives the buttons that start
 * it, stop it, change its cycle count or skip a stage. The Document setter fixes which experiment
 * is shown. The RuntimeInfo setter pushes in each status snapshot and fills the text blocks from
 * it. The shared RunExperimentManager singleton raises run-started and run-completed events, which
 * toggle IsRunning and so swap the idle and running layouts. The cycle, skip and stop actions go
 * through the singleton's current controller. They take effect only when that controller's owner
 * document is this one, and in online mode only after a permission check.
 */
using Qualero.LineGene;
using Qualero.LineGene.Algorithms.Structures;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Controllers;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Events.Delegates;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using static Qualero.LineGene.View.UI.AppCommon;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Helper;
using static Qualero.LineGene.WaitBoxHelper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Qualero.LineGene.Resources;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// PCR运行页面
    /// </summary>
    public partial class RunSettingControl : UserControl, IDisposable
    {
        #region Variables

        /// <summary>
        /// The experiment being shown. Most members read it without a null check, so Document must
        /// be set before run events or status updates arrive.
        /// </summary>
        PcrDocument _document;
        /// <summary>
        /// Starts the run. It is created only for documents with no stored result, so it stays null
        /// when an already-finished experiment is being viewed.
        /// </summary>
        PcrRunHelper pcrRunner = null;
        #endregion

        #region Properties
        /// <summary>
        /// Write-only sink for status snapshots. A null snapshot, or one whose cover temperature is
        /// zero, is treated as "not started" and blanks the status fields.
        /// </summary>
        public RuntimeInfoViewModel RuntimeInfo
        {
            set
            {
                //只读模式，实验未开始
                if (value == null || value.CoverTemp == 0)
                {
                    #region 状态清空

                    clearAllStatus();

                    #endregion
                }
                else
                {
                    #region 显示状态

                    //序列号
                    if (this.Document.Experiment.RunInfo != null)
                        this.txbSerialNo.Text = this.Document.Experiment.RunInfo.SerialNo;

                    // While the heated lid is still being brought to temperature, stage, cycle and
                    // time values are not meaningful yet. Everything is cleared and only the lid
                    // temperature is shown.
                    if (RunExperimentController != null && RunExperimentController.RunExperimentContext.IsCoverTempControling)
                    {
                        //如果是控温盖控制中
                        clearAllStatus();
                        this.txbCoverTemp.Text = value.CoverTemp.ToString() + I18nHelper.GetMessage("TempUnit");
                    }
                    else
                    {
                        // Stage, cycle and step indexes in the snapshot are zero-based and are
                        // shown one-based. For example, RunCycle 4 with CycleCount 40 displays
                        // "5/40".
                        this.txbRunStage.Text = (value.RunStage + 1).ToString();
                        this.txbRunCycle.Text = (value.RunCycle + 1).ToString() + "/" + value.CycleCount.ToString();
                        this.txbRunStep.Text = (value.RunStep + 1).ToString();

                        this.txbCoverTemp.Text = value.CoverTemp.ToString() + I18nHelper.GetMessage("TempUnit");
                        this.txbRealTemp.Text = value.RealTemp.ToString() + I18nHelper.GetMessage("TempUnit");

                        // The stage index from the snapshot selects the stage in the document's
                        // own program, so it must lie within Program.Stages.
                        Qualero.LineGene.Models.RunStage currentStage = this.Document.Experiment.Program.Stages[value.RunStage];
                        if (currentStage.StageType == RunStageType.Dissociation)
                        {
                            // In a melt (dissociation) stage, a step that scans continuously shows
                            // the step's programmed target temperature rather than the
                            // instrument-reported one.
                            if (currentStage.Steps[value.RunStep].IsScan && currentStage.Steps[value.RunStep].IsContinueScan)
                            {
                                //连续扫描的步骤，需要显示步骤目标温度值
                                this.txbTargetTemp.Text = currentStage.Steps[value.RunStep].TargetTemp.ToString() + I18nHelper.GetMessage("TempUnit");
                            }
                            else
                            {
                                this.txbTargetTemp.Text = value.TargetTemp.ToString() + I18nHelper.GetMessage("TempUnit");
                            }
                        }
                        else
                        {
                            this.txbTargetTemp.Text = value.TargetTemp.ToString() + I18nHelper.GetMessage("TempUnit");
                        }

                        //1.3版本，改为使用当前系统时间和实验的开始时间进行计算
                        int second = (DateTime.Now - this.Document.Experiment.RunInfo.StartTime).Seconds;
                        // The total time is the elapsed time since the recorded start, rebuilt
                        // from its TimeSpan parts, plus the seconds still remaining. For example,
                        // 1 day 2 h 3 min 4 s elapsed is 86400+7200+180+4 = 93784 seconds; with
                        // 600 left, the total is 94384.
                        int minute = (DateTime.Now - this.Document.Experiment.RunInfo.StartTime).Minutes;
                        int hour = (DateTime.Now - this.Document.Experiment.RunInfo.StartTime).Hours;
                        int days = (DateTime.Now - this.Document.Experiment.RunInfo.StartTime).Days;
                        // The start time here comes from RunInfo without a null check, unlike the
                        // serial-number line above, so a live snapshot assumes RunInfo has been
                        // filled in.
                        this.txbTotalTime.Text = SecondToFriendlyTime(value.LeaveRunSeconds + second + minute * 60 + hour * 60 * 60 + days * 24 * 60 * 60);
                        this.txbLeaveRunSeconds.Text = SecondToFriendlyTime(value.LeaveRunSeconds);
                    }

                    // Both the state text and the button states are refreshed on every snapshot,
                    // because the run state and the current stage type can change between updates.
                    SetRunState();
                    enableCycControlButtons(value);
                    #endregion
                }
            }
        }

        /// <summary>
        /// Blanks the per-run readouts. The state, start/end time and serial-number fields are left
        /// alone, since SetRunState owns those.
        /// </summary>
        private void clearAllStatus()
        {
            this.txbRunStage.Text = string.Empty;
            this.txbRunCycle.Text = string.Empty;
            this.txbRunStep.Text = string.Empty;

            this.txbCoverTemp.Text = string.Empty;
            this.txbRealTemp.Text = string.Empty;
            this.txbLeaveRunSeconds.Text = string.Empty;
            this.txbTargetTemp.Text = string.Empty;

            this.txbTotalTime.Text = string.Empty;
        }

        /// <summary>
        /// Setting a document also builds its runner when the document has no result yet. Otherwise
        /// the runner field keeps whatever it already held. The value must not be null, because its
        /// Experiment is read at once.
        /// </summary>
        public PcrDocument Document
        {
            get { return _document; }
            set
            {
                _document = value;

                //已经运行过的实验是“查看实验”的模式，不用创建pcrRunner
                if (!_document.Experiment.HasResult())
                    this.pcrRunner = new PcrRunHelper(value);

                // Cycle and stage controls are only meaningful for normal experiments, so they are
                // switched off up front for any other purpose.
                if (!ExperimentPurpose.IsNormalExperiment(_document.Experiment))
                {
                    btnPluseCycle.IsEnabled = false;
                    btnMinusCycle.IsEnabled = false;
                    btnSkipStage.IsEnabled = false;
                }

                SetRunState();
            }
        }

        private bool isRunning = false;
        /// <summary>
        /// Setting this swaps the control between the idle layout (start button) and the running
        /// layout (cycle panel, stop button, details).
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            set
            {
                isRunning = value;
                ShowHiddenCtrls(isRunning);
            }
        }

        /// <summary>
        /// Looked up from the singleton on every access rather than cached, so it reflects
        /// whichever run is current. It can be null when no run exists.
        /// </summary>
        private RunExperimentController RunExperimentController
        {
            get { return RunExperimentManager.Instance.RunExperimentController; }
        }
        #endregion
        /// <summary>
        /// The control subscribes to the process-wide singleton here. Dispose must be called to
        /// drop these subscriptions, or the singleton keeps the control reachable.
        /// </summary>
        public RunSettingControl()
        {
            InitializeComponent();

            RunExperimentManager.Instance.OnRunCompleted += Instance_OnRunCompleted;
            RunExperimentManager.Instance.OnRunStarted += Instance_OnRunStarted;
            RunExperimentManager.Instance.OnRunRequired += Instance_OnRunRequired;
            RunExperimentManager.Instance.PropertyChanged += Instance_PropertyChanged;

            // IsRunning is false at this point, so the control opens in the idle layout.
            ShowHiddenCtrls(IsRunning);
        }

        #region Event Handlers
        /// <summary>
        /// Recomputes the cycle buttons for the current stage. Skip-stage is only ever turned off
        /// here for non-normal experiments; melt stages turn off just plus/minus cycle, because a
        /// melt stage has no cycles to add or remove.
        /// </summary>
        private void enableCycControlButtons(RuntimeInfoViewModel runtimeInfo)
        {
            if (this.Document == null)
                return;

            if (!ExperimentPurpose.IsNormalExperiment(Document.Experiment))
            {
                btnPluseCycle.IsEnabled = false;
                btnMinusCycle.IsEnabled = false;
                btnSkipStage.IsEnabled = false;
            }
            else if (Document.Experiment.Program.Stages[runtimeInfo.RunStage].StageType == RunStageType.Dissociation)
            {
                btnPluseCycle.IsEnabled = false;
                btnMinusCycle.IsEnabled = false;
            }
            else
            {
                btnPluseCycle.IsEnabled = true;
                btnMinusCycle.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fills the state text, start and end times, and serial number. With no controller the
        /// state text is blank; during lid heating a dedicated message replaces the experiment's
        /// run state.
        /// </summary>
        private void SetRunState()
        {
            if (RunExperimentController == null)
                txbRunState.Text = "";
            else if (RunExperimentController.RunExperimentContext.IsCoverTempControling)
                txbRunState.Text = I18nHelper.GetMessage("RunStatus.CoverTempControling");
            else
                txbRunState.Text = I18nHelper.GetMessage("RunStatus." + I18nHelper.GetEnumName(this.Document.Experiment.RunState));

            //开始时间
            if (this.Document.Experiment.RunInfo != null)
            {
                // DateTime.MinValue marks a time that has not been recorded, so the field is
                // blanked instead of showing that placeholder date.
                if (this.Document.Experiment.RunInfo.StartTime != DateTime.MinValue)
                {
                    // Russian uses a day-first date layout; every other language shows year-first.
                    this.txbRunStartTime.Text = AppHelper.Config.Setting.LangName == I18nHelper.RU ? Document.Experiment.RunInfo.StartTime.ToString("dd/MM/yyyy HH:mm:ss") : Document.Experiment.RunInfo.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
                else
                {
                    this.txbRunStartTime.Text = string.Empty;
                }

                if (this.Document.Experiment.RunInfo.EndTime != DateTime.MinValue)
                {
                    this.txbRunEndTime.Text = AppHelper.Config.Setting.LangName == I18nHelper.RU ? Document.Experiment.RunInfo.EndTime.ToString("dd/MM/yyyy HH:mm:ss") : Document.Experiment.RunInfo.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
                else
                {
                    this.txbRunEndTime.Text = string.Empty;
                }

                //序列号
                this.txbSerialNo.Text = this.Document.Experiment.RunInfo.SerialNo;
            }
        }

        /// <summary>
        /// Hidden keeps the element's layout space while Collapsed releases it. The stop button
        /// always copies the cycle panel's visibility, so both appear and vanish together.
        /// </summary>
        private void ShowHiddenCtrls(bool show)
        {
            if (show)
            {
                this.btnStartRun.Visibility = Visibility.Hidden;
                this.gridCyclePanel.Visibility = Visibility.Visible;
                this.btnStopRun.Visibility = this.gridCyclePanel.Visibility;
                this.gridDetail.Visibility = Visibility.Visible;
                this.spRunStatus.Visibility = Visibility.Visible;
            }
            else
            {
                this.gridCyclePanel.Visibility = Visibility.Collapsed;
                this.btnStopRun.Visibility = this.gridCyclePanel.Visibility;
                this.gridDetail.Visibility = Visibility.Hidden;
                this.btnStartRun.Visibility = Visibility.Visible;
                this.spRunStatus.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Formats seconds as hours:minutes:seconds, with days folded into hours and hours padded
        /// to at least three digits. For example, 93784 s is 1 day 2:03:04, which shows as
        /// "026:03:04".
        /// </summary>
        private string SecondToFriendlyTime(int s)
        {
            TimeSpan t = TimeSpan.FromSeconds(s);
            return string.Format("{0:000}:{1:00}:{2:00}", (t.Hours + (t.Days * 24)), t.Minutes, t.Seconds);
        }

        /// <summary>
        /// Order matters: the run conditions are checked first, then the document is saved, then
        /// the run is started. Any failed check stops with an error message before anything is
        /// saved.
        /// </summary>
        private void btnStartRun_Click(object sender, RoutedEventArgs e)
        {
            StartRunCheckResult result = PcrRunHelper.CheckIsRunEnable(this.Document);
            if (result != StartRunCheckResult.Success)
            {
                MsgBox.ShowError(PcrRunHelper.GetStartRunCheckErrorMsg(result));
                return;
            }

            //保存文件
            if (string.IsNullOrEmpty(this.Document.FilePath))
            {
                // Saving an unsaved document is optional. Yes and No go on to start the run,
                // Cancel aborts it, and only Yes saves first.
                MsgBoxResult saveChoice = MsgBox.ShowYesNoCancel(I18nHelper.GetMessage("WhetherToSaveExperiment"));
                if (saveChoice == MsgBoxResult.Cancel)
                {
                    return;
                }
                if (saveChoice == MsgBoxResult.Yes)
                {
                    // An unsaved document with no path is saved only when the user chooses Yes. A
                    // document that already has a path is saved every time before the run starts.
                    Document.Save(true);
                }
            }
            else
            {
                Document.Save(true);
            }

            // When the document already has results there is no runner, and clicking does nothing
            // further.
            if (pcrRunner != null)
            {
                this.pcrRunner.StartRun(null);
            }
        }

        void Instance_OnRunRequired(PcrDocument arg)
        {
        }

        void Instance_OnRunStarted(PcrDocument arg)
        {
            // Events come from the shared manager for whatever document is running, so only the
            // control showing that same document instance reacts.
            if (arg == this.Document)
            {
                SetRunState();
                IsRunning = true;
            }
        }

        void Instance_OnRunCompleted(PcrDocument arg)
        {
            if (arg == this.Document)
            {
                SetRunState();
                IsRunning = false;
            }
        }

        void Instance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        private void btnPlusCycle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The controller belongs to the run of the manager's owner document. Buttons on a
                // control showing a different document are ignored.
                if (RunExperimentManager.Instance.OwnerDocument == this.Document)
                {
                    // Online mode needs control rights over the experiment; without them the user
                    // sees an error and nothing changes.
                    if (AppHelper.IsOnlineMode)
                    {
                        if (!CheckControlPermission())
                        {
                            return;
                        }
                    }
                    this.RunExperimentController.PlusCycle();
                }
            }
            catch (Exception ex)
            {
                // Errors from the controller are logged and shown to the user instead of escaping
                // the click handler.
                Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        private void btnMinusCycle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (RunExperimentManager.Instance.OwnerDocument == this.Document)
                {
                    if (AppHelper.IsOnlineMode)
                    {
                        if (!CheckControlPermission())
                        {
                            return;
                        }
                    }
                    // The same owner and permission rules as adding a cycle apply here, with the
                    // cycle count reduced instead.
                    this.RunExperimentController.MinusCycle();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        private void btnStopRun_Click(object sender, RoutedEventArgs e)
        {
            // The user must confirm first. Only an explicit No cancels; any other answer goes on
            // to stop the run.
            if (MsgBox.ShowYesNo(I18nHelper.GetMessage("ConfirmStopRun")) == MsgBoxResult.No)
                return;

            if (AppHelper.IsOnlineMode)
            {
                if (!CheckControlPermission())
                {
                    return;
                }
            }

            // The stop runs inside a wait box showing a "stopping" message. It is issued only if
            // the manager still has a context and reports a run in progress, since the run may
            // have ended while the dialogs were open.
            WaitBox.Process(x =>
            {
                if (RunExperimentManager.Instance.RunExperimentContext != null
                    && RunExperimentManager.Instance.IsRunning)
                {
                    this.RunExperimentController.Stop();
                    // For runs started from a single XML file, the interruption is also recorded
                    // against the owning document's file path.
                    if (RunFromXmlFileHelper.IsSingleFile)
                    {
                        RunFromXmlFileHelper.LogBreak(RunExperimentManager.Instance.OwnerDocument.FilePath);
                    }
                }
            }, I18nHelper.GetMessage("RunView.Stopping"));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void btnSkipStage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Skipping acts on whatever stage the controller is in at the moment of the click.
                // The same owner, permission and error handling as the cycle buttons apply.
                if (RunExperimentManager.Instance.OwnerDocument == this.Document)
                {
                    if (AppHelper.IsOnlineMode)
                    {
                        if (!CheckControlPermission())
                        {
                            return;
                        }
                    }
                    RunExperimentController.SkipCurrentRunStage();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                MsgBox.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Asks the experiment service whether this user may control the run. On refusal, the error
        /// message names the user recorded in the running experiment's properties.
        /// </summary>
        private bool CheckControlPermission()
        {
            if (!RunExperimentController.ExpService.CheckControlPermission())
            {
                MsgBox.ShowError(I18nHelper.GetMessage("ExperimentControlResult.NoPermission",
                    RunExperimentController.RunExperimentContext.Experiment.Properties.UserName));
                return false;
            }
            return true;
        }
        
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Unsubscribes exactly the four handlers attached in the constructor, so the singleton no
        /// longer holds this control.
        /// </summary>
        public void Dispose()
        {
            RunExperimentManager.Instance.OnRunCompleted -= Instance_OnRunCompleted;
            RunExperimentManager.Instance.OnRunStarted -= Instance_OnRunStarted;
            RunExperimentManager.Instance.OnRunRequired -= Instance_OnRunRequired;
            RunExperimentManager.Instance.PropertyChanged -= Instance_PropertyChanged;
        }

        #endregion
    }
}
