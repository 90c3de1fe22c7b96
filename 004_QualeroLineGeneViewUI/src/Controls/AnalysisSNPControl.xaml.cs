/*
 * Draws the SNP allelic discrimination plot of the analysis page for the detector chosen in a
 * combo box, and rings the points of the wells selected on the plate. Setting ExperimentVM fills
 * the detector and cycle boxes before drawing. A combo change either redraws or runs the analysis
 * again at the chosen cycle. A click on the viewport reports the nearest point through
 * OnPointSelectionChanged. The context menu entries change genotypes of the selected wells and
 * then raise OnIsManualChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The SNP allelic discrimination plot: allele 1 against allele 2 for each well of a detector,
    /// coloured by genotype. Clicking a point picks its well; the context menu sets the genotype
    /// of the selected wells by hand; the cycle box analyses again at another cycle.
    /// </summary>
    public partial class AnalysisSNPControl : UserControl, IDisposable
    {
        /// <summary>
        /// Measured in screen pixels, because the distances it is compared with are taken after
        /// DataToScreen.
        /// </summary>
        private const double PickDistance = 10;
        /// <summary>
        /// Backs the ring graph through an EnumerableDataSource, so showSelection can move the
        /// rings by refilling it without rebuilding the genotype graphs.
        /// </summary>
        private readonly ObservableCollection<Point> selectedPoints = new ObservableCollection<Point>();
        private ExperimentViewModel experimentVM;
        private IList<WellViewModel> selectedWell;
        /// <summary>
        /// The press position in viewport coordinates, used to tell a click from a drag on release.
        /// </summary>
        private Point? mouseDown;
        /// <summary>
        /// While true, the combo selection handlers return at once, so filling the boxes in code
        /// does not trigger a redraw or a new analysis.
        /// </summary>
        private bool isUpdating;

        public AnalysisSNPControl()
        {
            this.InitializeComponent();
            this.plotter.LegendVisible = false;
            this.plotter.OnZoomIn += (s, e) => this.Raise(this.OnZoomIn);
            this.plotter.OnZoomOut += (s, e) => this.Raise(this.OnZoomOut);
            this.plotter.Viewport.PreviewMouseLeftButtonDown += this.Viewport_PreviewMouseLeftButtonDown;
            this.plotter.Viewport.PreviewMouseLeftButtonUp += this.Viewport_PreviewMouseLeftButtonUp;
            // A separator, four genotype entries and an Auto entry are appended to the plotter's
            // existing context menu.
            this.plotter.CoustomContextMenu.Items.Add(new Separator());
            foreach (SnpGenotype genotype in new[] { SnpGenotype.Homozygote1, SnpGenotype.Homozygote2, SnpGenotype.Heterozygote, SnpGenotype.Undetermined })
            {
                // Each menu item captures its own copy of the genotype for its click handler.
                SnpGenotype value = genotype;
                MenuItem item = new MenuItem { Header = genotype.GetEnumText() };
                item.Click += (s, e) => this.setManualGenotype(value);
                this.plotter.CoustomContextMenu.Items.Add(item);
            }
            MenuItem auto = new MenuItem { Header = I18nHelper.GetMessage("AnalysisSNPControl.AutoGenotype") };
            auto.Click += (s, e) => this.clearManualGenotype();
            this.plotter.CoustomContextMenu.Items.Add(auto);
        }

        public event EventHandler<EventArgs> OnZoomIn;

        public event EventHandler<EventArgs> OnZoomOut;

        /// <summary>
        /// The experiment was analysed again at another cycle.
        /// </summary>
        public event EventHandler<EventArgs> OnCycleChangedReAnalysised;

        /// <summary>
        /// Genotypes were set or cleared by hand.
        /// </summary>
        public event EventHandler<EventArgs> OnIsManualChanged;

        /// <summary>
        /// Points were picked on the plot.
        /// </summary>
        public event EventHandler<AddedEventArgs<SnpWdResult>> OnPointSelectionChanged;

        /// <summary>
        /// The experiment whose SNP results are plotted.
        /// </summary>
        public ExperimentViewModel ExperimentVM
        {
            get { return this.experimentVM; }
            set
            {
                // The selectors are filled before drawing, because the graph reads the detector
                // currently selected in the combo box.
                this.experimentVM = value;
                this.initSelectors();
                this.updateGraph();
            }
        }

        /// <summary>
        /// The wells picked on the plate: their points are ringed.
        /// </summary>
        public IList<WellViewModel> SelectedWell
        {
            get { return this.selectedWell; }
            set
            {
                this.selectedWell = value;
                // Setting the selection only moves the rings; the genotype points are not drawn
                // again.
                this.showSelection();
            }
        }

        private Experiment Experiment
        {
            get { return this.experimentVM == null ? null : this.experimentVM.Experiment; }
        }

        private string CurrentDetectorName
        {
            get { return this.cmbDetector.SelectedItem as string; }
        }

        private IEnumerable<SnpWdResult> CurrentResults
        {
            get
            {
                // With no experiment or no SNP result the sequence is empty, so drawing, ringing
                // and picking do nothing.
                if (this.Experiment == null || this.Experiment.Analysis.Result.SnpResult == null)
                    return Enumerable.Empty<SnpWdResult>();
                // The query is lazy, so each enumeration follows the detector selected at that
                // moment.
                return this.Experiment.Analysis.Result.SnpResult.WdResults.Where(x => x.DetectorName == this.CurrentDetectorName);
            }
        }

        public void Dispose()
        {
            // Detaches the mouse handlers added in the constructor before clearing the graphs.
            this.plotter.Viewport.PreviewMouseLeftButtonDown -= this.Viewport_PreviewMouseLeftButtonDown;
            this.plotter.Viewport.PreviewMouseLeftButtonUp -= this.Viewport_PreviewMouseLeftButtonUp;
            this.plotter.Children.Clear();
        }

        /// <summary>
        /// Plots the results, one marker graph per genotype.
        /// </summary>
        internal static void DrawSnpResults(Plotter2D plotter, IEnumerable<SnpWdResult> results)
        {
            // Results with fewer than two values are skipped. The first value is plotted on X and
            // the second on Y, and each genotype becomes its own marker graph in its own colour.
            foreach (IGrouping<SnpGenotype, SnpWdResult> group in results.Where(x => x.Data != null && x.Data.Length >= 2).GroupBy(x => x.Genotype))
            {
                Point[] points = group.Select(x => new Point(x.Data[0], x.Data[1])).ToArray();
                plotter.Children.Add(new MarkerPointsGraph(new RawDataSource(points))
                {
                    Marker = new CirclePointMarker { Size = 8, Fill = new SolidColorBrush(GetGenotypeColor(group.Key)), Pen = new Pen(Brushes.Black, 0.5) }
                });
            }
        }

        /// <summary>
        /// Genotypes without their own case, such as None and Undetermined, get the Undetermined
        /// colour.
        /// </summary>
        internal static Color GetGenotypeColor(SnpGenotype genotype)
        {
            switch (genotype)
            {
                case SnpGenotype.Homozygote1:
                    return UIColorTables.Genotype.Homozygote1;
                case SnpGenotype.Homozygote2:
                    return UIColorTables.Genotype.Homozygote2;
                case SnpGenotype.Heterozygote:
                    return UIColorTables.Genotype.Heterozygote;
                case SnpGenotype.NTC:
                    return UIColorTables.Genotype.NTC;
                default:
                    return UIColorTables.Genotype.Undetermined;
            }
        }

        private void initSelectors()
        {
            // The flag covers both setting ItemsSource and setting SelectedItem, either of which
            // can raise cmbDetector_SelectionChanged.
            this.isUpdating = true;
            try
            {
                // The previous detector stays selected if the new experiment has it. Otherwise the
                // first detector is chosen, or none when the list is empty.
                string current = this.CurrentDetectorName;
                List<string> detectors = this.Experiment == null || this.Experiment.Analysis.Result.SnpResult == null ? new List<string>()
                    : this.Experiment.Analysis.Result.SnpResult.WdResults.Select(x => x.DetectorName).Distinct().ToList();
                this.cmbDetector.ItemsSource = detectors;
                this.cmbDetector.SelectedItem = detectors.Contains(current) ? current : detectors.FirstOrDefault();
                // initCycles restores the flag to the value it had, so the flag stays true until
                // this method's finally block.
                this.initCycles();
            }
            finally
            {
                this.isUpdating = false;
            }
        }

        /// <summary>
        /// The cycles the fluorescence can be read at, for a detector typed by fluorescence.
        /// </summary>
        private void initCycles()
        {
            // The previous value is saved instead of resetting to false, so a call made from
            // inside initSelectors does not end that method's suppression early.
            bool updating = this.isUpdating;
            this.isUpdating = true;
            try
            {
                List<KeyValuePair<int, string>> cycles = new List<KeyValuePair<int, string>>();
                // The value -1 stands for the last cycle and is always the first entry.
                cycles.Add(new KeyValuePair<int, string>(-1, I18nHelper.GetMessage("AnalysisSNPControl.LastCycle")));
                // The count is the longest intensity series, or 0 with none. For example, series
                // of 40 and 45 values give entries "1" to "45" with values 0 to 44.
                int cycleCount = this.Experiment == null ? 0 : this.Experiment.Analysis.CtData.Intensities.Values.Select(x => x.Length).DefaultIfEmpty(0).Max();
                for (int i = 0; i < cycleCount; i++)
                    cycles.Add(new KeyValuePair<int, string>(i, (i + 1).ToString()));
                this.cmbCycle.ItemsSource = cycles;
                SnpDetectorAnalysisSetting setting = this.currentSetting();
                // A saved cycle index outside the available data falls back to the last cycle. For
                // example, index 45 with 40 cycles shows -1.
                this.cmbCycle.SelectedValue = setting == null || setting.CycleIndex >= cycleCount ? -1 : setting.CycleIndex;
                // The cycle picker is shown only for a detector whose setting uses fluorescence
                // data.
                this.spCycle.Visibility = setting != null && setting.DataKind == SnpAnalysisDataKind.Fluorescence ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                this.isUpdating = updating;
            }
        }

        private SnpDetectorAnalysisSetting currentSetting()
        {
            if (this.Experiment == null || this.CurrentDetectorName == null)
                return null;
            // Looks up the analysis setting of the selected detector by name. Callers treat a null
            // result as no setting.
            return this.Experiment.Analysis.Setting.SnpSetting.DetectorSettings.Find(this.CurrentDetectorName);
        }

        private void updateGraph()
        {
            // Removes the previous genotype graphs and ring graph before drawing again.
            ConsolidatedReports.Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            DrawSnpResults(this.plotter, this.CurrentResults);
            // The rings are transparent 14 px circles around the 8 px genotype markers, so each
            // marker stays visible inside its ring.
            this.plotter.Children.Add(new MarkerPointsGraph(new EnumerableDataSource<Point>(this.selectedPoints))
            {
                Marker = new CirclePointMarker { Size = 14, Fill = Brushes.Transparent, Pen = new Pen(new SolidColorBrush(UIColorTables.Genotype.Selected), 2) }
            });
            Detector detector = this.Experiment == null ? null : this.Experiment.Detectors.FirstOrDefault(d => d.Name == this.CurrentDetectorName);
            // The axis caption names the dyes of the detector's first two assays. It is blank when
            // the detector has fewer than two assays.
            this.txtAxes.Text = detector != null && detector.Assays.Count >= 2
                ? string.Format("X: {0}   Y: {1}", detector.Assays[0].DyeName, detector.Assays[1].DyeName) : string.Empty;
            // The rings are recomputed for the new detector's results before fitting the view.
            this.showSelection();
            this.plotter.FitToView();
        }

        private void showSelection()
        {
            this.selectedPoints.Clear();
            if (this.selectedWell == null)
                return;
            // Selected wells are matched to results by WellIndex.
            HashSet<int> wells = new HashSet<int>(this.selectedWell.Select(w => w.WellIndex));
            foreach (SnpWdResult result in this.CurrentResults.Where(x => wells.Contains(x.WellIndex) && x.Data != null && x.Data.Length >= 2))
                this.selectedPoints.Add(new Point(result.Data[0], result.Data[1]));
        }

        private List<SnpWdResult> selectedResults()
        {
            // With nothing selected the list is empty, so the menu actions return without change.
            HashSet<int> wells = this.selectedWell == null ? new HashSet<int>() : new HashSet<int>(this.selectedWell.Select(w => w.WellIndex));
            return this.CurrentResults.Where(x => wells.Contains(x.WellIndex)).ToList();
        }

        private void setManualGenotype(SnpGenotype genotype)
        {
            List<SnpWdResult> results = this.selectedResults();
            if (results.Count == 0)
                return;
            foreach (SnpWdResult result in results)
            {
                // The manual flag is what clearManualGenotype looks for when handing these wells
                // back to the analysis.
                result.Genotype = genotype;
                result.IsManual = true;
            }
            this.updateGraph();
            this.Raise(this.OnIsManualChanged);
        }

        /// <summary>
        /// The selected wells are typed by the analysis again.
        /// </summary>
        private void clearManualGenotype()
        {
            // Only results typed by hand are handed back. If there are none, no new analysis runs.
            List<SnpWdResult> results = this.selectedResults().Where(x => x.IsManual).ToList();
            if (results.Count == 0)
                return;
            foreach (SnpWdResult result in results)
                result.IsManual = false;
            // The using block ends the waiting display when the analysis returns or throws.
            using (ProcessWaiting.Start(this))
            {
                ServiceHelper.GetAnalysisService().ExcuteForSnpSettingChanged(this.Experiment);
            }
            this.updateGraph();
            this.Raise(this.OnIsManualChanged);
        }

        private void cmbDetector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made while initSelectors fills the box.
            if (this.isUpdating)
                return;
            this.initCycles();
            this.updateGraph();
        }

        private void cmbCycle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made while filling the boxes, or when there is no value or experiment
            // to analyse.
            if (this.isUpdating || this.cmbCycle.SelectedValue == null || this.Experiment == null)
                return;
            // The cycle is part of the analysis setting: a result that was up to date stays so.
            bool settingChanged = this.experimentVM.AnalysisSettingInfoModel.IsSettingChanged();
            // The change flag is read before the new analysis, which can alter it.
            using (ProcessWaiting.Start(this))
            {
                // SelectedValue is the integer key of the entry, where -1 means the last cycle.
                ServiceHelper.GetAnalysisService().ExcuteForSnpCycleChanged(this.Experiment, (int)this.cmbCycle.SelectedValue);
            }
            if (!settingChanged)
                this.experimentVM.AnalysisSettingInfoModel.AcceptAnalysis();
            // The graph is redrawn from the new results before listeners are told.
            this.updateGraph();
            this.Raise(this.OnCycleChangedReAnalysised);
        }

        private void Viewport_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.mouseDown = e.GetPosition(this.plotter.Viewport);
        }

        /// <summary>
        /// A click (not a drag) picks the nearest point; with Ctrl it is added to the wells already
        /// selected.
        /// </summary>
        private void Viewport_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point up = e.GetPosition(this.plotter.Viewport);
            // A move of more than 3 pixels counts as a drag and picks nothing. For example, a
            // release at (102,102) after a press at (100,100) is 2.8 pixels away and counts as a
            // click.
            if (this.mouseDown == null || (up - this.mouseDown.Value).Length > 3)
                return;
            this.mouseDown = null;
            CoordinateTransform transform = this.plotter.Viewport.Transform;
            // Points with NaN coordinates are left out, and the rest are ranked by screen distance
            // to the release point.
            SnpWdResult nearest = this.CurrentResults
                .Where(x => x.Data != null && x.Data.Length >= 2 && !double.IsNaN(x.Data[0]) && !double.IsNaN(x.Data[1]))
                .OrderBy(x => (transform.DataToScreen(new Point(x.Data[0], x.Data[1])) - up).Length)
                .FirstOrDefault();
            // A click further than PickDistance from every point picks nothing.
            if (nearest == null || (transform.DataToScreen(new Point(nearest.Data[0], nearest.Data[1])) - up).Length > PickDistance)
                return;
            List<SnpWdResult> picked = new List<SnpWdResult>();
            // With Ctrl, the results already selected for this detector are kept. The nearest
            // point is left out of them so it appears once, at the end.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                picked.AddRange(this.selectedResults().Where(x => x != nearest));
            picked.Add(nearest);
            // The picked results are only reported here; the rings change when a listener sets
            // SelectedWell.
            if (this.OnPointSelectionChanged != null)
                this.OnPointSelectionChanged(this, new AddedEventArgs<SnpWdResult>(picked));
        }

        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
