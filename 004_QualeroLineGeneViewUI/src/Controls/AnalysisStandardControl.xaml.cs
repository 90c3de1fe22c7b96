/*
 * Draws the standard curves of an experiment's quantification result. For each standard result it
 * draws a fitted line from the slope and intercept, and two marker graphs: standard wells at the
 * log10 of their known concentration and unknown wells at the log10 of their calculated
 * concentration, both against Ct. Setting Experiment removes the plotter's lines and points, draws
 * again and fits the view. Setting SelectedWell or SelectedImportedCurveWellIndexList only filters
 * the point sets kept from the last drawing, whose Shown collections are the marker graphs' data
 * sources, so the plot changes in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls.D3Graph;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The standard curves of the analysis: Ct over the log of the concentration, one fitted line
    /// per target with its equation in the legend, the standards and the unknowns as points.
    /// </summary>
    public partial class AnalysisStandardControl : UserControl, IDisposable
    {
        /// <summary>
        /// Two sets per standard result, standards then unknowns; replaced on every redraw and
        /// filtered by showPoints.
        /// </summary>
        private List<StdPointSet> pointSets = new List<StdPointSet>();
        private Experiment experiment;
        private IList<WellViewModel> selectedWell;
        /// <summary>
        /// Never null: the setter stores an empty list in place of null.
        /// </summary>
        private List<int> selectedImportedCurveWellIndexList = new List<int>();

        public AnalysisStandardControl()
        {
            this.InitializeComponent();
            // The plotter's zoom events are passed on as this control's own events.
            this.plotter.OnZoomIn += (s, e) => this.Raise(this.OnZoomIn);
            this.plotter.OnZoomOut += (s, e) => this.Raise(this.OnZoomOut);
        }

        public event EventHandler<EventArgs> OnZoomIn;

        public event EventHandler<EventArgs> OnZoomOut;

        /// <summary>
        /// The experiment whose standard curves are drawn; setting it draws them again.
        /// </summary>
        public Experiment Experiment
        {
            get { return this.experiment; }
            set
            {
                this.experiment = value;
                this.updateGraph();
            }
        }

        public ExperimentViewModel ExperimentViewModel
        {
            set { this.Experiment = value.Experiment; }
        }

        /// <summary>
        /// Only the points of these wells are shown (all when empty).
        /// </summary>
        public IList<WellViewModel> SelectedWell
        {
            get { return this.selectedWell; }
            set
            {
                this.selectedWell = value;
                this.showPoints();
            }
        }

        /// <summary>
        /// The imported standard wells whose points are shown whatever wells are selected.
        /// </summary>
        public List<int> SelectedImportedCurveWellIndexList
        {
            get { return this.selectedImportedCurveWellIndexList; }
            set
            {
                // Keeping a list here lets showPoints call Contains without a null check.
                this.selectedImportedCurveWellIndexList = value ?? new List<int>();
                this.showPoints();
            }
        }

        /// <summary>
        /// Fits the graph once the page has been laid out, when the standard curve page is the one
        /// shown in the document.
        /// </summary>
        public void DelayFitToViewIfPlotterVisible(PcrDocument pcrDoc)
        {
            // Nothing is fitted unless the Analysis group is visible and its checked page is the
            // standard curve page.
            PageGroup group = pcrDoc.PcrPageNavigator.GetPageGroup(UIConsts.GroupName_Analysis);
            if (group == null || !group.GroupVisibility)
                return;
            PageInfo page = group.Pages.FirstOrDefault(p => p.IsChecked);
            if (page == null || page.PageUri != UIConsts.Uri_Analysis_StandardCurvePage)
                return;
            // The tick stops the timer before fitting, so FitToView runs once, 20 ms later, from
            // the dispatcher.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                this.plotter.FitToView();
            };
            timer.Start();
        }

        public void Dispose()
        {
            // Drops the point sets and every child of the plotter, lines and marker graphs alike.
            this.pointSets.Clear();
            this.plotter.Children.Clear();
        }

        /// <summary>
        /// Draws the standard curves of the experiment on the plotter and returns the point sets,
        /// all points shown.
        /// </summary>
        internal static List<StdPointSet> DrawStandardCurves(Plotter2D plotter, Experiment exp)
        {
            List<StdPointSet> sets = new List<StdPointSet>();
            // With no experiment or no quantification result, nothing is drawn and the list is
            // empty.
            if (exp == null || !exp.HasQuanResult())
                return sets;
            AnalysisResult result = exp.Analysis.Result;
            List<Assay> assays = exp.GetPlateUsedAssays().ToList();
            foreach (StdCurveResult std in result.StandardResults)
            {
                // The assay is matched by detector name and channel; with none, the curve is drawn
                // in blue.
                Assay assay = assays.FirstOrDefault(a => a.Detector.Name == std.DetectorName && a.ChannelIndex == std.ChannelIndex);
                Color color = assay != null && assay.RenderSetting != null ? assay.RenderSetting.BackColor.DrawingColor2MediaColor() : Colors.Blue;
                // Plate results and imported results together, for this target and channel,
                // keeping only wells with a Ct above 0.
                CtWcResult[] wells = result.WcResults.Concat(result.ExWcResults).Where(x => x.DetectorName == std.DetectorName && x.ChannelIndex == std.ChannelIndex && x.Ct > 0).ToArray();
                // Concentrations must be above 0 for Log10 to be finite; a known concentration of
                // 1000 gives X = 3.
                StdPointSet standards = new StdPointSet(wells.Where(x => x.TaskType == AssayTaskType.Standard && x.KnownConcentration > 0)
                    .Select(x => new KeyValuePair<int, Point>(x.WellIndex, new Point(Math.Log10(x.KnownConcentration), x.Ct))));
                StdPointSet unknowns = new StdPointSet(wells.Where(x => x.TaskType == AssayTaskType.Unknown && x.Concentration > 0)
                    .Select(x => new KeyValuePair<int, Point>(x.WellIndex, new Point(Math.Log10(x.Concentration), x.Ct))));
                double[] xs = standards.All.Concat(unknowns.All).Select(x => x.Value.X).ToArray();
                // Without points or with a zero slope, no line or legend entry is drawn, only the
                // markers.
                if (xs.Length > 0 && std.Slope != 0)
                {
                    // The line spans whole decades around the points: X from 2.3 to 5.7 draws from
                    // 2 to 6, so with slope -3.3 and intercept 38 it runs from Y 31.4 down to
                    // 18.2.
                    double min = Math.Floor(xs.Min()), max = Math.Ceiling(xs.Max());
                    // Efficiency is a fraction shown as a percent: 0.95 gives 95%.
                    string text = string.Format("{0}: Y = {1:0.###}X + {2:0.###}, R² = {3:0.####}, Eff = {4:0.##}%",
                        assay != null ? assay.Detector.Name + " (" + assay.DyeName + ")" : std.DetectorName,
                        std.Slope, std.Intercept, std.RSquare, std.Efficiency * 100);
                    RawDataSource line = new RawDataSource(new Point(min, std.Slope * min + std.Intercept), new Point(max, std.Slope * max + std.Intercept));
                    plotter.AddLineGraph(line, color, 1, text);
                }
                // The data sources are the Shown collections, so later Show calls change the
                // markers without redrawing.
                plotter.Children.Add(new MarkerPointsGraph(new EnumerableDataSource<Point>(standards.Shown))
                {
                    Marker = new StandardCurveCirclePointMarker { Size = 9, Fill = new SolidColorBrush(color), Pen = new Pen(new SolidColorBrush(color), 1) }
                });
                plotter.Children.Add(new MarkerPointsGraph(new EnumerableDataSource<Point>(unknowns.Shown))
                {
                    Marker = new CirclePointMarker { Size = 7, Fill = Brushes.White, Pen = new Pen(new SolidColorBrush(color), 1.5) }
                });
                // Standards then unknowns, in the order of the standard results.
                sets.Add(standards);
                sets.Add(unknowns);
            }
            return sets;
        }

        private void updateGraph()
        {
            // The new sets show every point, so showPoints must run after drawing to apply the
            // current selection.
            ConsolidatedReports.Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            this.pointSets = DrawStandardCurves(this.plotter, this.experiment);
            this.showPoints();
            this.plotter.FitToView();
        }

        private void showPoints()
        {
            // With no selected wells (null or empty) every point is shown; otherwise those of
            // selected wells or of imported standard wells.
            HashSet<int> wells = this.selectedWell == null ? new HashSet<int>() : new HashSet<int>(this.selectedWell.Select(w => w.WellIndex));
            foreach (StdPointSet set in this.pointSets)
                set.Show(i => wells.Count == 0 || wells.Contains(i) || this.selectedImportedCurveWellIndexList.Contains(i));
        }

        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The points of one marker graph, by well index, and those of them shown.
        /// </summary>
        internal sealed class StdPointSet
        {
            public StdPointSet(IEnumerable<KeyValuePair<int, Point>> points)
            {
                this.All = points.ToList();
                this.Shown = new ObservableCollection<Point>(this.All.Select(x => x.Value));
            }

            public List<KeyValuePair<int, Point>> All { get; private set; }

            public ObservableCollection<Point> Shown { get; private set; }

            /// <summary>
            /// Rebuilds Shown from All in its original order, keeping each point whose well index
            /// passes the filter; duplicate indexes are each kept.
            /// </summary>
            public void Show(Func<int, bool> wellFilter)
            {
                this.Shown.Clear();
                foreach (KeyValuePair<int, Point> point in this.All.Where(x => wellFilter(x.Key)))
                    this.Shown.Add(point.Value);
            }
        }
    }
}
