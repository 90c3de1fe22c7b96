/*
 * Plots fluorescence curves from an array of point lists indexed by channel and well, each mapped
 * to the cycle number and to the intensity, linear or log10 as the graph type combo box says. The
 * curves are held in an FlrCurveList, which filters them by target, selected wells and imported
 * standard wells. A red draggable thumb marks the threshold and a grey line the SD threshold; both
 * sit at the viewport's left edge in data coordinates and move whenever the visible area changes.
 * A drag is capped by the largest intensity of the chosen target and is reported only when it
 * ends, through OnThresholdChanged. WellList must be set before ShowGraph, or nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Controls.D3Graph;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The amplification curves of the Ct analysis page, one per well and channel, with the
    /// threshold line of the chosen target: dragging the line reports the new threshold.
    /// </summary>
    public partial class CurveAnalysisControl : UserControl, IDisposable
    {
        /// <summary>
        /// Tooltips of the curves are built by CreateToolTip.
        /// </summary>
        private readonly FlrCurveList curves;
        /// <summary>
        /// Told whether the display is logarithmic whenever the graph type changes.
        /// </summary>
        private readonly AmplificationCurveViewportRestriction restriction = new AmplificationCurveViewportRestriction();
        /// <summary>
        /// The two points of the invisible line drawn by setAdjustPoint.
        /// </summary>
        private readonly ObservableCollection<Point> adjustPoints = new ObservableCollection<Point>();
        private readonly ViewportUIContainer thresholdContainer = new ViewportUIContainer();
        private readonly ViewportUIContainer sdThresholdContainer = new ViewportUIContainer();
        private readonly TextBlock thresholdText = new TextBlock();
        private LineGraph adjustGraph;
        private PlateViewModel wellList;
        private MenuPlotMinIntensityHelper menuHelper;
        /// <summary>
        /// Kept so that a change of graph type can redraw, and so that raiseMaxThreshold can read
        /// intensities; indexed [channel, well].
        /// </summary>
        private ObservableCollection<SingleFlrLine>[,] lines;
        private AnalysisSetting analysisSetting;
        private TargetSelectItem selectedItem;
        private IList<WellViewModel> selectedWell;
        private List<int> selectedImportedCurveWellIndexList = new List<int>();
        private double thresholdValue;
        private double sdThresholdValue;
        /// <summary>
        /// Null when there is no single chosen assay or none of its curves has points.
        /// </summary>
        private double? maxThresholdValue;
        /// <summary>
        /// setThresholdVisible shows nothing while this is false.
        /// </summary>
        private bool thresholdWanted;

        public CurveAnalysisControl()
        {
            this.InitializeComponent();
            this.curves = new FlrCurveList(this.plotter, (model, e) => CreateToolTip(model));
            this.plotter.Viewport.Restrictions.Add(this.restriction);
            this.plotter.Legend.ManageEventsOnPlotterChildrenChanged = false;
            this.plotter.LegendVisible = false;
            this.plotter.OnZoomIn += (s, e) => this.Raise(this.OnZoomIn);
            this.plotter.OnZoomOut += (s, e) => this.Raise(this.OnZoomOut);
            // A change of the visible area moves the threshold lines to the new left edge;
            // unhooked in Dispose.
            this.plotter.Viewport.PropertyChanged += this.Viewport_PropertyChanged;
            // The threshold containers are made once and stay on the plotter, collapsed until
            // showHiddenContainerContent shows them.
            this.createThresholdLines();
        }

        public event EventHandler<EventArgs> OnZoomIn;

        public event EventHandler<EventArgs> OnZoomOut;

        /// <summary>
        /// The threshold line was dragged to a new value.
        /// </summary>
        public event EventHandler<ChangedEventArgs<double>> OnThresholdChanged;

        /// <summary>
        /// The largest intensity of the chosen target's curves, the upper bound of its threshold.
        /// </summary>
        public event EventHandler<ChangedEventArgs<double?>> OnThresholdMaxValueChanged;

        public AnalysisSetting AnalysisSetting
        {
            get { return this.analysisSetting; }
            set
            {
                this.analysisSetting = value;
                // The threshold may become editable or not with the new setting, so its visibility
                // is worked out again.
                this.showHiddenContainerContent(this.selectedItem);
            }
        }

        public GraphColorDisplayType GraphColorDisplayType
        {
            get { return this.curves.GraphColorDisplayType; }
            set { this.curves.GraphColorDisplayType = value; }
        }

        public double ThresholdValue
        {
            get { return this.thresholdValue; }
            set
            {
                this.thresholdValue = value;
                // Only moves the lines; OnThresholdChanged is not raised for values set from
                // outside.
                this.placeThresholdLines();
            }
        }

        public double SDThresholdValue
        {
            get { return this.sdThresholdValue; }
            set
            {
                this.sdThresholdValue = value;
                this.placeThresholdLines();
            }
        }

        /// <summary>
        /// The imported standard wells that stay shown whatever wells are selected.
        /// </summary>
        public List<int> SelectedImportedCurveWellIndexList
        {
            get { return this.selectedImportedCurveWellIndexList; }
            set
            {
                this.selectedImportedCurveWellIndexList = value ?? new List<int>();
                // The shown curves are filtered again at once.
                this.applyFilter();
            }
        }

        public TargetSelectItem SelectedItem
        {
            get { return this.selectedItem; }
            // No filtering here; the new item takes effect at the next applyFilter, through
            // ShowGraph or ShowHiddenGraph.
            set { this.selectedItem = value; }
        }

        public IList<WellViewModel> SelectedWell
        {
            get { return this.selectedWell; }
            set { this.selectedWell = value; }
        }

        /// <summary>
        /// The wells of the plate; the curves take their well, target and colour from them.
        /// </summary>
        public PlateViewModel WellList
        {
            get { return this.wellList; }
            set
            {
                this.wellList = value;
                // Only the first non-null plate creates the helper, whose experiment stays in use;
                // its SetAdjustPoint event rebuilds the invisible adjust line.
                if (value != null && this.menuHelper == null)
                {
                    this.menuHelper = new MenuPlotMinIntensityHelper(value.Experiment, this.plotter, MenuPlotMinIntensityKind.AnalysisQuanPlot);
                    this.menuHelper.SetAdjustPoint += (s, e) => this.setAdjustPoint();
                }
            }
        }

        private bool IsLog
        {
            // Index 1 of the graph type combo box is the log scale.
            get { return this.cmbGraphType.SelectedIndex == 1; }
        }

        /// <summary>
        /// Draws the curves: lines[channel, well] holds the points of a well's curve in a channel,
        /// null where there is none.
        /// </summary>
        public void ShowGraph(ObservableCollection<SingleFlrLine>[,] lines, AnalysisResult result)
        {
            // Stored and cleared before the check, so null lines or no plate leave an empty plot.
            this.lines = lines;
            this.curves.Clear();
            if (lines == null || this.wellList == null)
                return;
            bool log = this.IsLog;
            // Dimension 0 is the channel, dimension 1 the well.
            for (int c = 0; c < lines.GetLength(0); c++)
            {
                for (int w = 0; w < lines.GetLength(1); w++)
                {
                    if (lines[c, w] == null)
                        continue;
                    WellViewModel well = this.wellList.GetWellByIndex(w);
                    // Targets number their channels from 1, the array from 0.
                    TargetSelectViewModel target = well == null ? null : well.GetTargetWithChannel(c + 1);
                    Assay assay = target == null ? null : target.Assay;
                    if (well == null)
                    {
                        // An imported standard curve: its well is numbered after the plate's wells.
                        Experiment exp = this.wellList.Experiment;
                        // The imported result at this well and channel gives the detector name,
                        // which with the channel selects the assay; the new WellViewModel gives
                        // the curve a well to belong to.
                        CtWcResult ex = exp.Analysis.Result.ExWcResults.FirstOrDefault(x => x.WellIndex == w && x.ChannelIndex == c);
                        assay = ex == null ? null : exp.GetPlateUsedAssays().FirstOrDefault(a => a.Detector.Name == ex.DetectorName && a.ChannelIndex == c);
                        well = new WellViewModel(this.wellList.ExperimentViewModel, new Well((short)w) { Plate = exp.Plate });
                    }
                    // Curves without an assay are not drawn.
                    if (assay == null)
                        continue;
                    EnumerableDataSource<SingleFlrLine> source = new EnumerableDataSource<SingleFlrLine>(lines[c, w]);
                    // CycleIndex counts from 0; the plot shows the cycle number, as Ct does.
                    source.SetXMapping(x => x.CycleIndex + 1);
                    // The scale is read once before the loops and applied to every intensity
                    // through ToDisplay.
                    source.SetYMapping(x => ToDisplay(x.Intensity, log));
                    this.curves.Add(source, well, assay);
                }
            }
            // After the curves are added: the adjust line and the threshold lines in the current
            // scale, then the filter, which also raises the new maximum.
            this.setAdjustPoint();
            this.placeThresholdLines();
            this.applyFilter();
        }

        /// <summary>
        /// Shows the curves of the chosen target in the chosen wells.
        /// </summary>
        public void ShowHiddenGraph(TargetSelectItem item, IList<WellViewModel> wells, bool fitToView)
        {
            this.selectedItem = item;
            this.selectedWell = wells;
            this.applyFilter();
            if (fitToView)
                this.plotter.FitToView();
        }

        /// <summary>
        /// Shows the threshold line when the item is one target whose threshold can be edited.
        /// </summary>
        public void showHiddenContainerContent(TargetSelectItem item)
        {
            this.selectedItem = item;
            Assay assay = getSingleAssay(item);
            // The threshold is shown only for one assay, and only when the Ct setting allows the
            // threshold to be edited.
            this.thresholdWanted = assay != null && this.analysisSetting != null && this.analysisSetting.CtSetting.CanEditThreshold();
            this.setThresholdVisible(this.thresholdWanted ? Visibility.Visible : Visibility.Collapsed);
            // The chosen target may have changed, so its maximum intensity is worked out again.
            this.raiseMaxThreshold();
        }

        public void setThresholdVisible(Visibility visibility)
        {
            // A request to show is honoured only while the threshold is wanted; the SD line also
            // needs an SD threshold above 0.
            Visibility shown = this.thresholdWanted ? visibility : Visibility.Collapsed;
            this.thresholdContainer.Visibility = shown;
            this.sdThresholdContainer.Visibility = shown == Visibility.Visible && this.sdThresholdValue > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void fitToView()
        {
            this.plotter.FitToView();
        }

        public void Dispose()
        {
            this.plotter.Viewport.PropertyChanged -= this.Viewport_PropertyChanged;
            this.curves.Clear();
            this.plotter.Children.Clear();
        }

        private static Assay getSingleAssay(TargetSelectItem item)
        {
            if (item == null)
                return null;
            if (item.IsAssay)
                return item.Assay;
            // A detector counts as one target only with exactly one assay; with several, null is
            // returned.
            if (item.IsDetector && item.Detector.Assays.Count == 1)
                return item.Detector.Assays[0];
            return null;
        }

        /// <summary>
        /// An intensity as the plot shows it: on the log scale, the log of it (at least 1).
        /// </summary>
        internal static double ToDisplay(double value, bool log)
        {
            // Values below 1 count as 1, so the log is 0 and never negative infinity or NaN: 0.5
            // gives 0, 1000 gives 3.
            return log ? Math.Log10(Math.Max(value, 1)) : value;
        }

        private void applyFilter()
        {
            this.curves.ApplyFilter(FlrGraphFilterHelper.getGraphFilterForStdCurve(this.selectedItem, this.selectedWell, this.selectedImportedCurveWellIndexList));
            this.raiseMaxThreshold();
        }

        private void raiseMaxThreshold()
        {
            Assay assay = getSingleAssay(this.selectedItem);
            double? max = null;
            // The largest intensity over every curve of the assay, read from lines at the assay's
            // ChannelIndex and the curve's well: curves peaking at 1200 and 3400 give 3400.
            if (assay != null && this.lines != null)
            {
                int channel = assay.ChannelIndex;
                foreach (FlrGraphModel model in this.curves.Models.Where(m => m.Assay == assay))
                {
                    ObservableCollection<SingleFlrLine> line = this.lines[channel, model.WellInfo.WellIndex];
                    if (line != null && line.Count > 0)
                        max = Math.Max(max ?? double.MinValue, line.Max(p => p.Intensity));
                }
            }
            double? old = this.maxThresholdValue;
            this.maxThresholdValue = max;
            // Raised only when the maximum changes, with the old and new values; null means no
            // bound.
            if (old != max && this.OnThresholdMaxValueChanged != null)
                this.OnThresholdMaxValueChanged(this, new ChangedEventArgs<double?>(old, max));
        }

        /// <summary>
        /// An invisible line from 0 up to the minimum intensity of the menu, so that fitting shows
        /// at least that much.
        /// </summary>
        private void setAdjustPoint()
        {
            if (this.menuHelper == null)
                return;
            // At least 1 before scaling: on the log scale a MinIntensity of 100 gives a top of 2.
            double top = ToDisplay(Math.Max(this.menuHelper.MinIntensity, 1), this.IsLog);
            this.adjustPoints.Clear();
            this.adjustPoints.Add(new Point(0, 0));
            this.adjustPoints.Add(new Point(0, top));
            // The transparent graph is added once; later calls only refill its observable points.
            if (this.adjustGraph == null)
            {
                EnumerableDataSource<Point> source = new EnumerableDataSource<Point>(this.adjustPoints);
                this.adjustGraph = this.plotter.AddLineGraph(source, Colors.Transparent);
            }
        }

        private void createThresholdLines()
        {
            // 3000 wide so it spans the plot; 8 high and moved up 4 below, so its middle lies on
            // the threshold value.
            Thumb thumb = new Thumb { Width = 3000, Height = 8, Background = Brushes.Red, Cursor = Cursors.SizeNS };
            thumb.Style = this.TryFindResource("ThumbStyleHor") as Style;
            thumb.DragDelta += this.thumb_DragDelta;
            thumb.DragCompleted += this.thumb_DragCompleted;
            StackPanel panel = new StackPanel();
            this.thresholdText.Foreground = Brushes.Red;
            this.thresholdText.Margin = new Thickness(60, 0, 0, 0);
            panel.Children.Add(thumb);
            panel.Children.Add(this.thresholdText);
            this.thresholdContainer.Content = panel;
            this.thresholdContainer.RenderTransform = new TranslateTransform(0, -4);
            this.sdThresholdContainer.Content = new Border { Width = 3000, Height = 1, Background = Brushes.Gray };
            // Added before the threshold container, so the red thumb is drawn over the grey line.
            this.plotter.Children.Add(this.sdThresholdContainer);
            this.plotter.Children.Add(this.thresholdContainer);
            this.thresholdContainer.Visibility = Visibility.Collapsed;
            this.sdThresholdContainer.Visibility = Visibility.Collapsed;
        }

        private void placeThresholdLines()
        {
            double left = this.plotter.Viewport.Visible.Left;
            bool log = this.IsLog;
            // Y goes through ToDisplay, so on the log scale the line sits at the log10 of the
            // threshold.
            this.thresholdContainer.Position = new Point(left, ToDisplay(this.thresholdValue, log));
            this.sdThresholdContainer.Position = new Point(left, ToDisplay(this.sdThresholdValue, log));
            this.thresholdText.Text = this.thresholdValue.ToString("0.##");
            // Run again only when already shown, so that a new SD value above or at 0 shows or
            // hides the SD line.
            if (this.thresholdContainer.Visibility == Visibility.Visible)
                this.setThresholdVisible(Visibility.Visible);
        }

        private void Viewport_PropertyChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            // Pan and zoom change Visible, and the lines follow its left edge.
            if (e.PropertyName == "Visible")
                this.placeThresholdLines();
        }

        private void thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The mouse position in data coordinates; on the log scale Y is a log10, so a Y of 2.5
            // is a value of about 316.2.
            Point data = Mouse.GetPosition(this.plotter.Viewport).ScreenToData(this.plotter.Viewport.Transform);
            double value = this.IsLog ? Math.Pow(10, data.Y) : data.Y;
            // Capped at the larger of the target's maximum and
            // AnalysisHelper.MaxThresholdWhenNoIntensity, then clipped to 0 below; only the line
            // and label move, thresholdValue stays until the drag ends.
            if (this.maxThresholdValue != null)
                value = Math.Min(value, Math.Max(this.maxThresholdValue.Value, AnalysisHelper.MaxThresholdWhenNoIntensity));
            this.thresholdContainer.Position = new Point(this.plotter.Viewport.Visible.Left, ToDisplay(Math.Max(value, 0), this.IsLog));
            this.thresholdText.Text = Math.Max(value, 0).ToString("0.##");
        }

        private void thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The value is read back from the line's data position, raised to the power of 10 on
            // the log scale, and clipped to 0.
            double y = this.thresholdContainer.Position.Y;
            double value = Math.Max(this.IsLog ? Math.Pow(10, y) : y, 0);
            double old = this.thresholdValue;
            this.thresholdValue = value;
            if (this.OnThresholdChanged != null)
                this.OnThresholdChanged(this, new ChangedEventArgs<double>(old, value));
        }

        private void cmbGraphType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection can change before the plotter exists, and nothing is done then.
            if (this.plotter == null)
                return;
            // Redrawn in the new scale; ShowGraph does not read its result argument.
            if (this.lines != null)
                this.ShowGraph(this.lines, null);
            // The restriction learns the new scale before the view is fitted.
            this.restriction.IsLogarithmicDisplay = this.IsLog;
            this.plotter.FitToView();
        }

        /// <summary>
        /// Well, sample, target and Ct of a curve.
        /// </summary>
        internal static string CreateToolTip(FlrGraphModel model)
        {
            StringBuilder sb = new StringBuilder();
            // The well name, then the sample ID and name when not empty, the target, and the Ct,
            // shown as "-" when it is 0 or below.
            sb.Append(model.WellInfo.WellName);
            if (!string.IsNullOrEmpty(model.WellInfo.SampleId))
                sb.AppendLine().Append(model.WellInfo.SampleId);
            if (!string.IsNullOrEmpty(model.WellInfo.SampleName))
                sb.AppendLine().Append(model.WellInfo.SampleName);
            sb.AppendLine().Append(model.GetWellTargetInfoString());
            CtWcResult result = model.WdAnalysisResult;
            if (result != null)
                sb.AppendLine().Append("Ct: ").Append(result.Ct > 0 ? result.Ct.ToString("0.##") : "-");
            return sb.ToString();
        }

        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
