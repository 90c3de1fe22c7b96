using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// The temperature page of the run group: the block, target and lid temperatures recorded
    /// during the run (RunInfo.Temps, in 0.1 °C), and the column temperatures of a running
    /// gradient step.
    /// </summary>
    public partial class RunTemperaturePage : PcrSubPageBase, IDisposable
    {
        private RunMonitorViewModel source = null;

        private readonly DispatcherTimer dt;

        private readonly ObservableCollection<Point> realTemps = new ObservableCollection<Point>();

        private readonly ObservableCollection<Point> targetTemps = new ObservableCollection<Point>();

        private readonly ObservableCollection<Point> coverTemps = new ObservableCollection<Point>();

        /// <summary>
        /// The run record shown; a new run gives the experiment a new RunInfo.
        /// </summary>
        private RunInfo shownRunInfo = null;

        public RunTemperaturePage()
        {
            InitializeComponent();
            // Ticks only while the document runs, as on the other run pages.
            dt = new DispatcherTimer();
            dt.Tick += new EventHandler(dt_Tick);
            dt.Interval = TimeSpan.FromSeconds(1.0);

            plotterTemp.AddLineGraph(new EnumerableDataSource<Point>(realTemps), Colors.Red, 2, "Block");
            plotterTemp.AddLineGraph(new EnumerableDataSource<Point>(targetTemps), Colors.Green, 1, "Target");
            plotterTemp.AddLineGraph(new EnumerableDataSource<Point>(coverTemps), Colors.Blue, 1, "Lid");
        }

        public override void PageNavigated()
        {
            showTemps();
        }

        /// <summary>
        /// The page edits nothing.
        /// </summary>
        public override bool RequireNavigateOut()
        {
            return true;
        }

        protected override void OnMainPageSet(PcrDocument doc)
        {
            ctrlRunSetting.Document = doc;
            ctrlGradTemp.SetPlateType(doc.Experiment.Plate.PlateType);
            source = doc.ExperimentViewModel.RunMonitorViewModel;
            dt.IsEnabled = doc.IsRunning;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (MainPage != null)
            {
                showTemps();
            }
        }

        protected override void OnRunningChanged(PcrDocument doc)
        {
            bool running = doc.IsRunning;
            dt.IsEnabled = running;
            if (!running)
            {
                spGrad.Visibility = Visibility.Collapsed;
                showTemps();
            }
        }

        private void dt_Tick(object sender, EventArgs e)
        {
            if (source == null)
            {
                return;
            }
            RuntimeInfoViewModel rtivm = source.RuntimeInfoViewModel;
            ctrlRunSetting.RuntimeInfo = rtivm;
            showTemps();
            showGradTemps(rtivm);
        }

        /// <summary>
        /// Adds the records not drawn yet and draws the last drawn one again, since the run context
        /// merges equal readings by moving or rewriting its last record; a new run record is drawn
        /// from its start.
        /// </summary>
        private void showTemps()
        {
            RunInfo runInfo = MainPage.BaseDocument.Experiment.RunInfo;
            if (runInfo != shownRunInfo || runInfo == null || runInfo.Temps.Count < realTemps.Count)
            {
                realTemps.Clear();
                targetTemps.Clear();
                coverTemps.Clear();
                shownRunInfo = runInfo;
            }
            if (runInfo == null)
            {
                return;
            }
            if (realTemps.Count > 0)
            {
                realTemps.RemoveAt(realTemps.Count - 1);
                targetTemps.RemoveAt(targetTemps.Count - 1);
                coverTemps.RemoveAt(coverTemps.Count - 1);
            }
            for (int i = realTemps.Count; i < runInfo.Temps.Count; i++)
            {
                RunTemp temp = runInfo.Temps[i];
                realTemps.Add(new Point(temp.Seconds, temp.RealTemp / 10.0));
                targetTemps.Add(new Point(temp.Seconds, temp.TargetTemp / 10.0));
                coverTemps.Add(new Point(temp.Seconds, temp.CoverTemp / 10.0));
            }
            plotterTemp.FitToView();
        }

        /// <summary>
        /// A step of the running program with a gradient shows the temperature of each column,
        /// from its target temperature to the target plus the gradient.
        /// </summary>
        private void showGradTemps(RuntimeInfoViewModel rtivm)
        {
            RunProgram program = MainPage.BaseDocument.Experiment.RunInfo == null ? null : MainPage.BaseDocument.Experiment.RunInfo.Program;
            RunStep step = null;
            if (program != null && rtivm.RunStage >= 0 && rtivm.RunStage < program.Stages.Count)
            {
                RunStage stage = program.Stages[rtivm.RunStage];
                if (rtivm.RunStep >= 0 && rtivm.RunStep < stage.Steps.Count)
                {
                    step = stage.Steps[rtivm.RunStep];
                }
            }
            if (step == null || step.GradTemp == 0)
            {
                spGrad.Visibility = Visibility.Collapsed;
                return;
            }
            ctrlGradTemp.SetTemps(step.TargetTemp, step.TargetTemp + step.GradTemp);
            spGrad.Visibility = Visibility.Visible;
        }

        public void Dispose()
        {
            dt.Stop();
            ctrlRunSetting.Dispose();
        }
    }
}
