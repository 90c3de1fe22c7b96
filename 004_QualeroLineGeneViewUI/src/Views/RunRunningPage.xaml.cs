/*
 * Shows the stages of the run program and marks the current stage and step while a run is active.
 * Setting MainPage subscribes to document property changes, takes the document's
 * RunMonitorViewModel as source and builds the stage list. The IsRunning property enables a
 * one-second timer. Each tick rebuilds the stage view models only when the program differs from a
 * deep-cloned snapshot, then updates the current stage, the current step and the runtime info.
 * When the run stops, both markers are set to -1.
 */
using System;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Controls;

using Qualero.LineGene.Algorithms.Commons;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Commands.Experiment.Run;
using Qualero.LineGene.View.UI.Commands.Run;
using Qualero.LineGene.View.UI.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Helper;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// RunRunMethodPage.xaml 的交互逻辑
    /// </summary>
    public partial class RunRunningPage : UserControl, IPcrSubPage, IDisposable
    {
        IPcrMainPage _MainPage;

        public RunRunningPage()
        {
            InitializeComponent();
            // A new DispatcherTimer is disabled, and only BaseDocument_PropertyChanged enables it,
            // from the IsRunning flag.
            dt = new System.Windows.Threading.DispatcherTimer();
            dt.Tick += new EventHandler(dt_Tick);
            dt.Interval = TimeSpan.FromSeconds(1.0);
        }

        /// <summary>
        /// Reused for every rebuild: createRunStages clears and refills this collection, then hands
        /// it to ctrlShowRunStages.
        /// </summary>
        ObservableCollection<RunStageViewModel> RunStages = new ObservableCollection<RunStageViewModel>();

        /// <summary>
        /// Assigned in the MainPage setter, and dt_Tick does nothing while it is null.
        /// </summary>
        RunMonitorViewModel source = null;

        /// <summary>
        /// 计时器
        /// </summary>
        System.Windows.Threading.DispatcherTimer dt = null;
        /// <summary>
        /// 设置RunTime数据
        /// </summary>
        /// <param name="rtivm">tivm</param>
        private void SetRunTimeData(RuntimeInfoViewModel rtivm)
        {
            ctrlRunSetting.RuntimeInfo = rtivm;
        }

        private void createRunStages(RunMonitorViewModel tmvm)
        {
            var rivm = tmvm.RunInfoViewModel;
            RunStageViewModel runStageVM = null;
            RunStages.Clear();
            // A null program leaves the stage list empty, but the control still receives it.
            if (rivm.Program != null)
            {
                foreach (RunStage stage in rivm.Program.Stages)
                {
                    runStageVM = new RunStageViewModel(stage);
                    RunStages.Add(runStageVM);
                }
            }
            ctrlShowRunStages.StageList = RunStages;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // With no run program, the control shows the stages from the run method view model
            // instead.
            if (MainPage.BaseDocument.Experiment.RunInfo.Program == null)
            {
                ctrlShowRunStages.StageList = MainPage.BaseDocument.ExperimentViewModel.RunMethodViewModel.RunStages;
            }
        }


        private void BaseDocument_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRunning")
            {
                bool running = (sender as PcrDocument).IsRunning;
                dt.IsEnabled = running;

                if (running)
                {
                    // Clearing the snapshot forces the first tick of the new run to rebuild the
                    // stages.
                    lastRunProgram = null;
                    ctrlShowRunStages.StageList = new ObservableCollection<RunStageViewModel>();
                }
                else
                {
                    // -1 clears the current stage and step markers once the run stops.
                    ctrlShowRunStages.CurrentStage = -1;
                    ctrlShowRunStages.CurrentStep = -1;
                }
            }
        }
        /// <summary>
        /// 计时器事件
        /// 绘制Run页面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void dt_Tick(object sender, EventArgs e)
        {
            if (source != null)
            {
                RunMonitorViewModel runMonitorViewModel = source;

                RunProgram runProgram = runMonitorViewModel.RunInfoViewModel.Program;
                // Rebuilds when there is no snapshot, no program, or a program that differs from
                // the snapshot. While Program is null the snapshot stays null, so the list is
                // rebuilt on every tick.
                if (lastRunProgram == null || runProgram == null || !runProgram.AreEqual(lastRunProgram))
                {
                    createRunStages(runMonitorViewModel);
                    // A deep clone is compared on later ticks, so the check is against the program
                    // as it was at this rebuild.
                    lastRunProgram = runProgram == null ? null : runProgram.DeepClone();
                }
                // Stage and step indexes are pushed on every tick, even when the stage list is not
                // rebuilt.
                ctrlShowRunStages.CurrentStage = source.RuntimeInfoViewModel.RunStage;
                ctrlShowRunStages.CurrentStep = source.RuntimeInfoViewModel.RunStep;

                RuntimeInfoViewModel rtivm = runMonitorViewModel.RuntimeInfoViewModel;

                SetRunTimeData(rtivm);
            }
        }

        /// <summary>
        /// Snapshot of the program the current stage list was built from.
        /// </summary>
        private RunProgram lastRunProgram = null;

        private void ExperimentViewModel_OnClearRunAndResultEvent(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// 实验视图模式
        /// </summary>
        public IPcrMainPage MainPage
        {
            get
            {
                return _MainPage;
            }
            set
            {
                _MainPage = value;
                if (_MainPage == null)
                {
                    return;
                }
                _MainPage.BaseDocument.PropertyChanged += BaseDocument_PropertyChanged;
                _MainPage.BaseDocument.ExperimentViewModel.OnClearRunAndResultEvent +=
                              ExperimentViewModel_OnClearRunAndResultEvent;
                ctrlRunSetting.Document = _MainPage.BaseDocument;
                source = MainPage.BaseDocument.ExperimentViewModel.RunMonitorViewModel;

                // The stages are built right away, so the list reflects the program when MainPage
                // is set, before any tick runs.
                createRunStages(source);
            }
        }

        /// <summary>
        /// 实验使用的数据
        /// </summary>
        public object Data_Context
        {
            get
            {
                return DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// 显示页面
        /// </summary>
        public void PageNavigated()
        {

        }

        /// <summary>
        /// 是否需要前向导航
        /// </summary>
        /// <returns></returns>
        public bool RequireNavigateOut()
        {
            // Navigation in either direction is never blocked by this page.
            return true;
        }

        /// <summary>
        /// 是否需要后向导航
        /// </summary>
        /// <returns></returns>
        public bool RequireNavigateIn()
        {
            return true;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only the run settings control is disposed, and the timer's IsEnabled is left as it
            // is.
            ctrlRunSetting.Dispose();
        }
    }
}
