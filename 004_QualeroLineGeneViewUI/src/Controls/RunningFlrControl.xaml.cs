/*
 * Plots the fluorescence readings of a running experiment, with one curve per well and target,
 * each backed by a point collection kept in curvePoints. UpdateGraph trims and extends those
 * collections from RawFlrDataList. It builds the curves only when an ExperimentViewModel is set
 * and no curve exists yet, so readings set before then are drawn on a later call. Setting the
 * first ExperimentViewModel also creates the minimum-intensity menu helper and a transparent line
 * at x = 1 reaching that intensity, so that height counts when the view is fitted. Which curves
 * are shown comes from the ShowHiddenGraphs filter, else DefalutGrahpFilter, else the selected
 * wells.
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
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The fluorescence of a running experiment: one curve per well and target over the readings
    /// in RawFlrDataList, grown as new readings come.
    /// </summary>
    public partial class RunningFlrControl : UserControl
    {
        /// <summary>
        /// Owns the plotted curves and their models; toolTip is handed in as the text callback for
        /// a curve under the mouse.
        /// </summary>
        private readonly FlrCurveList curves;
        /// <summary>
        /// Maps each curve's model to the collection its data source reads, so UpdateGraph can trim
        /// and append points in place instead of adding curves again.
        /// </summary>
        private readonly Dictionary<FlrGraphModel, ObservableCollection<Point>> curvePoints = new Dictionary<FlrGraphModel, ObservableCollection<Point>>();
        private readonly ObservableCollection<Point> adjustPoints = new ObservableCollection<Point>();
        private readonly MenuItem rawDataMenuItem;
        /// <summary>
        /// Added to the plotter once; later calls to setAdjustPoint only rewrite adjustPoints.
        /// </summary>
        private LineGraph adjustGraph;
        private ExperimentViewModel experimentViewModel;
        private MenuPlotMinIntensityHelper menuHelper;
        private ObservableCollection<RawFlrData> rawFlrDataList = new ObservableCollection<RawFlrData>();
        /// <summary>
        /// Null until ShowHiddenGraphs is called, and null again if it is passed null, which brings
        /// back the fallback filters.
        /// </summary>
        private Func<FlrGraphModel, bool> currentFilter;

        public RunningFlrControl()
        {
            this.InitializeComponent();
            this.curves = new FlrCurveList(this.plotter, this.toolTip);
            this.plotter.Legend.ManageEventsOnPlotterChildrenChanged = false;
            this.plotter.LegendVisible = false;
            this.plotter.OnZoomIn += (s, e) => this.Raise(this.OnZoomIn);
            this.plotter.OnZoomOut += (s, e) => this.Raise(this.OnZoomOut);
            this.rawDataMenuItem = new MenuItem { Header = I18nHelper.GetMessage("GraphContextMenu.ShowRawData"), IsCheckable = true };
            this.rawDataMenuItem.Click += (s, e) => this.Raise(this.ShowRawData);
            this.plotter.CoustomContextMenu.Items.Add(new Separator());
            this.plotter.CoustomContextMenu.Items.Add(this.rawDataMenuItem);
            // The item is checkable, so a click toggles its own tick; refreshing it on every
            // opening makes it show the experiment's IsUseRawData instead.
            this.plotter.CoustomContextMenu.Opened += (s, e) =>
            {
                if (this.experimentViewModel != null)
                    this.rawDataMenuItem.IsChecked = this.experimentViewModel.Experiment.IsUseRawData;
            };
        }

        public event EventHandler<EventArgs> OnZoomIn;

        public event EventHandler<EventArgs> OnZoomOut;

        /// <summary>
        /// The user asked to switch between the raw and the calibrated fluorescence.
        /// </summary>
        public event EventHandler<EventArgs> ShowRawData;

        public bool ShowTooltip { get; set; }

        /// <summary>
        /// The filter of the curves until ShowHiddenGraphs gives another.
        /// </summary>
        public Func<FlrGraphModel, bool> DefalutGrahpFilter { get; set; }

        public IList<WellViewModel> SelectedWell { get; set; }

        public ExperimentViewModel ExperimentViewModel
        {
            get { return this.experimentViewModel; }
            set
            {
                this.experimentViewModel = value;
                // The helper is made only for the first non-null view model, so a later
                // ExperimentViewModel keeps the helper and experiment of the first.
                if (value != null && this.menuHelper == null)
                {
                    this.menuHelper = new MenuPlotMinIntensityHelper(value.Experiment, this.plotter, MenuPlotMinIntensityKind.Run);
                    this.menuHelper.SetAdjustPoint += (s, e) => this.setAdjustPoint();
                    this.setAdjustPoint();
                }
            }
        }

        public GraphColorDisplayType GraphColorDisplayType
        {
            get { return this.curves.GraphColorDisplayType; }
            set { this.curves.GraphColorDisplayType = value; }
        }

        /// <summary>
        /// The readings shown, in order; setting a new list draws it from the start.
        /// </summary>
        public ObservableCollection<RawFlrData> RawFlrDataList
        {
            get { return this.rawFlrDataList; }
            set
            {
                // Old curves go first, so UpdateGraph finds no models and builds new ones from
                // reading 0, provided an experiment is set.
                this.removeCurves();
                this.rawFlrDataList = value ?? new ObservableCollection<RawFlrData>();
                this.UpdateGraph(0);
            }
        }

        /// <summary>
        /// Removes every curve and reading.
        /// </summary>
        public void ClearOldData()
        {
            this.removeCurves();
            // The list object is kept, so a collection handed in through RawFlrDataList is emptied
            // for its owner too.
            this.rawFlrDataList.Clear();
        }

        private void removeCurves()
        {
            this.curves.Clear();
            this.curvePoints.Clear();
        }

        /// <summary>
        /// Redraws the curves from the reading at startIndex on; the points before it stay.
        /// </summary>
        public void UpdateGraph(int startIndex)
        {
            if (this.experimentViewModel == null)
                return;
            // After a clear the collections are new and empty, so any startIndex passed in is
            // replaced by 0.
            if (this.curves.Models.Count == 0)
            {
                this.createCurves();
                startIndex = 0;
            }
            foreach (KeyValuePair<FlrGraphModel, ObservableCollection<Point>> curve in this.curvePoints)
            {
                ObservableCollection<Point> points = curve.Value;
                int channel = curve.Key.Assay.ChannelIndex;
                int well = curve.Key.WellInfo.WellIndex;
                // With every reading usable, point k is reading k; for 10 points and startIndex 8,
                // points 9 and 10 are removed and readings 8 onward are added again.
                while (points.Count > startIndex)
                    points.RemoveAt(points.Count - 1);
                for (int i = points.Count; i < this.rawFlrDataList.Count; i++)
                {
                    double[][] intensities = this.rawFlrDataList[i].Intensities;
                    // A reading without this channel, or with too few wells in it, adds no point
                    // for this curve.
                    if (intensities == null || channel >= intensities.Length || intensities[channel] == null || well >= intensities[channel].Length)
                        continue;
                    // X is the 1-based reading number: reading index 0 is drawn at x = 1.
                    points.Add(new Point(i + 1, intensities[channel][well]));
                }
            }
            // The filter is applied again after each update so that newly built curves follow it.
            this.applyFilter();
            this.plotter.FitToView();
        }

        /// <summary>
        /// Shows the curves the filter passes and hides the others.
        /// </summary>
        public void ShowHiddenGraphs(Func<FlrGraphModel, bool> filter)
        {
            this.currentFilter = filter;
            this.applyFilter();
            this.plotter.FitToView();
        }

        /// <summary>
        /// Makes the fitted view at least as high as the largest preset minimum intensity.
        /// </summary>
        public void SetMaxScale()
        {
            if (this.menuHelper != null)
                this.menuHelper.setMaxScale();
        }

        private void createCurves()
        {
            foreach (RowWellViewModel row in this.experimentViewModel.PlateSettingViewModel.Wells)
            {
                foreach (WellViewModel well in row.RowWells)
                {
                    foreach (TargetSelectViewModel target in well.Targets)
                    {
                        ObservableCollection<Point> points = new ObservableCollection<Point>();
                        FlrGraphModel model = this.curves.Add(new EnumerableDataSource<Point>(points), well, target.Assay);
                        this.curvePoints.Add(model, points);
                    }
                }
            }
        }

        private void applyFilter()
        {
            // For example, with no ShowHiddenGraphs filter and DefalutGrahpFilter null, only the
            // curves of SelectedWell are shown.
            this.curves.ApplyFilter(this.currentFilter ?? this.DefalutGrahpFilter ?? FlrGraphFilterHelper.GetWellSelectFilter(this.SelectedWell));
        }

        private void setAdjustPoint()
        {
            if (this.menuHelper == null)
                return;
            this.adjustPoints.Clear();
            // The two points form a vertical line at x = 1 from 0 to the preset minimum; it is
            // drawn transparent so it only widens the fitted range.
            this.adjustPoints.Add(new Point(1, 0));
            this.adjustPoints.Add(new Point(1, this.menuHelper.MinIntensity));
            if (this.adjustGraph == null)
                this.adjustGraph = this.plotter.AddLineGraph(new EnumerableDataSource<Point>(this.adjustPoints), Colors.Transparent);
        }

        /// <summary>
        /// The curve's well and target and the reading under the mouse; none unless ShowTooltip.
        /// </summary>
        private string toolTip(FlrGraphModel model, MouseEventArgs e)
        {
            if (!this.ShowTooltip)
                return null;
            // The mouse position is turned into data coordinates; X is rounded to the nearest
            // reading number, at least 1 (3.6 gives 4, 0.2 gives 1), and Y is shown without
            // decimals.
            Point data = e.GetPosition(this.plotter.Viewport).ScreenToData(this.plotter.Viewport.Transform);
            return string.Format("{0}{1}{2}: {3:0}", CurveAnalysisControl.CreateToolTip(model), Environment.NewLine,
                Math.Max(1, (int)Math.Round(data.X)), data.Y);
        }

        /// <summary>
        /// Raises with this control as the sender and empty arguments, and does nothing when no
        /// handler is attached.
        /// </summary>
        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
