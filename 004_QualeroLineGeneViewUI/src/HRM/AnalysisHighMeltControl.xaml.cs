/*
 * Draws four melt views of one experiment and lets the user edit the HRM analysis regions on them:
 * the intensity curve, its derivative, the aligned HRM curve and the HRM difference curve.
 * Assigning ExperimentViewModel triggers updateUserInterface, which rebuilds every curve. Each
 * curve gets a FlrGraphModel kept in a per-plot list, and ShowHiddenGraphs later filters those
 * lists by the selected target and wells. Eight draggable thumbs mark the pre-melt and post-melt
 * start and stop temperatures: One to Four sit on the intensity plot and Five to Eight on the
 * derivative plot. The two sets stay in step through the shared static xValue fields, are written
 * into the HRM assay settings, and are drawn as red and blue arrow bars. A per-assay threshold
 * line on the derivative plot writes PeakThreshold when a drag ends and reruns the analysis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Common.Auxiliary;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.Charts.Navigation;

using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Events.Delegates;
using Qualero.LineGene.Services;
using Qualero.LineGene.Algorithms;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace Qualero.LineGene.View.UI.HRM
{
    public partial class AnalysisHighMeltControl : UserControl, IDisposable
    {
        #region 事件
        /// <summary>
        /// Raised whenever any of the four plotters raises its own zoom-in event, with this control
        /// as the sender instead of the plotter.
        /// </summary>
        public event EventHandler<EventArgs> OnZoomIn;
        /// <summary>
        /// Raised whenever any of the four plotters zooms out; the constructor attaches one shared
        /// forwarding handler to every plotter.
        /// </summary>
        public event EventHandler<EventArgs> OnZoomOut;
        /// <summary>
        /// Raised after a threshold drag on the derivative plot has been stored in the assay result
        /// and the analysis service has rerun the melt-threshold step.
        /// </summary>
        public event EventHandler<EventArgs> OnMeltThresholdChanged;
        #endregion
        #region 字段定义
        /// <summary>
        /// Debounces redraws of the intensity plot's covers. Each TicksChanged on the vertical axis
        /// restarts it, so the covers are rebuilt only after 100 ms pass with no further tick
        /// change.
        /// </summary>
        private DispatcherTimer flrTicksChangeTimer; 
        /// <summary>
        /// Same debounce for the derivative plot's covers, restarted by that plot's vertical axis
        /// TicksChanged.
        /// </summary>
        private DispatcherTimer derTicksChangeTimer;
        /// <summary>
        /// Last target selection from ctrlTarget. It is null until the first selection arrives, and
        /// while it is null the four cover-drawing methods draw nothing. The drag handlers use it
        /// to choose which HRM setting receives a new region bound.
        /// </summary>
        TargetSelectItem items;
        /// <summary>
        /// Assay resolved from the current selection. It is null when several detectors, or a
        /// detector with more than one assay, are selected. The threshold line, its drag limits and
        /// the result it writes all depend on it.
        /// </summary>
        private Assay SelecteAssay;
        #endregion
        #region 成员变量
        /// <summary>
        /// Public field behind the ExperimentViewModel property. Assigning the field directly skips
        /// the rebuild that the property setter performs.
        /// </summary>
        public ExperimentViewModel experimentViewModel;
        /// <summary>
        /// Models of the intensity curves, tagged 0. Filled by createMeltGraph and searched by
        /// LineGraph when the mouse enters a curve.
        /// </summary>
        private List<FlrGraphModel> meltGraphFlrViewModelList = new List<FlrGraphModel>();
        /// <summary>
        /// Models of the derivative curves, tagged 1. createPeakMarkers builds one marker model
        /// from each entry that has valid peaks.
        /// </summary>
        private List<FlrGraphModel> meltGraphDfDtViewModelList = new List<FlrGraphModel>();
        /// <summary>
        /// Models of the aligned HRM curves, tagged 2. Filled only when an HRM result exists.
        /// </summary>
        private List<FlrGraphModel> alignedGraphFlrViewModelList = new List<FlrGraphModel>();
        /// <summary>
        /// Models of the difference curves, tagged 3. createDifferenceGraph clears and refills this
        /// list on its own whenever the reference well changes.
        /// </summary>
        private List<FlrGraphModel> diffGraphFlrViewModelList = new List<FlrGraphModel>();
        /// <summary>
        /// The peak markers on the derivative plot, one model per derivative curve with valid peaks.
        /// </summary>
        private List<FlrGraphModel> meltPointGraphFlrViewModelList = new List<FlrGraphModel>();
        /// <summary>
        /// Current colour mode. The property setter pushes every change into each curve and marker
        /// model.
        /// </summary>
        private GraphColorDisplayType graphColorDisplayType = GraphColorDisplayType.WellColor;
        /// <summary>
        /// Backing value of SelectedWell, passed to the graph filter together with the selected
        /// target.
        /// </summary>
        private IList<WellViewModel> chaceSelectedWell = null;
        private ObservableCollection<DetectorViewModel> targetList = new ObservableCollection<DetectorViewModel>();

        /// <summary>
        /// The last curve thickened under the mouse on each of the four plots. When another curve
        /// on the same plot is entered, this one goes back to thickness 1.
        /// </summary>
        private LineGraph lastEnterFlrLg = null;
        private LineGraph lastEnterDfdtLg = null;
        private LineGraph lastEnterAliLg = null;
        private LineGraph lastEnterDifLg = null;
        /// <summary>
        /// Data-space temperatures of the eight region thumbs. One to Four are pre-start, pre-stop,
        /// post-start and post-stop on the intensity plot, and Five to Eight are the same bounds on
        /// the derivative plot. They are static, so every instance of this control reads and writes
        /// the same eight values.
        /// </summary>
        private static double xValueOne = 0,xValueTwo = 0,xValueThree = 0,xValueFour = 0,
                             xValueFive = 0,xValueSix = 0,xValueSeven = 0,xValueEight = 0;
        private const int RoundCount = 3;
        /// <summary>
        /// Smallest gap kept between the start and stop thumbs of one region. The gap between the
        /// pre-melt stop and the post-melt start is the literal 0.5 in the drag handlers.
        /// </summary>
        private const double LineSpaceLength = 0.2;
        private const double SpaceLength = 0.5;
        /// <summary>
        /// One threshold line per melt assay result. createHorLines rebuilds the list, and only the
        /// selected assay's line can be shown.
        /// </summary>
        private List<PeakTempVerLine> PeakTempVerLineList = new List<PeakTempVerLine>();
        /// <summary>
        /// Two-point sources of the horizontal region bars, rebuilt on every cover redraw.
        /// </summary>
        private RawDataSource dataSourcePreMeltRegionFlr = null;
        private RawDataSource dataSourcePostMeltRegionFlr = null;
        private RawDataSource dataSourcePreMeltRegionDer = null;
        private RawDataSource dataSourcePostMeltRegionDer = null;
        
        /// <summary>
        /// Horizontal bars between the two thumbs of each region: red for pre-melt and blue for
        /// post-melt, on the intensity and derivative plots.
        /// </summary>
        private LineGraph preMeltFlrCover = null;
        private LineGraph postMeltFlrCover = null;
        private LineGraph preMeltDerCover = null;
        private LineGraph postMeltDerCover = null;
        /// <summary>
        /// Arrowhead strokes of the intensity plot. One to Four belong to the pre-melt bar and Five
        /// to Eight to the post-melt bar, whatever the Pre prefix suggests.
        /// </summary>
        private LineGraph PreMeltFlrOne = null;
        private LineGraph PreMeltFlrTwo = null;
        private LineGraph PreMeltFlrThree = null;
        private LineGraph PreMeltFlrFour = null;
        private LineGraph PreMeltFlrFive = null;
        private LineGraph PreMeltFlrSix = null;
        private LineGraph PreMeltFlrSeven = null;
        private LineGraph PreMeltFlrEight = null;
        /// <summary>
        /// Arrowhead strokes of the derivative plot, split the same way: One to Four for pre-melt
        /// and Five to Eight for post-melt.
        /// </summary>
        private LineGraph PreMeltDerOne = null;
        private LineGraph PreMeltDerTwo = null;
        private LineGraph PreMeltDerThree = null;
        private LineGraph PreMeltDerFour = null;
        private LineGraph PreMeltDerFive = null;
        private LineGraph PreMeltDerSix = null;
        private LineGraph PreMeltDerSeven = null;
        private LineGraph PreMeltDerEight = null;
        /// <summary>
        /// Template of the last tooltip built. It is looked up again on every hover according to
        /// the curve's tag.
        /// </summary>
        private DataTemplate toolTipDataTemplate = null;
        /// <summary>
        /// Arrowhead size in screen pixels. Each stroke starts 6 px inward from a bar end and 5 px
        /// above or below the bar.
        /// </summary>
        double ARROW_WIDTH = 6;
        double ARROW_HIGHT = 5;
        /// <summary>
        /// Screen pixels added to the bar's Y before it is converted back to data. Screen Y grows
        /// downward, so this lowers the bar by 5 px.
        /// </summary>
        double CONVER_Y_ADDITION = 5;  
        /// <summary>
        /// Set the first time the derivative tab is selected, so the delayed fit in
        /// TabControl_SelectionChanged happens only once.
        /// </summary>
        private bool Index1Showed = false;

        #endregion

        /// <summary>
        /// Wires the combos, target control, plotter zoom and fit callbacks, and the show-peaks
        /// menu item, then creates the cover redraw timers. No curve is drawn until
        /// ExperimentViewModel is assigned.
        /// </summary>
        public AnalysisHighMeltControl()
        {
            // Must run first: every named control used below is created by InitializeComponent.
            InitializeComponent();
            cmbGraphColor.SelectionChanged += cmbGraphColor_SelectionChanged;
            // Only index 0 is tested here, and any other index starts in DetectorColor.
            // cmbGraphColor_SelectionChanged separates index 2 as GenotypeColor.
            if (cmbGraphColor.SelectedIndex == 0)
                GraphColorDisplayType = GraphColorDisplayType.WellColor;
            else
                GraphColorDisplayType = GraphColorDisplayType.DetectorColor;
            // A new selection filters the curves, places the thumbs and refills the reference-well
            // combo. A changed target item only re-applies the colour mode.
            ctrlTarget.OnTargetSelectChanged += ctrlTarget_OnTargetSelectChanged;
            ctrlTarget.OnTargetItemChanged += ctrlTarget_OnTargetItemChanged;
            // Choosing a reference well reruns the region analysis and redraws the difference
            // curves.
            cmbDif.SelectionChanged += cmbDif_SelectionChanged;
            // Keeps the threshold lines pinned to the left edge of the derivative plot as it pans
            // or zooms; see Viewport_PropertyChanged.
            plotterDer.Viewport.PropertyChanged += Viewport_PropertyChanged;
            plotterDer.Legend.ManageEventsOnPlotterChildrenChanged = false;
            plotterFlr.Legend.ManageEventsOnPlotterChildrenChanged = false;
            // The derivative, aligned and difference plots are set with ShowNegative; the
            // intensity plot keeps the default.
            plotterDer.ShowNegative = true;
            plotterAli.Legend.ManageEventsOnPlotterChildrenChanged = false;
            plotterDif.Legend.ManageEventsOnPlotterChildrenChanged = false;
            plotterAli.ShowNegative = true;
            plotterDif.ShowNegative = true;

            // Forward the zoom events of every plotter
            EventHandler<EventArgs> zoomInHandler = (s, e) =>
            {
                if (OnZoomIn != null)
                {
                    OnZoomIn(this, e);
                }
            };
            EventHandler<EventArgs> zoomOutHandler = (s, e) =>
            {
                if (OnZoomOut != null)
                {
                    OnZoomOut(this, e);
                }
            };
            // The same two handlers serve all four plotters, so listeners only see this control as
            // the source.
            plotterDer.OnZoomIn += zoomInHandler;
            plotterDer.OnZoomOut += zoomOutHandler;
            plotterFlr.OnZoomIn += zoomInHandler;
            plotterFlr.OnZoomOut += zoomOutHandler;
            plotterAli.OnZoomIn += zoomInHandler;
            plotterAli.OnZoomOut += zoomOutHandler;
            plotterDif.OnZoomIn += zoomInHandler;
            plotterDif.OnZoomOut += zoomOutHandler;

            // "Show peaks" on the derivative plot's menu shows the peak markers of the curves.
            MenuItem miShowPeaks = new MenuItem { Header = I18nHelper.GetMessage("GraphContextMenu.ShowPeaks"), IsCheckable = true };
            miShowPeaks.Click += (s, e) =>
            {
                // The checked state is stored on the derivative plot's menu, where
                // createPeakMarkers and ShowHiddenGraphs read it. Re-running the filter then shows
                // or hides every marker at once.
                plotterDer.CoustomContextMenu.IsShowPeaks = miShowPeaks.IsChecked;
                ShowHiddenGraphs();
            };
            plotterDer.CoustomContextMenu.Items.Add(miShowPeaks);

            // Before a manual fit, the transparent adjust line is raised to 500 so the fit spans
            // at least 0 to 500 in intensity. Afterwards it goes back to the menu helper's
            // minimum, which is never below 400.
            plotterFlr.OnBeforeManualFitToView = p => setAdjustPoint(500);
            plotterFlr.OnAfterManualFitToView = p => setAdjustPoint(-1);
            // A manual fit on the other three plots is followed by a normal FitToView.
            plotterDer.OnAfterManualFitToView = p => plotterDer.FitToView();
            plotterAli.OnAfterManualFitToView = p => plotterAli.FitToView();
            plotterDif.OnAfterManualFitToView = p => plotterDif.FitToView();

            // Called now so the cover fields exist, but each method returns at once while items is
            // null. The covers first appear after a target is selected.
            CreatePreMeltFlrCover();
            CreatePostMeltFlrCover();
            CreatePreMeltDerCover();
            CreatePostMeltDerCover();

            // Tick stops the timer before redrawing, so each burst of tick changes yields a single
            // redraw.
            flrTicksChangeTimer = new DispatcherTimer();
            flrTicksChangeTimer.Interval = TimeSpan.FromMilliseconds(100);
            flrTicksChangeTimer.Tick += (sender, e) =>
            {
                flrTicksChangeTimer.Stop();
                CreatePreMeltFlrCover();
                CreatePostMeltFlrCover();
            };
            derTicksChangeTimer = new DispatcherTimer();
            derTicksChangeTimer.Interval = TimeSpan.FromMilliseconds(100);
            derTicksChangeTimer.Tick += (sender, e) =>
            {
                derTicksChangeTimer.Stop();
                CreatePreMeltDerCover();
                CreatePostMeltDerCover();
            };

            // Redraw the covers once the axis ticks settle
            plotterFlr.VerticalAxis.TicksChanged += (sender, e) =>
            {
                // Stop followed by Start restarts the full 100 ms interval on every tick change.
                flrTicksChangeTimer.Stop();
                flrTicksChangeTimer.Start();
            };
            plotterDer.VerticalAxis.TicksChanged += (sender, e) =>
            {
                derTicksChangeTimer.Stop();
                derTicksChangeTimer.Start();
            };
        }

        #region 属性
        /// <summary>
        /// Rows of the plate's well view models, or null while no experiment is set.
        /// getWellsFromWellViewModel indexes into it by row and column.
        /// </summary>
        private ObservableCollection<RowWellViewModel> WellList
        {
            get
            {
                if (ExperimentViewModel != null)
                {
                    return ExperimentViewModel.PlateSettingViewModel.Wells;
                }
                return null;
                
            }
        }

        /// <summary>
        /// The setter stores the type and hands it to every curve and marker model through
        /// setGraphColor. Assigning the same value again still repeats that push.
        /// </summary>
        public GraphColorDisplayType GraphColorDisplayType
        {
            get
            {
                return graphColorDisplayType;
            }
            set
            {
                // The model lists must already be filled for the new type to reach the curves;
                // models created later take their type in createPeakMarkers or through a later
                // assignment.
                graphColorDisplayType = value;
                setGraphColor(value);
            }
        }
        /// <summary>
        /// Wells used, with the selected target, to decide which curves are visible.
        /// </summary>
        public IList<WellViewModel> SelectedWell
        {
            get
            {
                return chaceSelectedWell;
            }
            set
            {
                // The new wells take effect at once: the filter runs again, and the plots refit
                // and redraw their covers.
                chaceSelectedWell = value;
                ShowHiddenGraphs();
            }
        }
        #endregion
        #region 事件响应
        /// <summary>
        /// Re-assigning the property to itself pushes the current colour mode into every model
        /// again after a target item has changed.
        /// </summary>
        private void ctrlTarget_OnTargetItemChanged(DetectorViewModel arg1, string arg2)
        {
            // A self-assignment, kept on purpose because the setter has side effects.
            GraphColorDisplayType = GraphColorDisplayType;
        }

        /// <summary>
        /// Handles a new target choice. It resolves SelecteAssay, filters the curves, refills the
        /// reference-well combo, stores the selection, places the region thumbs and threshold line,
        /// and finally refits with fresh covers.
        /// </summary>
        void ctrlTarget_OnTargetSelectChanged(TargetSelectItem item)
        {
            // A null selection leaves everything as it was, including SelecteAssay and items.
            if (item == null) return;
            // Rule for SelecteAssay: an assay item gives that assay, a detector with exactly one
            // assay gives that assay, and anything else gives null. For example, a detector with
            // two assays gives null, which hides its threshold line.
            if (item.IsAssay)
            {
                SelecteAssay = item.Assay; 
            }
            else if (item.IsDetector && item.Detector.Assays.Count == 1)
            {
                SelecteAssay = item.Detector.Assays[0];
            }
            else
            {
                SelecteAssay = null;
            }       
            // Runs before items is updated, so the covers it redraws still use the previous
            // selection. The CoverFitToView at the end redraws them for the new one.
            ShowHiddenGraphs();
            // Refilling the reference combo selects its first well, which reruns the region
            // analysis through cmbDif_SelectionChanged.
            ShowDifRefer(item);
            // Must be set before showThumbs and CoverFitToView, because the drag handlers and
            // cover methods read items.
            items = item;
            // Region thumbs are shown only for an assay selection; detector selections hide all
            // eight.
            showThumbs(item);
            showHiddenThumbs();
            // Refits all four plots and rebuilds the covers against the new visible ranges.
            CoverFitToView();
        }

        /// <summary>
        /// Hides all eight region thumbs, used when the selection is one or more detectors rather
        /// than a single assay.
        /// </summary>
        private void showHiddedenCover()
        {
            containerThumbParentOne.Visibility = Visibility.Hidden;
            containerThumbParentTwo.Visibility = Visibility.Hidden;
            containerThumbParentThree.Visibility = Visibility.Hidden;
            containerThumbParentFour.Visibility = Visibility.Hidden;
            containerThumbParentFive.Visibility = Visibility.Hidden;
            containerThumbParentSix.Visibility = Visibility.Hidden;
            containerThumbParentSeven.Visibility = Visibility.Hidden;
            containerThumbParentEight.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Places all eight bounds from the first matching setting, so both plots show the same
        /// region edges. It also resets the shared xValue fields so the drag limits start from
        /// these positions. The caller passes only a non-empty list.
        /// </summary>
        private void makePosition(List<HRMAssayAnalysisSetting> result)
        {
            // Thumbs One and Five share the pre-melt start, Two and Six the pre-melt stop, Three
            // and Seven the post-melt start, and Four and Eight the post-melt stop. Only X is set
            // here; the cover methods later set Y to the plot's visible Top.
            Point posO = new Point(result[0].PreMeltStart, 0);
            containerThumbParentOne.Position = posO;
            containerThumbParentFive.Position = posO;
            Point posT = new Point(result[0].PreMeltStop, 0);
            containerThumbParentTwo.Position = posT;
            containerThumbParentSix.Position = posT;
            Point posTh = new Point(result[0].PostMeltStart, 0);
            containerThumbParentThree.Position = posTh;
            containerThumbParentSeven.Position = posTh;
            Point posF = new Point(result[0].PostMeltStop, 0);
            containerThumbParentFour.Position = posF;
            containerThumbParentEight.Position = posF;
            txtPreMeltStartFlr.Text = result[0].PreMeltStart.ToString();
            txtPreMeltStopFlr.Text = result[0].PreMeltStop.ToString();
            txtPostMeltStartFlr.Text = result[0].PostMeltStart.ToString();
            txtPostMeltStopFlr.Text = result[0].PostMeltStop.ToString();
            txtPreMeltStartDer.Text = result[0].PreMeltStart.ToString();
            txtPreMeltStopDer.Text = result[0].PreMeltStop.ToString();
            txtPostMeltStartDer.Text = result[0].PostMeltStart.ToString();
            txtPostMeltStopDer.Text = result[0].PostMeltStop.ToString();
            // The drag handlers clamp each bound against its neighbours' xValue fields, so those
            // fields must match the thumbs before the next drag starts.
            xValueOne = containerThumbParentOne.Position.X;
            xValueTwo = containerThumbParentTwo.Position.X;
            xValueThree = containerThumbParentThree.Position.X;
            xValueFour = containerThumbParentFour.Position.X;
            xValueFive = containerThumbParentFive.Position.X;
            xValueSix = containerThumbParentSix.Position.X;
            xValueSeven = containerThumbParentSeven.Position.X;
            xValueEight = containerThumbParentEight.Position.X;
            // The thumbs become visible only once they have a position from a stored setting.
            containerThumbParentOne.Visibility = Visibility.Visible;
            containerThumbParentTwo.Visibility = Visibility.Visible;
            containerThumbParentThree.Visibility = Visibility.Visible;
            containerThumbParentFour.Visibility = Visibility.Visible;
            containerThumbParentFive.Visibility = Visibility.Visible;
            containerThumbParentSix.Visibility = Visibility.Visible;
            containerThumbParentSeven.Visibility = Visibility.Visible;
            containerThumbParentEight.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Places the region thumbs for a selection. Detector-level selections hide them. An assay
        /// selection positions them from the HRM setting whose detector name and dye name match the
        /// assay.
        /// </summary>
        private void showThumbs(TargetSelectItem item)
        {
            if (item != null)
            {
                if (item.Detectors != null)
                {
                    showHiddedenCover();
                }

                else if (item.Detector != null)
                {
                    showHiddedenCover();
                }
                else if (item.Assay != null)
                {
                    // A setting matches on detector name and dye name together, so two assays of
                    // one detector with different dyes keep separate regions.
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == item.Assay.Detector.Name && ar.Assay.DyeName == item.Assay.DyeName).ToList();
                    // IsSettingChanged is read before the rounding below, so the accept that
                    // follows can tell whether the result was already current.
                    if (result.Count > 0)
                    {
                        // The stored settings are rounded in place to 3 decimals, the same
                        // precision the drag handlers use. For example, 72.34567 becomes 72.346.
                        // A result that was up to date stays so.
                        bool settingChanged = experimentViewModel.AnalysisSettingInfoModel.IsSettingChanged();
                        foreach(HRMAssayAnalysisSetting hs in result)
                        {
                            hs.PreMeltStart = Math.Round(hs.PreMeltStart, 3);
                            hs.PreMeltStop = Math.Round(hs.PreMeltStop, 3);
                            hs.PostMeltStart = Math.Round(hs.PostMeltStart, 3);
                            hs.PostMeltStop = Math.Round(hs.PostMeltStop, 3);
                        }
                        if (!settingChanged) experimentViewModel.AnalysisSettingInfoModel.AcceptAnalysis();
                    }
                    // With no matching setting, the thumbs keep their earlier positions and
                    // visibility.
                    if (result.Count > 0) makePosition(result);
                }
            }
        }        

        /// <summary>
        /// Fills the reference-well combo for the difference plot. Only wells with at least one
        /// task are considered, then narrowed by the selection: all wells for a detector list,
        /// wells with a task of that detector, or wells with a task holding that assay.
        /// </summary>
        private void ShowDifRefer(TargetSelectItem item)
        {
            // Keyed by well name; the combo shows the key and yields the Well as its selected
            // value.
            Dictionary<string, Qualero.LineGene.Models.Well> source = new Dictionary<string, Qualero.LineGene.Models.Well>();
            IEnumerable<Qualero.LineGene.Models.Well>  wells = experimentViewModel.Experiment.Plate.Wells.Where(well => well.Tasks != null && well.Tasks.Count > 0);

            foreach (Qualero.LineGene.Models.Well element in wells)
            {
                if (item.Detectors != null)
                {
                    source.Add(element.Name, element);
                }
                else if (item.Detector != null)
                {
                    foreach (Qualero.LineGene.Models.DetectorTask dt in element.Tasks)
                    {
                        if (dt.DetectorName.Equals(item.Detector.Name))
                        {
                            source.Add(element.Name, element);
                        }
                    }

                }
                else if (item.Assay != null)
                {
                    foreach (Qualero.LineGene.Models.DetectorTask dt in element.Tasks)
                    {
                        if (dt.Assays.Contains(item.Assay))
                        {
                            source.Add(element.Name, element);
                        }
                    }
                }
            }
            // Key and Value are the KeyValuePair members, so the combo lists names and
            // SelectedValue returns the Well object.
            cmbDif.DisplayMemberPath = "Key";
            cmbDif.SelectedValuePath = "Value";
            cmbDif.ItemsSource = source;
            // Selecting the first entry raises cmbDif_SelectionChanged, which stores that well as
            // the HRM reference and redraws the difference curves.
            cmbDif.SelectedIndex = 0;
            
            
        }

        #endregion
        /// <summary>
        /// 删除所有的子节点
        /// </summary>
        private void clearDiffChildrenLine()
        {
            // Removes every LineGraph from the difference plot and keeps other children such as
            // axes.
            for (int i = 0; i < plotterDif.Children.Count; i++)
            {
                IPlotterElement child = plotterDif.Children[i];
                if (child is LineGraph)
                {
                    plotterDif.Children.Remove(child);
                    // Steps the index back after a removal, so the element that moved into slot i
                    // is checked as well.
                    i--;
                }
            }
        }
        

        /// <summary>
        /// Empties all five model lists and strips the old curves, peak markers and threshold lines
        /// from the plots before a rebuild.
        /// </summary>
        private void clearOldData()
        {
            this.meltGraphFlrViewModelList.Clear();
            this.meltGraphDfDtViewModelList.Clear();
            this.alignedGraphFlrViewModelList.Clear();
            this.diffGraphFlrViewModelList.Clear();
            // Markers are MarkerPointsGraph rather than LineGraph, so clearAllChildGraphs would
            // leave them; they are removed here one by one.
            foreach (var flr in this.meltPointGraphFlrViewModelList)
            {
                plotterDer.Children.Remove(flr.LineAndMarker.MarkerGraph);
            }
            this.meltPointGraphFlrViewModelList.Clear();

            // Also removes the covers and arrowheads, since those are LineGraphs too.
            // CoverFitToView or the tick timers add them back.
            clearAllChildGraphs();
            clearPeakTempVerLines();
        }

        /// <summary>
        /// Removes the LineGraph children of all four plots. On the intensity plot the transparent
        /// AdjustChart is kept so the minimum fit height survives a rebuild.
        /// </summary>
        private void clearAllChildGraphs()
        {
            for (int i = 0; i < plotterFlr.Children.Count; i++)
            {
                IPlotterElement child = plotterFlr.Children[i];
                // The index steps back after each removal so the shifted element is not skipped.
                if (child is LineGraph && child != AdjustChart)
                {
                    plotterFlr.Children.Remove(child);
                    i--;
                }
            }

            // On the derivative plot every LineGraph goes, including the transparent vertical
            // line; createMeltGraph adds a new one.
            for (int i = 0; i < plotterDer.Children.Count; i++)
            {
                IPlotterElement child = plotterDer.Children[i];
                if (child is LineGraph)
                {
                    plotterDer.Children.Remove(child);
                    i--;
                }
            }

            for (int i = 0; i < plotterAli.Children.Count; i++)
            {
                IPlotterElement child = plotterAli.Children[i];
                if (child is LineGraph && child != AdjustChart)
                {
                    plotterAli.Children.Remove(child);
                    i--;
                }
            }

            for (int i = 0; i < plotterDif.Children.Count; i++)
            {
                IPlotterElement child = plotterDif.Children[i];
                if (child is LineGraph)
                {
                    plotterDif.Children.Remove(child);
                    i--;
                }
            }
        }

        /// <summary>
        /// Full rebuild after a new experiment view model. The order matters: the adjust line
        /// exists before the curves are cleared around it, and the thumbs and covers are placed
        /// after the curves so the fit includes the data.
        /// </summary>
        private void updateUserInterface()
        {
            using (PerformanceHelper.Start(this, "updateUserInterface"))
            {
                // Creates or updates the transparent adjust line on the intensity plot. It does
                // nothing until the menu helper exists.
                setAdjustPoint();
                // Also draws difference curves. The next two calls discard those and rebuild them,
                // so each difference curve appears once.
                createMeltGraph();
                // Removes the difference curves createMeltGraph just added; their models stay in
                // the list until createDifferenceGraph clears it.
                clearDiffChildrenLine();
                // Clears the difference model list and draws the curves again from the current HRM
                // result.
                createDifferenceGraph();

                // Hides all four legends.
                plotterFlr.LegendVisible = false;
                plotterDer.LegendVisible = false;
                plotterAli.LegendVisible = false;
                plotterDif.LegendVisible = false;


                // Re-reads the current selection's region setting, which may have changed with the
                // new experiment.
                showThumbs(items);
                CoverFitToView();
            }
        }

        /// <summary>
        /// Melt result of the current experiment. Used by the threshold lookups, createHorLines and
        /// the temperature bounds of the thumb drags.
        /// </summary>
        private MeltResult MeltResult
        {
            get
            {
                return experimentViewModel.Experiment.Analysis.Result.MeltResult;
            }
        }

        /// <summary>
        /// Rebuilds the intensity, derivative, aligned and difference curves, the peak markers, a
        /// transparent vertical line on the derivative plot and the threshold lines, then fits all
        /// plots. It returns early when there is no melt result, and again before the aligned step
        /// when there is no HRM result.
        /// </summary>
        private void createMeltGraph()
        {
            Experiment item = this.experimentViewModel.Experiment;
            Qualero.LineGene.Models.MeltResult result = item.Analysis.Result.MeltResult;
            // With no melt result nothing is cleared, so the curves of the previous experiment
            // remain on screen.
            if (result == null) return;

            // Clearing happens only after the null check, so a missing result never leaves the
            // plots half emptied.
            this.clearOldData();

            // Draws one curve per well result of every melt assay result on the given plotter. The
            // Y values come from the selector, and the X values are spread evenly between the
            // well's start and end temperatures.
            Action<ChartPlotter, Func<MeltWcResult, double[]>> createGraphAction = (plotter, yProvider) =>
            {
                foreach (var assayResult in item.Analysis.Result.MeltResult.AssayResults)
                {
                    foreach (var wd in assayResult.WcResults)
                    {
                        // Curves of omitted wells are never drawn.
                        if (item.Plate.Wells.FirstOrDefault(x => x.WellIndex == wd.WellIndex).Omit) continue;

                        // Default colour, kept in genotype mode when no HRM call exists for this
                        // well and channel.
                        Color lineColor = getGenotypeLineColor(Qualero.LineGene.Models.SnpGenotype.Undetermined);
                        //根據genotype顯示color
                        // 根据genotype显示孔位颜色
                        HRMWcResult temHR = null;
                        // Index 2 is the genotype mode. The HRM call is matched by channel and
                        // detector name, then by well index.
                        if (cmbGraphColor.SelectedIndex == 2)
                        {
                            // Matching on both channel index and detector name keeps a detector's
                            // assays on different channels apart.
                            HRMAssayResult tempResult = item.Analysis.Result.HRMResult.AssayResults.Where(x => x.ChannelIndex == assayResult.ChannelIndex && x.DetectorName == assayResult.DetectorName).FirstOrDefault();
                            if (tempResult != null)
                            {
                                temHR = tempResult.HRMWcResults.Where(x => x.WellIndex == wd.WellIndex).FirstOrDefault();
                                if (temHR != null)
                                {
                                    lineColor = getGenotypeLineColor(temHR.Genotype);
                                }
                            }
                        }
                        else
                            lineColor = getLineColor(wd.WellIndex, wd.ChannelIndex);

                        // Both selectors return one value per temperature step of the well's melt.
                        double[] y = yProvider(wd);
                        int pointCount = y.Length;
                        // Even temperature step. For example, StartTemp 65, EndTemp 95 and 301
                        // values give (95 - 65) / 300 = 0.1, so point k sits at 65 + 0.1k.
                        double grapTemp = (wd.EndTemp - wd.StartTemp) / (pointCount - 1);
                        double tempIndex = -1;
                        // tempIndex starts at -1 and is incremented before use, so the first point
                        // lies at StartTemp and the last at EndTemp.
                        Point[] points = y.Select(y1 => { tempIndex = tempIndex + 1; return new Point(wd.StartTemp + grapTemp * tempIndex, y1); }).ToArray();

                        // Each curve gets its own two-dimensional point source built from the
                        // finished array.
                        RawDataSource rds = new RawDataSource(points);
                        LineGraph lg = plotter.AddLineGraph(rds, lineColor, 1.0);
                        // Places the curves above elements left at the default ZIndex.
                        lg.ZIndex = 1;
                        // Tag 0 marks an intensity curve and tag 1 a derivative curve; the tag
                        // picks the list and the tooltip template on hover. If the well has no
                        // target on that channel, no model is made and the curve stays on the plot
                        // without one.
                        if (plotter == plotterFlr)
                        {
                            FlrGraphModel flr = createFlrGraphModel(lg, wd, 0);
                            // The genotype is copied only in genotype mode, because temHR is
                            // looked up only there.
                            if (temHR != null && flr != null)
                                flr.Genotype = temHR.Genotype;
                            // Only curves that have a model are reached by the filter, the colour
                            // mode and the hover lookup.
                            if (flr != null) meltGraphFlrViewModelList.Add(flr);
                        }
                        else
                        {
                            FlrGraphModel flr = createFlrGraphModel(lg, wd, 1);
                            if (temHR != null && flr != null)
                                flr.Genotype = temHR.Genotype;
                            if (flr != null) meltGraphDfDtViewModelList.Add(flr);
                        }
                    }
                }
            };

            // Intensity curves go to the first plot and derivative curves to the second; the same
            // loop serves both.
            createGraphAction(this.plotterFlr, (x) => x.Intensities);
            createGraphAction(this.plotterDer, (x) => x.Derivatives);
            // Must follow the derivative pass, because it reads the derivative model list just
            // filled.
            createPeakMarkers();
            // Without an HRM result the method stops here: no aligned or difference curves, no
            // vertical line, no threshold lines and no fit.
            HRMResult hrmMelt = item.Analysis.Result.HRMResult;
            if (hrmMelt == null) return;
            // Draws the aligned curve or the difference curve of each HRM well result, depending
            // on the plotter. The colour rules match those of the melt curves.
            Action<ChartPlotter> createHRMGraphAction = (plotter) =>
            {
                foreach (HRMWcResult hr in hrmMelt.AssayResults.SelectMany(x => x.HRMWcResults))
                {
                    Color lineColor;
                    if (cmbGraphColor.SelectedIndex == 2)
                        lineColor = getGenotypeLineColor(hr.Genotype);
                    else
                        lineColor = getLineColor(hr.WellIndex, hr.ChannelIndex);

                    if (plotter == plotterAli)
                    {
                        // Each aligned value is paired with the temperature at the same index of
                        // TempData.
                        Point[] points = hr.AlignedData.Select((ali, index) => new Point(hr.TempData[index], ali)).ToArray();
                        RawDataSource rds = new RawDataSource(points);
                        LineGraph lg = plotter.AddLineGraph(rds, lineColor, 1.0);
                        lg.ZIndex = 1;


                        FlrGraphModel ali = createFlrGraphModel_HRM(lg, hr, 2);
                        if (ali != null) ali.Genotype = hr.Genotype;
                        if (ali != null) alignedGraphFlrViewModelList.Add(ali);

                    }
                    else
                    {
                        // Wells without difference data get no difference curve.
                        if (hr.DifferenceData != null)
                        {
                            Point[] points = hr.DifferenceData.Select((dif, index) => new Point(hr.TempData[index], dif)).ToArray();
                            RawDataSource rds = new RawDataSource(points);
                            LineGraph lg = plotter.AddLineGraph(rds, lineColor, 1.0);
                            lg.ZIndex = 1;
                            FlrGraphModel dif = createFlrGraphModel_HRM(lg, hr, 3);
                            if (dif != null) dif.Genotype = hr.Genotype;
                            if (dif != null) diffGraphFlrViewModelList.Add(dif);
                        }
                    }
                }
            };

            // The aligned and difference plots are filled from the same HRM well results.
            createHRMGraphAction(this.plotterAli);
            createHRMGraphAction(this.plotterDif);

            #region 更改为有限制的区域

            // A transparent vertical segment on the derivative plot from Y 0 to 50 at the start
            // temperature, so that a fit includes this X and at least this Y range.
            List<Point> verLinePoints = new List<Point>();
            EnumerableDataSource<Point> verLinePointsDataSource = new EnumerableDataSource<Point>(verLinePoints);
            verLinePointsDataSource.SetXMapping(x => x.X);
            verLinePointsDataSource.SetYMapping(x => x.Y);
            // Start temperature of the first well result of the first assay result; 60 when there
            // are none.
            double startTemp = ((item.Analysis.Result.MeltResult.AssayResults.Count() > 0) && (item.Analysis.Result.MeltResult.AssayResults[0].WcResults.Count > 0)) ? item.Analysis.Result.MeltResult.AssayResults[0].WcResults[0].StartTemp : 60;
            verLinePoints.Add(new Point(startTemp, 0));
            verLinePoints.Add(new Point(startTemp, 50));
            // Added after the curves, so clearAllChildGraphs removes it with them on the next
            // rebuild.
            this.plotterDer.AddLineGraph(verLinePointsDataSource, Colors.Transparent);
            #endregion

            // One threshold line per melt assay result, created after the curves so the lines are
            // added on top.
            createHorLines();
            FitToView();
        }

        /// <summary>
        /// Fits all four plots to their current children, including hidden curves and the
        /// transparent helper lines.
        /// </summary>
        public void FitToView()
        {
            plotterFlr.FitToView();
            plotterDer.FitToView();
            plotterAli.FitToView();
            plotterDif.FitToView();
        }

        /// <summary>
        /// Fits only the plot of the visible tab, and only while the analysis group is visible and
        /// the high melt page is the checked page. Otherwise nothing is scheduled.
        /// </summary>
        public void DelayFitToViewIfPlotterVisible()
        {
            // Read from the current document's page navigator.
            PageGroup group = AppCommon.PcrDocuments.Current.PcrPageNavigator.GetPageGroup(UIConsts.GroupName_Analysis);
            if (group.GroupVisibility)
            {
                PageInfo page = group.Pages.FirstOrDefault(p => p.IsChecked);
                // A page that is not checked, or another checked page, schedules no fit.
                if (page != null && page.PageUri == UIConsts.Uri_Analysis_HighMeltCurvePage)
                {
                    // A 20 ms one-shot timer defers the fit to a later dispatcher pass.
                    DispatcherTimer dt = new DispatcherTimer();
                    dt.Interval = TimeSpan.FromMilliseconds(20);
                    dt.Start();
                    dt.Tick += (x, y) =>
                    {
                        dt.Stop();
                        dt = null;

                        // Tab indices 0 to 3 map to the intensity, derivative, aligned and
                        // difference plots; any other index fits nothing.
                        if (tcGraph.SelectedIndex == 0)
                            plotterFlr.FitToView();
                        else if (tcGraph.SelectedIndex == 1)
                            plotterDer.FitToView();
                        else if (tcGraph.SelectedIndex == 2)
                            plotterAli.FitToView();
                        else if (tcGraph.SelectedIndex == 3)
                            plotterDif.FitToView();
                    };
                }
            }
        }

        #region 创建熔解曲线
        /// <summary>
        /// Wraps a melt curve in a model holding its well, assay and melt result, and hooks the
        /// hover handlers. It returns null, leaving the curve without handlers, when the well has
        /// no target on that channel.
        /// </summary>
        private FlrGraphModel createFlrGraphModel(LineGraph chart, MeltWcResult wd,int type)
        {
            WellViewModel wvm = getWellsFromWellViewModel(WellList, wd.WellIndex);
            // Channel indices here are zero-based, while GetTargetWithChannel is called one
            // higher.
            TargetSelectViewModel tvm = wvm.GetTargetWithChannel(wd.ChannelIndex + 1);//添加了widdexIndex
            // No target on the channel means no model and no tooltip for this curve.
            if (tvm == null) return null;

            // Handlers are attached only to curves that have a model, so a tooltip can always look
            // up its model.
            chart.MouseEnter += chart_MouseEnter;
            chart.MouseLeave += chart_MouseLeave;
            // The same type number goes on the chart and on the model. chart_MouseEnter reads the
            // chart's tag to choose the list to search.
            chart.Tag = type;
            FlrGraphModel flrGraphModel = new FlrGraphModel()
            {
                LineGraph = chart,
                WellInfo = wvm,
                WdMeltResult = wd,
                Assay = tvm.DetectorViewModel.Assay,
                Tag= type,
            };

            return flrGraphModel;
        }
        /// <summary>
        /// Same as createFlrGraphModel for HRM curves, with type 2 for aligned and 3 for
        /// difference.
        /// </summary>
        private FlrGraphModel createFlrGraphModel_HRM(LineGraph chart, HRMWcResult hr, int type)
        {
            WellViewModel wvm = getWellsFromWellViewModel(WellList, hr.WellIndex);
            TargetSelectViewModel tvm = wvm.GetTargetWithChannel(hr.ChannelIndex + 1);//添加了widdexIndex
            if (tvm == null) return null;
            chart.MouseEnter += chart_MouseEnter;
            chart.MouseLeave += chart_MouseLeave;
            chart.Tag = type;
            // WdMeltResult stays null, so tooltips of HRM curves list no peaks.
            FlrGraphModel flrGraphModel = new FlrGraphModel()
            {
                LineGraph = chart,
                WellInfo = wvm,
                WdMeltResult = null,
                Assay = tvm.DetectorViewModel.Assay,
                Tag = type,
            };

            return flrGraphModel;
        }

        /// <summary>
        /// Marks the valid peaks (temperature, -dF/dT) of each derivative curve, shown only while
        /// "Show peaks" is checked. A marker model takes the well, target and genotype of its curve.
        /// </summary>
        private void createPeakMarkers()
        {
            foreach (FlrGraphModel der in this.meltGraphDfDtViewModelList)
            {
                MeltWcResult wd = der.WdMeltResult;
                // Derivative curves without peaks or with no valid peak get no marker.
                if (wd.Peaks == null || wd.ValidPeakCount < 1) continue;
                // Only the first ValidPeakCount peaks are marked, at their temperature and
                // derivative value.
                Point[] points = wd.Peaks.Take((int)wd.ValidPeakCount).Select(p => new Point(p.Temp, p.Derivative)).ToArray();
                MarkerPointsGraph markerGraph = new MarkerPointsGraph(new RawDataSource(points)) { Marker = new CirclePointMarker { Size = 7 } };
                // The initial visibility follows only the show-peaks flag; ShowHiddenGraphs later
                // combines it with the target and well filter.
                markerGraph.Visibility = plotterDer.CoustomContextMenu.IsShowPeaks ? Visibility.Visible : Visibility.Collapsed;
                plotterDer.Children.Add(markerGraph);
                // The marker model has no LineGraph. ShowHiddenGraphs and clearOldData reach its
                // marker through LineAndMarker.
                FlrGraphModel marker = new FlrGraphModel()
                {
                    LineAndMarker = new LineAndMarker<MarkerPointsGraph> { MarkerGraph = markerGraph },
                    WellInfo = der.WellInfo,
                    WdMeltResult = wd,
                    Assay = der.Assay,
                    Genotype = der.Genotype,
                    Tag = 1,
                };
                // Markers are created after the latest colour-mode push, so they receive the
                // current type here.
                marker.GraphColorDisplayType = graphColorDisplayType;
                meltPointGraphFlrViewModelList.Add(marker);
            }
        }

        /// <summary>
        /// Left empty: a curve stays thick until another curve on the same plot is entered.
        /// </summary>
        void chart_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Highlights the entered curve and builds a fresh tooltip for it. The tag decides which
        /// model list is searched and which previous highlight is reset.
        /// </summary>
        void chart_MouseEnter(object sender, MouseEventArgs e)
        {
            LineGraph lg = sender as LineGraph;
            // Every hovered curve goes to thickness 3, even one that is not found in any list.
            lg.StrokeThickness = 3;
            if (lg.Tag != null)
            {
                FlrGraphModel fg = null;
                // The tag is parsed from its string form; 0 to 3 select the intensity, derivative,
                // aligned or difference list.
                if (int.Parse(lg.Tag.ToString()) == 0)
                {
                    fg = meltGraphFlrViewModelList.FirstOrDefault(flr => flr.LineGraph == lg);

                    // Only the previous curve of the same plot is reset, so each plot keeps its
                    // own highlight.
                    if (lastEnterFlrLg != null && lastEnterFlrLg != lg)
                    {
                        lastEnterFlrLg.StrokeThickness = 1;
                    }

                    lastEnterFlrLg = lg;
                }
                else if (int.Parse(lg.Tag.ToString()) == 1)
                {
                    fg = meltGraphDfDtViewModelList.FirstOrDefault(flr => flr.LineGraph == lg);

                    if (lastEnterDfdtLg != null && lastEnterDfdtLg != lg)
                    {
                        lastEnterDfdtLg.StrokeThickness = 1;
                    }

                    lastEnterDfdtLg = lg;
                }

                else if (int.Parse(lg.Tag.ToString()) == 2)
                {
                    fg = alignedGraphFlrViewModelList.FirstOrDefault(flr => flr.LineGraph == lg);

                    if (lastEnterAliLg != null && lastEnterAliLg != lg)
                    {
                        lastEnterAliLg.StrokeThickness = 1;
                    }

                    lastEnterAliLg = lg;
                }
                else if (int.Parse(lg.Tag.ToString()) == 3)
                {
                    fg = diffGraphFlrViewModelList.FirstOrDefault(flr => flr.LineGraph == lg);

                    if (lastEnterDifLg != null && lastEnterDifLg != lg)
                    {
                        lastEnterDifLg.StrokeThickness = 1;
                    }

                    lastEnterDifLg = lg;
                }

                // A new tooltip object on each entry, so its X and Y show the mouse position at
                // the moment of entry. A curve missing from its list gets an empty tooltip.
                ToolTip toopTip = new ToolTip();
                toopTip.Content = GetToopTipContent(fg);
                lg.ToolTip = toopTip;
            }

        }
        #endregion      

        #region ToolTip Content       
        /// <summary>
        /// Builds tooltip content from the template that matches the curve type. It fills the
        /// sample name, target text, the mouse position in data units, and for melt curves one line
        /// per valid peak.
        /// </summary>
        private FrameworkElement GetToopTipContent(FlrGraphModel fgm)
        {
            // Returns null for a curve without a model, which leaves the tooltip empty.
            if (fgm == null) return null;
            // The tag picks the template: 0 intensity, 1 derivative, 2 aligned, 3 difference.
            if (int.Parse(fgm.Tag.ToString()) == 0)
            {
                toolTipDataTemplate = (DataTemplate)this.FindResource("toolTipTemplate");
            }
            else if (int.Parse(fgm.Tag.ToString()) == 1)
            {
                toolTipDataTemplate = (DataTemplate)this.FindResource("toolTipTemplateDer");
            }
            else if (int.Parse(fgm.Tag.ToString()) == 2)
            {
                toolTipDataTemplate = (DataTemplate)this.FindResource("toolTipTemplateAli");
            }
            else if (int.Parse(fgm.Tag.ToString()) == 3)
            {
                toolTipDataTemplate = (DataTemplate)this.FindResource("toolTipTemplateDif");
            }
            // LoadContent creates a new element tree each time, so tooltips do not share content.
            DockPanel toolTipContent = toolTipDataTemplate.LoadContent() as DockPanel;
            GraphTooltipModel tooltipModel = new GraphTooltipModel();
            WellViewModel wvm = fgm.WellInfo;
            // An empty sample name hides the sample line instead of showing a blank value.
            if (!string.IsNullOrEmpty(wvm.SampleName))
            {
                tooltipModel.SampleName = wvm.SampleName;
            }
            else
            {
                tooltipModel.IsShowSampleName = false;
            }
            // Target text comes from the model, which holds the well and assay.
            string targetInfo = fgm.GetWellTargetInfoString();
            tooltipModel.CustomString = targetInfo;
            // The position is the mouse pointer converted to data units on the plot that matches
            // the tag, not the nearest curve point.
            double dx = GetCurrentX(int.Parse(fgm.Tag.ToString()));
            double dy = getCurrentY(int.Parse(fgm.Tag.ToString()));
            // Rounded to two decimals; for example 72.3456 becomes "72.35".
            tooltipModel.XValue = Math.Round(dx, 2).ToString();
            tooltipModel.YValue = Math.Round(dy, 2).ToString();

            StringBuilder sb = new StringBuilder(300);
            // Only melt curve models carry a melt result. HRM curves and models without peaks
            // leave CustomString2 unset.
            if (fgm.WdMeltResult != null)
            {
                // One line per valid peak, numbered from 1 through the localized label.
                for (int index = 0; index < fgm.WdMeltResult.ValidPeakCount; ++index)
                {
                    sb.Append(I18nHelper.GetMessage("Analysis.ToolTip.PeakTempA", (index + 1)));
                    sb.Append(": ");
                    // Format "0.##" drops trailing zeros; for example 78.5 becomes "78.5" and
                    // 78.456 becomes "78.46".
                    sb.Append(fgm.WdMeltResult.Peaks[index].Temp.ToString("0.##"));
                    sb.Append(" , ");
                    sb.Append(fgm.WdMeltResult.Peaks[index].Derivative.ToString("0.##"));
                    // Line breaks go between entries, not after the last one.
                    if (index != fgm.WdMeltResult.ValidPeakCount - 1)
                    {
                        sb.Append(Environment.NewLine);
                    }
                }
            }

            if (sb.Length > 0)
            {
                tooltipModel.CustomString2 = sb.ToString();
            }

            // The well name is always shown.
            tooltipModel.WellName = wvm.Well.Name;
            // Ct and concentration are filled only when the model holds an amplification result.
            if (fgm.WdAnalysisResult != null)
            {
                tooltipModel.CtValue = Math.Round(fgm.WdAnalysisResult.Ct, 2).ToString();
                tooltipModel.Concentration = Math.Round(fgm.WdAnalysisResult.Concentration, 2).ToString();
            }
            toolTipContent.DataContext = tooltipModel;
            return toolTipContent;
        }
        /// <summary>
        /// X of the mouse pointer in data units on the plot selected by type.
        /// </summary>
        private double GetCurrentX(int type)
        {
            Point point = getmousePosInData(type);
            double dx = point.X;
            return dx;
        }
        #endregion
        #region 颜色设置
        /// <summary>
        /// Colour of a curve in well or detector mode: the colour of the well view model at that
        /// index.
        /// </summary>
        private Color getLineColor(short wellIndex, int channelIndex)
        {
            WellViewModel wvm = getWellsFromWellViewModel(WellList, wellIndex);
            return wvm.WellColor;
        }
        /// <summary>
        /// Maps a genotype call to its colour. Undetermined, both homozygotes and heterozygote have
        /// their own colours, and any other value gets the NTC colour.
        /// </summary>
        private Color getGenotypeLineColor(Qualero.LineGene.Models.SnpGenotype type)
        {
            if (type == Qualero.LineGene.Models.SnpGenotype.Undetermined)
            {
                return UIColorTables.Genotype.Undetermined;
            }
            else if (type == Qualero.LineGene.Models.SnpGenotype.Homozygote1)
            {
                return UIColorTables.Genotype.Homozygote1;
            }
            else if (type == Qualero.LineGene.Models.SnpGenotype.Homozygote2)
            {
                return UIColorTables.Genotype.Homozygote2;
                
            }
            else if (type == Qualero.LineGene.Models.SnpGenotype.Heterozygote)
            {
                return UIColorTables.Genotype.Heterozygote;
            }
            else
            {
                return UIColorTables.Genotype.NTC;
            }
        }
        #endregion
        
        /// <summary>
        /// Turns a linear well index into a row and column with 12 columns. For example, index 27
        /// gives row 2, column 3, and index 11 gives row 0, column 11.
        /// </summary>
        private WellViewModel getWellsFromWellViewModel(ObservableCollection<RowWellViewModel> wells, int idx)
        {
            int columnCount = 12;//没有设置过Design
            int rowIndex = idx / columnCount;
            int colIndex = idx % columnCount;

            // Requires a loaded plate: WellList is null while no experiment view model is set.
            return wells[rowIndex].RowWells[colIndex];
        }

        #region 控制显示哪个目标
        /// <summary>
        /// Shows or hides every curve and marker by the selected target and wells, then refits all
        /// plots and redraws the covers. Runs on target, well, reference-well and show-peaks
        /// changes.
        /// </summary>
        public void ShowHiddenGraphs()
        {
            // The filter is built once per call from the target control's current selection and
            // SelectedWell, then applied to each model.
            var graphFilter = FlrGraphFilterHelper.getGraphFilter(this.ctrlTarget.SelectedItem, this.SelectedWell);
            foreach (var flr in this.meltGraphFlrViewModelList)
            {
                bool visible = graphFilter(flr);
                flr.LineGraph.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (var flr in this.meltGraphDfDtViewModelList)
            {
                bool visible = graphFilter(flr);
                flr.LineGraph.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (var flr in this.alignedGraphFlrViewModelList)
            {
                bool visible = graphFilter(flr);
                flr.LineGraph.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            foreach (var flr in this.diffGraphFlrViewModelList)
            {
                bool visible = graphFilter(flr);
                flr.LineGraph.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            // A marker shows only when its curve passes the filter and show-peaks is checked.
            bool bShow = plotterDer.CoustomContextMenu.IsShowPeaks;
            foreach (var flr in this.meltPointGraphFlrViewModelList)
            {
                bool visible = graphFilter(flr);
                flr.LineAndMarker.MarkerGraph.Visibility = visible && bShow ? Visibility.Visible : Visibility.Collapsed;
            }
            // Every filter change refits all four plots, so hiding curves can change the axes.
            CoverFitToView();
        }

        /// <summary>
        /// Removes the region bars and arrowheads, fits all four plots, then redraws the bars and
        /// arrowheads. Their positions and sizes come from the new visible ranges and transforms.
        /// </summary>
        public void CoverFitToView()
        {
            // The bars and arrowheads are LineGraphs, so they are taken off before the fit and the
            // fit uses the curves and helper lines alone.
            this.plotterFlr.Children.Remove(preMeltFlrCover);
            this.plotterFlr.Children.Remove(postMeltFlrCover);
            this.plotterDer.Children.Remove(preMeltDerCover);
            this.plotterDer.Children.Remove(postMeltDerCover);
            this.plotterFlr.Children.Remove(PreMeltFlrOne);
            this.plotterFlr.Children.Remove(PreMeltFlrTwo);
            this.plotterFlr.Children.Remove(PreMeltFlrThree);
            this.plotterFlr.Children.Remove(PreMeltFlrFour);
            this.plotterFlr.Children.Remove(PreMeltFlrFive);
            this.plotterFlr.Children.Remove(PreMeltFlrSix);
            this.plotterFlr.Children.Remove(PreMeltFlrSeven);
            this.plotterFlr.Children.Remove(PreMeltFlrEight);
            this.plotterDer.Children.Remove(PreMeltDerOne);
            this.plotterDer.Children.Remove(PreMeltDerTwo);
            this.plotterDer.Children.Remove(PreMeltDerThree);
            this.plotterDer.Children.Remove(PreMeltDerFour);
            this.plotterDer.Children.Remove(PreMeltDerFive);
            this.plotterDer.Children.Remove(PreMeltDerSix);
            this.plotterDer.Children.Remove(PreMeltDerSeven);
            this.plotterDer.Children.Remove(PreMeltDerEight);
            // The new visible range must exist before the covers are placed, since they sit at 80
            // percent of it.
            FitToView();
            // Each cover method again does nothing while items is null.
            CreatePreMeltFlrCover();
            CreatePostMeltFlrCover();
            CreatePreMeltDerCover();
            CreatePostMeltDerCover();
        }

        #endregion
        #region Set Graph Color
        /// <summary>
        /// Assigns the colour mode to each curve and marker model. The strokes were set when the
        /// curves were built, from the combo index at that time.
        /// </summary>
        private void setGraphColor(GraphColorDisplayType type)
        {
            foreach (var flr in this.meltGraphFlrViewModelList)
            {
                flr.GraphColorDisplayType = type;
            }
            foreach (var flr in this.meltGraphDfDtViewModelList)
            {
                flr.GraphColorDisplayType = type;
            }
            foreach (var flr in this.alignedGraphFlrViewModelList)
            {
                flr.GraphColorDisplayType = type;
            }
            foreach (var flr in this.diffGraphFlrViewModelList)
            {
                flr.GraphColorDisplayType = type;
            }
            foreach (var flr in this.meltPointGraphFlrViewModelList)
            {
                flr.GraphColorDisplayType = type;
            }
        }
        #endregion
        #region 控制熔解节点
        #region 当前选中的分析节点
        /// <summary>
        /// Threshold line of the selected assay, matched on detector name and channel index; null
        /// without an assay or without a match.
        /// </summary>
        private PeakTempVerLine CurrentPeakTempVerLine
        {
            get
            {
                // No single assay selected means no line to drag.
                if (SelecteAssay == null)
                {
                    return null;
                }
                // The line's owning melt assay result carries the detector name and channel used
                // to match.
                return this.PeakTempVerLineList.FirstOrDefault(p => p.OwerMeltAssayResult.DetectorName == SelecteAssay.Detector.Name && p.OwerMeltAssayResult.ChannelIndex == SelecteAssay.ChannelIndex);
            }
        }
        /// <summary>
        /// Melt assay result of the selected assay, matched like CurrentPeakTempVerLine.
        /// line_DragCompleted writes the new threshold into it.
        /// </summary>
        private MeltAssayResult SelectedAssayResults
        {
            get
            {
                if (SelecteAssay == null)
                {
                    return null;
                }
                return MeltResult.AssayResults.FirstOrDefault(r => r.DetectorName == SelecteAssay.Detector.Name && r.ChannelIndex == SelecteAssay.ChannelIndex);
            }
        }
        #endregion

        /// <summary>
        /// Takes each threshold line off its plotter before the list is emptied.
        /// </summary>
        private void clearPeakTempVerLines()
        {
            foreach (var line in PeakTempVerLineList)
            {
                // The line removes its own parts from the derivative plot.
                line.RemoveFromPlotter();
            }
            this.PeakTempVerLineList.Clear();
        }
        /// <summary>
        /// Create the horiziontal lines for each curve
        /// </summary>
        private void createHorLines()
        {
            // Lines are never duplicated: earlier ones are removed first.
            clearPeakTempVerLines();

            // One line per melt assay result, coloured like its detector.
            foreach (var item in MeltResult.AssayResults)
            {
                // The colour comes from the detector display entry with the same detector name and
                // channel index.
                DetectorDisplayViewModels targetViewModel = this.ExperimentViewModel.BaseInfoViewModel.Detectors.FirstOrDefault(d => d.Detector.Name == item.DetectorName && d.Assay.ChannelIndex == item.ChannelIndex);
                Style s = (Style)this.FindResource("ThumbStyleHor");
                // The line adds itself to the derivative plotter with the horizontal thumb style
                // from resources.
                PeakTempVerLine line = new PeakTempVerLine(plotterDer, item, s, targetViewModel.Color);

                // During a drag the line follows the mouse; at the end the threshold is written
                // and the analysis reruns.
                line.DragDelta += thumb_DragDelta;
                line.DragCompleted += line_DragCompleted;
                // Add in the container
                this.PeakTempVerLineList.Add(line);
            }
            // New lines start hidden unless they belong to the selected assay.
            this.showHiddenThumbs();
        }

        /// <summary>
        /// Moves the selected assay's threshold line to the mouse Y on the derivative plot, clamped
        /// to the range from 0 to the largest derivative value of that assay's wells. For example,
        /// with a largest value of 12.4, a mouse Y of 15 gives 12.4 and -2 gives 0.
        /// </summary>
        private void thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Without a selected assay there is no line to move.
            if (SelecteAssay == null) return;
            // Mouse Y in derivative plot data units.
            double value = getCurrentY(1);
            double min = 0;
            // Returns the largest derivative value over all well results of the selected assay.
            double max = this.getCurrentMaxTemp();

            // getCurrentMaxTemp returns -1 only when no assay is selected.
            if (min == -1 || max == -1d) { return; }
            if (value < min) value = min;
            if (value > max) value = max;

            // The moved line is looked up by the selected assay, not taken from the sender.
            PeakTempVerLine line = this.CurrentPeakTempVerLine;
            if (line == null)
            {
                return;
            }
            // Only the line's displayed position changes here; nothing is written until the drag
            // ends.
            line.setPosition(value);
        }
        /// <summary>
        /// Stores the dragged threshold in the selected assay's melt result, reruns the
        /// melt-threshold step of the analysis service, then raises OnMeltThresholdChanged. A wait
        /// indicator stays up for the whole step, including early returns.
        /// </summary>
        private void line_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The using block also closes the wait indicator on the early returns below.
            using (ProcessWaiting.Start(Application.Current.MainWindow, true))
            {
                PeakTempVerLine pl = this.CurrentPeakTempVerLine;
                if (pl == null)
                {
                    return;
                }
                // The line's current Y is the threshold in derivative units.
                double newValue = pl.CurrentPosition.Y;

                // Update settings.
                Qualero.LineGene.Models.MeltResult meltResult = experimentViewModel.Experiment.Analysis.Result.MeltResult;
                Qualero.LineGene.Models.MeltAssayResult r = this.SelectedAssayResults;
                if (r == null)
                {
                    return;
                }
                // Stored on the result object that the analysis service reads.
                r.PeakThreshold = newValue;

                // Runs before the event is raised, so listeners see the recalculated result.
                ServiceHelper.GetAnalysisService().ExcuteForMeltThresholdChanged(experimentViewModel.Experiment);
                // The event fires only after a successful write; a missing line or result returns
                // before it.
                if (OnMeltThresholdChanged != null)
                {
                    OnMeltThresholdChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Smallest derivative value over all well results of the selected assay, or -1 with no
        /// assay.
        /// </summary>
        private double getCurrentMinTemp()
        {
            if (SelecteAssay != null)
            {
                List<MeltAssayResult> result = this.MeltResult.AssayResults.Where(ar => ar.DetectorName == SelecteAssay.Detector.Name && ar.ChannelIndex == SelecteAssay.ChannelIndex).ToList();
                // Every derivative value of every matching well result is scanned.
                return result.SelectMany(r => r.WcResults).SelectMany(r => r.Derivatives).Min();
            }
            else
                return -1;
        }

        /// <summary>
        /// Largest derivative value over the selected assay's well results, or -1 with no assay.
        /// Used as the upper drag limit of the threshold line.
        /// </summary>
        private double getCurrentMaxTemp()
        {
            if (SelecteAssay != null)
            {
                List<MeltAssayResult> result = this.MeltResult.AssayResults.Where(ar => ar.DetectorName == SelecteAssay.Detector.Name && ar.ChannelIndex == SelecteAssay.ChannelIndex).ToList();
                return result.SelectMany(r => r.WcResults).SelectMany(r => r.Derivatives).Max();
            }
            else
                return -1;
        }

        /// <summary>
        /// Hidden Mouse thumb control
        /// </summary>
        private void hiddenThumbs()
        {
            foreach (PeakTempVerLine line in PeakTempVerLineList)
            {
                line.SetVisibility(false);
            }
        }

        /// <summary>
        /// Only the selected assay's threshold line can be shown, and only when
        /// CalculateConfig.IsZhishan is set. All other lines are hidden.
        /// </summary>
        private void showHiddenThumbs()
        {
            // With no assay selected every line is hidden.
            if (SelecteAssay == null)
            {
                hiddenThumbs();
                return;
            }
            foreach (PeakTempVerLine line in PeakTempVerLineList)
            {
                // A line belongs to the selection when both channel index and detector name match.
                if ((SelecteAssay.ChannelIndex == line.OwerMeltAssayResult.ChannelIndex && SelecteAssay.Detector.Name == line.OwerMeltAssayResult.DetectorName))
                {
                    // Even the matching line stays hidden unless that configuration flag is set.
                    if (CalculateConfig.IsZhishan)
                        line.SetVisibility(true);
                    else
                        line.SetVisibility(false);
                }
                else
                {
                    line.SetVisibility(false);
                }
            }
        }
        #endregion
        /// <summary>
        /// 创建差异图
        /// </summary>
        private void createDifferenceGraph()
        {
            Qualero.LineGene.Models.Experiment item = experimentViewModel.Experiment;
            Qualero.LineGene.Models.HRMResult result = item.Analysis.Result.HRMResult;
            // Without an HRM result the difference plot keeps whatever it shows.
            if (result == null) return;

            // The caller has already taken the old difference curves off the plot; this resets
            // their models.
            this.diffGraphFlrViewModelList.Clear();

            Action<ChartPlotter> createHRMGraphAction = (plotter) =>
            {
                foreach (HRMWcResult hr in result.AssayResults.SelectMany(x => x.HRMWcResults))
                {
                    Color lineColor;
                    if (cmbGraphColor.SelectedIndex == 2)
                        lineColor = getGenotypeLineColor(hr.Genotype);
                    else
                        lineColor = getLineColor(hr.WellIndex, hr.ChannelIndex);

                    // Only wells that have difference data get a curve.
                    if (hr.DifferenceData != null)
                    {
                        Point[] points = hr.DifferenceData.Select((dif, index) => new Point(hr.TempData[index], dif)).ToArray();
                        RawDataSource rds = new RawDataSource(points);
                        LineGraph lg = plotter.AddLineGraph(rds, lineColor, 1.0);
                        lg.ZIndex = 1;
                        FlrGraphModel dif = createFlrGraphModel_HRM(lg, hr, 3);
                        if (dif != null) dif.Genotype = hr.Genotype;
                        if (dif != null) diffGraphFlrViewModelList.Add(dif);
                    }
                }
            };

            // Draws on the difference plot only, then fits all four plots.
            createHRMGraphAction(this.plotterDif);
            FitToView();
        }

        /// <summary>
        /// 视图区区域改变时处理Thumb
        /// </summary>
        void Viewport_PropertyChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            //层次区域更新时同步垂直线到对应位置
            if (plotterDer.IsManualFitting)
                return;
            // Acts only on changes of the visible rectangle, and not during a manual fit.
            if (e.PropertyName == "Visible")
            {
                Viewport2D vp = sender as Viewport2D;
                foreach (PeakTempVerLine line in PeakTempVerLineList)
                {
                    // Each line keeps its threshold Y and moves to the visible left edge, so its
                    // handle stays in view while panning or zooming.
                    line.setPosition(new Point(vp.Visible.Left, line.CurrentPosition.Y));
                }
            }
        }
        
        /// <summary>
        /// Index 0 selects well colours, 1 detector colours and any other index genotype colours.
        /// The setter updates the models; the curve strokes follow the index read at the next
        /// rebuild.
        /// </summary>
        private void cmbGraphColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbGraphColor.SelectedIndex == 0)
            {
                GraphColorDisplayType = GraphColorDisplayType.WellColor;
            }
            else if (cmbGraphColor.SelectedIndex == 1)
            {
                GraphColorDisplayType = GraphColorDisplayType.DetectorColor;
            }
            else
            {
                GraphColorDisplayType = GraphColorDisplayType.GenotypeColor;
            }
        }

        /// <summary>
        /// Makes the chosen well the HRM reference, reruns the pre- and post-melt region step, and
        /// redraws the difference curves from the new result. The filter then runs in every case.
        /// </summary>
        private void cmbDif_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when the list is replaced or empty; then only the filter runs.
            if (cmbDif.SelectedValue != null)
            {
                // The reference well is part of the analysis setting: a result that was up to date stays so.
                bool settingChanged = experimentViewModel.AnalysisSettingInfoModel.IsSettingChanged();
                // SelectedValuePath is Value, so SelectedValue is the Well itself.
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.ReferenceWellIndex = ((Qualero.LineGene.Models.Well)cmbDif.SelectedValue).WellIndex;
                // Recalculates with the new reference before the difference curves are rebuilt.
                ServiceHelper.GetAnalysisService().ExcuteForPrePostMeltRegionChanged(ExperimentViewModel.Experiment);
                if (!settingChanged) experimentViewModel.AnalysisSettingInfoModel.AcceptAnalysis();
                // Old difference curves come off first, then new ones are drawn from the
                // recalculated data.
                clearDiffChildrenLine();
                createDifferenceGraph();
            }
            // Applies the target and well filter to the new curves, refits and redraws the covers.
            ShowHiddenGraphs();
        }

        /// <summary>
        /// Fills the reference-well combo with every well that has a SampleId, keyed by name,
        /// without selecting an entry. ShowDifRefer later replaces this list with its own.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Dictionary<string, Qualero.LineGene.Models.Well> source = new Dictionary<string, Qualero.LineGene.Models.Well>();
            // Wells are chosen by SampleId here, not by having tasks as in ShowDifRefer.
            IEnumerable<Qualero.LineGene.Models.Well> wells = experimentViewModel.Experiment.Plate.Wells.Where(well => well.SampleId != null);

            foreach (Qualero.LineGene.Models.Well element in wells)
            {
                source.Add(element.Name, element);
            }            
            // Same binding as ShowDifRefer: names shown, Well objects as values.
            cmbDif.DisplayMemberPath = "Key";
            cmbDif.SelectedValuePath = "Value";
            cmbDif.ItemsSource = source;
        }

        #region Update Window Put the ViewModle into windows ；forExporting
        /// <summary>
        /// Assigning a view model feeds the target control, stores the model, creates the
        /// minimum-intensity menu helper on the first assignment only, and rebuilds all curves.
        /// </summary>
        public ExperimentViewModel ExperimentViewModel
        {
            get
            {
                return experimentViewModel;
            }
            set
            {
                // The target control gets the experiment before the rebuild, so its selection data
                // refer to the new experiment.
                ctrlTarget.Experiment = value.Experiment;
                experimentViewModel = value;
                // The helper is tied to the intensity plot and the first experiment; later
                // assignments keep it.
                if (menuHelper == null)
                {
                    menuHelper = new MenuPlotMinIntensityHelper(value.Experiment, plotterFlr, MenuPlotMinIntensityKind.FlrOnly);
                    menuHelper.SetAdjustPoint += menuHelper_SetAdjustPoint;
                }
                // Full rebuild of curves, thumbs and covers.
                updateUserInterface();
            }
        }
        #endregion

        /// <summary>
        /// Get the min Temp of the graph
        /// </summary>
        /// <returns></returns>
        private double getMinTemp()
        {

            var result = this.MeltResult.AssayResults;
            // The first well result found gives the left drag limit for thumbs One and Five, for
            // every assay.
            return result.SelectMany(r => r.WcResults).ElementAt(0).StartTemp;

        }

        /// <summary>
        /// Get the max Temp of the graph
        /// </summary>
        /// <returns></returns>
        private double getMaxTemp()
        {
            var result = this.MeltResult.AssayResults;
            // The first well result found gives the right drag limit for thumbs Four and Eight.
            return result.SelectMany(r => r.WcResults).ElementAt(0).EndTemp;
        }
        
        #region 根据极值限制菜单界面上的移动感应只能在最左和最右之间
        /// <summary>
        /// Drags the pre-melt start on the intensity plot. The new value is the mouse X rounded to
        /// 3 decimals, kept at least 0.2 below the pre-melt stop and not below the first curve's
        /// start temperature. It is written to the matching HRM setting and mirrored to thumb Five.
        /// </summary>
        private void thumb_DragDeltaOne(object sender, DragDeltaEventArgs e)
        {
            // Lower limit: the start temperature of the first well result.
            double min = getMinTemp();
            Point pos = Mouse.GetPosition(plotterFlr.Viewport);

            // The mouse is read directly rather than from the drag offset, so the thumb jumps to
            // the pointer's temperature.
            xValueOne = plotterFlr.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueOne;
            // Rounded to 3 decimals, the same precision showThumbs applies to stored settings.
            xValueOne = Math.Round(xValueOne, 3);

            // Adjust to the right
            if (xValueOne >= xValueTwo - LineSpaceLength)
            {
                xValueOne = xValueTwo - LineSpaceLength;
            }
            // Adjust to the left
            if (xValueOne <= min)
            {
                xValueOne = min;
            }
            // The upper clamp is applied before the lower one, so the start temperature wins when
            // both conflict. For example, with the stop at 70.0 and min 60, a pointer at 69.9
            // gives 69.8 and a pointer at 55 gives 60.
            txtPreMeltStartFlr.Text = Math.Round(xValueOne, 3).ToString();
            // With no selection yet, the first HRM assay setting receives the value and its Used
            // flag is cleared.
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStart = xValueOne;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                // A detector-list selection also writes to the first setting; a single detector
                // writes to the setting of its first assay's dye; an assay writes to its own
                // setting.
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStart = xValueOne;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    // Detector and dye must match a setting, since result[0] is read without a
                    // count check.
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PreMeltStart = xValueOne;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PreMeltStart = xValueOne;
                    result[0].Used = false;

                }
            }
            // Thumb Five on the derivative plot takes the same temperature, with the Y of thumb
            // One.
            containerThumbParentOne.Position = new Point(xValueOne, containerThumbParentOne.Position.Y);
            containerThumbParentFive.Position = new Point(xValueOne, containerThumbParentOne.Position.Y);
            xValueFive = xValueOne;
            txtPreMeltStartDer.Text = Math.Round(xValueOne, 3).ToString();
            // Only the intensity plot's pre-melt cover is redrawn here; the derivative cover
            // follows on its next redraw.
            this.CreatePreMeltFlrCover();

        }


        /// <summary>
        /// Drags the pre-melt stop on the intensity plot. It stays at least 0.2 above the pre-melt
        /// start and at least 0.5 below the post-melt start, and is mirrored to thumb Six.
        /// </summary>
        private void thumb_DragDeltaTwo(object sender, DragDeltaEventArgs e)
        {
            Point pos = Mouse.GetPosition(plotterFlr.Viewport);
            xValueTwo = plotterFlr.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueTwo;
            xValueTwo = Math.Round(xValueTwo, 3);

            // The upper clamp runs last and wins. For example, with start 60 and post-melt start
            // 75, a pointer at 80 gives 74.5 and a pointer at 60.1 gives 60.2.
            if (xValueTwo <= xValueOne + LineSpaceLength)
            {
                xValueTwo = xValueOne + LineSpaceLength;
            }
            // The 0.5 gap keeps the pre-melt and post-melt regions apart.
            if (xValueTwo >= xValueThree - 0.5)
            {
                xValueTwo = xValueThree - 0.5;
            }

            txtPreMeltStopFlr.Text = Math.Round(xValueTwo, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStop = xValueTwo;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStop = xValueTwo;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PreMeltStop = xValueTwo;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PreMeltStop = xValueTwo;
                    result[0].Used = false;

                }
            }
            // Thumb Six takes the same temperature, with the Y of thumb One.
            containerThumbParentTwo.Position = new Point(xValueTwo, containerThumbParentTwo.Position.Y);
            containerThumbParentSix.Position = new Point(xValueTwo, containerThumbParentOne.Position.Y);
            xValueSix = xValueTwo;
            txtPreMeltStopDer.Text = Math.Round(xValueTwo, 3).ToString();
            this.CreatePreMeltFlrCover();
        }

        /// <summary>
        /// Drags the post-melt start on the intensity plot. It stays at least 0.2 below the
        /// post-melt stop and at least 0.5 above the pre-melt stop, and is mirrored to thumb Seven.
        /// </summary>
        private void thumb_DragDeltaThree(object sender, DragDeltaEventArgs e)
        {
            Point pos = Mouse.GetPosition(plotterFlr.Viewport);
            xValueThree = plotterFlr.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueThree;
            xValueThree = Math.Round(xValueThree, 3);
            // Adjust to the right
            if (xValueThree >= xValueFour - LineSpaceLength)
            {
                // The lower clamp below runs last and wins. For example, with the pre-melt stop at
                // 74 and the post-melt stop at 90, a pointer at 73 gives 74.5.
                xValueThree = xValueFour - LineSpaceLength;

            }
            // Adjust to the left
            if (xValueThree <= xValueTwo + 0.5)
            {
                xValueThree = xValueTwo + 0.5;
            }
            txtPostMeltStartFlr.Text = Math.Round(xValueThree, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStart = xValueThree;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStart = xValueThree;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PostMeltStart = xValueThree;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PostMeltStart = xValueThree;
                    result[0].Used = false;

                }
            }
            containerThumbParentThree.Position = new Point(xValueThree, containerThumbParentThree.Position.Y);
            containerThumbParentSeven.Position = new Point(xValueThree, containerThumbParentOne.Position.Y);
            xValueSeven = xValueThree;
            txtPostMeltStartDer.Text = Math.Round(xValueThree, 3).ToString();
            this.CreatePostMeltFlrCover();
        }

        /// <summary>
        /// Drags the post-melt stop on the intensity plot. It stays at least 0.2 above the
        /// post-melt start and not above the first curve's end temperature, and is mirrored to
        /// thumb Eight.
        /// </summary>
        private void thumb_DragDeltaFour(object sender, DragDeltaEventArgs e)
        {
            // Upper limit: the end temperature of the first well result.
            double max = getMaxTemp();
            Point pos = Mouse.GetPosition(plotterFlr.Viewport);
            xValueFour = plotterFlr.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueFour;
            xValueFour = Math.Round(xValueFour, 3);
            // Adjust to the right
            if (xValueFour <= xValueThree + LineSpaceLength)
            {
                xValueFour = xValueThree + LineSpaceLength;
            }
            // Adjust to the left
            if (xValueFour >= max)
            {
                xValueFour = max;
            }
            txtPostMeltStopFlr.Text = Math.Round(xValueFour, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStop = xValueFour;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStop = xValueFour;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PostMeltStop = xValueFour;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PostMeltStop = xValueFour;
                    result[0].Used = false;

                }
            }
            containerThumbParentFour.Position = new Point(xValueFour, containerThumbParentFour.Position.Y);
            containerThumbParentEight.Position = new Point(xValueFour, containerThumbParentOne.Position.Y);
            xValueEight = xValueFour;
            txtPostMeltStopDer.Text = Math.Round(xValueFour, 3).ToString();
            this.CreatePostMeltFlrCover();
        }

        /// <summary>
        /// Same as thumb_DragDeltaOne on the derivative plot. It bounds the pre-melt start by the
        /// first start temperature and by thumb Six minus 0.2, writes the same setting fields, and
        /// mirrors the value to thumb One.
        /// </summary>
        private void thumb_DragDeltaFive(object sender, DragDeltaEventArgs e)
        {
            // The mouse is read on the derivative plot, whose X axis is also temperature.
            double min = getMinTemp();
            Point pos = Mouse.GetPosition(plotterDer.Viewport);
            xValueFive = plotterDer.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueFive;
            xValueFive = Math.Round(xValueFive, 3);

            if (xValueFive >= xValueSix - LineSpaceLength)
            {
                xValueFive = xValueSix - LineSpaceLength;
            }
            if (xValueFive <= min)
            {
                xValueFive = min;
            }
            txtPreMeltStartDer.Text = Math.Round(xValueFive, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStart = xValueFive;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStart = xValueFive;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PreMeltStart = xValueFive;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PreMeltStart = xValueFive;
                    result[0].Used = false;

                }
            }
            containerThumbParentFive.Position = new Point(xValueFive, containerThumbParentFive.Position.Y);
            containerThumbParentOne.Position = new Point(xValueFive, containerThumbParentOne.Position.Y);
            // Keeps thumb One's clamp limits in step with the bound just set here.
            xValueOne = xValueFive;
            txtPreMeltStartFlr.Text = Math.Round(xValueFive, 3).ToString();
            this.CreatePreMeltDerCover();
        }

        /// <summary>
        /// Same as thumb_DragDeltaTwo on the derivative plot: at least 0.2 above thumb Five and at
        /// least 0.5 below thumb Seven, mirrored to thumb Two.
        /// </summary>
        private void thumb_DragDeltaSix(object sender, DragDeltaEventArgs e)
        {
            Point pos = Mouse.GetPosition(plotterDer.Viewport);
            xValueSix = plotterDer.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueSix;
            xValueSix = Math.Round(xValueSix, 3);
            // Adjust to the right
            if (xValueSix <= xValueFive + LineSpaceLength)
            {
                xValueSix = xValueFive + LineSpaceLength;
            }
            // Applied last, so the 0.5 gap to the post-melt start wins over the 0.2 gap to the
            // pre-melt start.
            if (xValueSix >= xValueSeven - 0.5)
            {
                xValueSix = xValueSeven - 0.5;
            }

            txtPreMeltStopDer.Text = Math.Round(xValueSix, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStop = xValueSix;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PreMeltStop = xValueSix;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PreMeltStop = xValueSix;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PreMeltStop = xValueSix;
                    result[0].Used = false;

                }
            }
            containerThumbParentSix.Position = new Point(xValueSix, containerThumbParentSix.Position.Y);
            containerThumbParentTwo.Position = new Point(xValueSix, containerThumbParentOne.Position.Y);
            xValueTwo = xValueSix;
            txtPreMeltStopFlr.Text = Math.Round(xValueSix, 3).ToString();
            this.CreatePreMeltDerCover();
        }

        /// <summary>
        /// Same as thumb_DragDeltaThree on the derivative plot: at least 0.2 below thumb Eight and
        /// at least 0.5 above thumb Six, mirrored to thumb Three.
        /// </summary>
        private void thumb_DragDeltaSeven(object sender, DragDeltaEventArgs e)
        {
            Point pos = Mouse.GetPosition(plotterDer.Viewport);
            xValueSeven = plotterDer.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueSeven;
            // Adjust to the right
            xValueSeven = Math.Round(xValueSeven, 3);
            // The lower clamp that follows runs last and wins when the two limits conflict.
            if (xValueSeven >= xValueEight - LineSpaceLength)
            {
                xValueSeven = xValueEight - LineSpaceLength;

            }
            // Adjust to the left
            if (xValueSeven <= xValueSix + 0.5)
            {
                xValueSeven = xValueSix + 0.5;
            }
            txtPostMeltStartDer.Text = Math.Round(xValueSeven, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStart = xValueSeven;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStart = xValueSeven;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PostMeltStart = xValueSeven;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PostMeltStart = xValueSeven;
                    result[0].Used = false;

                }
            }

            containerThumbParentSeven.Position = new Point(xValueSeven, containerThumbParentSeven.Position.Y);
            containerThumbParentThree.Position = new Point(xValueSeven, containerThumbParentOne.Position.Y);
            xValueThree = xValueSeven;
            txtPostMeltStartFlr.Text = Math.Round(xValueSeven, 3).ToString();
            this.CreatePostMeltDerCover();
        }

        /// <summary>
        /// Same as thumb_DragDeltaFour on the derivative plot: at least 0.2 above thumb Seven and
        /// not above the first curve's end temperature, mirrored to thumb Four.
        /// </summary>
        private void thumb_DragDeltaEight(object sender, DragDeltaEventArgs e)
        {
            double max = getMaxTemp();
            Point pos = Mouse.GetPosition(plotterDer.Viewport);
            xValueEight = plotterDer.Viewport.Transform.ScreenToData(pos).X;
            double temp = xValueEight;

            // Adjust to the right
            xValueEight = Math.Round(xValueEight, 3);

            // The end-temperature clamp that follows runs last and wins.
            if (xValueEight <= xValueSeven + LineSpaceLength)
            {
                xValueEight = xValueSeven + LineSpaceLength;
            }
            // Adjust to the left
            if (xValueEight >= max)
            {
                xValueEight = max;
            }

            txtPostMeltStopDer.Text = Math.Round(xValueEight, 3).ToString();
            if (items == null)
            {
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStop = xValueEight;
                experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
            }
            else
            {
                if (items.Detectors != null)
                {
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).PostMeltStop = xValueEight;
                    experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.ElementAt(0).Used = false;
                }

                else if (items.Detector != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Detector.Name && ar.Assay.DyeName == items.Detector.Assays[0].DyeName).ToList();
                    result[0].PostMeltStop = xValueEight;
                    result[0].Used = false;

                }
                else if (items.Assay != null)
                {
                    List<HRMAssayAnalysisSetting> result = experimentViewModel.Experiment.Analysis.Setting.HRMSetting.HRMAssaySettings.Where(ar => ar.DetectorName == items.Assay.Detector.Name && ar.Assay.DyeName == items.Assay.DyeName).ToList();
                    result[0].PostMeltStop = xValueEight;
                    result[0].Used = false;

                }
            }
            containerThumbParentEight.Position = new Point(xValueEight, containerThumbParentEight.Position.Y);
            containerThumbParentFour.Position = new Point(xValueEight, containerThumbParentOne.Position.Y);
            xValueFour = xValueEight;
            txtPostMeltStopFlr.Text = Math.Round(xValueEight, 3).ToString();
            this.CreatePostMeltDerCover();
        }
        #endregion

        #region  获取mouse的position/根据鼠标位置获取对应图表数据
        /// <summary>
        /// Y of the mouse pointer in data units on the plot selected by type.
        /// </summary>
        private double getCurrentY(int type)
        {
            Point point = getmousePosInData(type);
            double dy = point.Y;
            return dy;
        }

        /// <summary>
        /// Y where the given point list crosses currentX, as GraphHelper.GetYCrossValue computes
        /// it.
        /// </summary>
        private double getCurrentY(int type, List<Point> pointList, double currentX)
        {
            try
            {
                return GraphHelper.GetYCrossValue(pointList, currentX);
            }
            catch
            {
                // Any exception from the crossing lookup falls back to the mouse Y on that plot.
                return getCurrentY(type);
            }
        }

        /// <summary>
        /// Converts the mouse position over one plot's viewport into data units. Type 0 is
        /// intensity, 1 derivative, 2 aligned, and any other value the difference plot.
        /// </summary>
        private Point getmousePosInData(int type)
        {
            Point pos;
            CoordinateTransform tran;
            if (type == 0)
            {
                pos = Mouse.GetPosition(plotterFlr.Viewport);
                tran = plotterFlr.Viewport.Transform;
            }
            else if (type == 1)
            {
                pos = Mouse.GetPosition(plotterDer.Viewport);
                tran = plotterDer.Viewport.Transform;
            }
            else if (type == 2)
            {
                pos = Mouse.GetPosition(plotterAli.Viewport);
                tran = plotterAli.Viewport.Transform;
            }
            else
            {
                // Unknown types, not only 3, land on the difference plot.
                pos = Mouse.GetPosition(plotterDif.Viewport);
                tran = plotterDif.Viewport.Transform;
            }
            // The transform of the same plot is used, so the point is in that plot's temperature
            // and Y units.
            Point pointInData = tran.ScreenToData(pos);
            return pointInData;
        }
        #endregion

        /// <summary>
        /// Formats a value with a precision suited to the range max - min. The default is G3, F0
        /// applies for ranges strictly between 1000 and 1000000, and small ranges get more
        /// significant digits.
        /// </summary>
        private String getRoundedValue(double min, double max,double value)
        {
            double temp = value;
            int diffLog = getDifferenceLog(min, max);
            string fMat = "G3";
            double diff = Math.Abs(max - min);
            // For example, min 0 and max 5000 give F0, so 1234.6 prints as "1235".
            if (1000 < diff && diff < 1000000)
            {
                fMat = "F0";
            }
            // This test runs last. For example, a range of 0.01 has a natural log of about -4.6,
            // truncated to -4, giving G6, so 0.0123456 prints as "0.0123456".
            if (diffLog < 0) fMat = "G" + (-diffLog + 2).ToString();
            return temp.ToString(fMat);
        }

        /// <summary>
        /// Natural log of the range, truncated toward zero. For example, a range of 0.5 gives
        /// -0.69, which becomes 0, and a range of 50 gives 3.9, which becomes 3.
        /// </summary>
        int getDifferenceLog(double min, double max)
        {
            return (int)Math.Log(Math.Abs(max - min));
        }

        /// <summary>
        /// Shows the wait cursor when a tab press leads away from the derivative tab.
        /// TabControl_SelectionChanged restores the arrow.
        /// </summary>
        private void TabItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.tcGraph.SelectedIndex != 1)
            {
                Application.Current.MainWindow.Cursor = Cursors.Wait;
                // Lets the dispatcher process pending work so the wait cursor appears before the
                // tab switch starts.
                DispatcherHelper.DoEvents();
            }
        }

        /// <summary>
        /// Shows StkDif; the plot tab handlers below collapse it.
        /// </summary>
        private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.StkDif.Visibility = Visibility.Visible;
        }

        private void TabItem_PlotMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.StkDif.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Draws the red pre-melt bar on the intensity plot at 80 percent of the visible Y range,
        /// with an arrowhead at each end. It also sizes and places thumbs One and Two. Nothing
        /// happens while no selection exists.
        /// </summary>
        private void CreatePreMeltFlrCover()
        {
            if (items != null)
            {
                // An InvalidOperationException stops the drawing at that point, and whatever was
                // already replaced stays.
                try
                {
                    // A visible height under 10 pulls the transparent adjust line's top to 10, so
                    // the next fit spans at least that much.
                    if (this.plotterFlr.Viewport.Visible.Size.Height < MIN_HEIGHT)
                    {
                        setAdjustPointForHRM();
                    }
                    // The bar's source is rebuilt from the current thumb X positions on every
                    // call.
                    this.dataSourcePreMeltRegionFlr = null;

                    CoordinateTransform ct;
                    Point point = new Point(0, 0);
                    // Viewport height in screen pixels, used for the thumb length.
                    double height = this.plotterFlr.Viewport.ActualHeight;
                    double Top = this.plotterFlr.Viewport.Visible.Top;
                    double Bottom = this.plotterFlr.Viewport.Visible.Bottom;
                    ct = this.plotterFlr.Viewport.Transform;
                    // Fraction of the visible Y range at which the bar is drawn.
                    double i = 0.8;

                    // newCordy = Top + 0.8 × (Bottom - Top). For example, Top 0 and Bottom 1000
                    // give 800, before the 5-pixel shift below.
                    double newCordy = (Bottom - Top) * i + Top;
                    Point midPoint = ct.DataToScreen(new Point(0, newCordy));
                    // The shift is applied in screen space and converted back, so the offset is
                    // the same in pixels at any zoom.
                    midPoint.Y = midPoint.Y + CONVER_Y_ADDITION;    //延长一小段                
                    newCordy = ct.ScreenToData(midPoint).Y;

                    // Both thumbs are anchored at the visible Top, so a pan or zoom re-anchors
                    // them on the next redraw.
                    containerThumbParentOne.Position = new Point(this.containerThumbParentOne.Position.X, Top);
                    containerThumbParentTwo.Position = new Point(this.containerThumbParentTwo.Position.X, Top);
                    // Thumb length is 1.6 times the viewport height; for example, 300 px gives 480
                    // px.
                    this.thumbPreMeltStartFlr.Height = height * i * 2;
                    this.thumbPreMeltStopFlr.Height = height * i * 2;

                    // The container also holds the value label, plus 1 px.
                    containerThumbParentOne.Height = thumbPreMeltStartFlr.Height + this.txtPreMeltStartFlr.ActualHeight + 1;
                    containerThumbParentTwo.Height = thumbPreMeltStartFlr.Height + this.txtPreMeltStartFlr.ActualHeight + 1;
                    // The bar spans from the start thumb's temperature to the stop thumb's at the
                    // shifted height.
                    Point leftPoint = new Point(containerThumbParentOne.Position.X, newCordy);
                    Point rightPoint = new Point(containerThumbParentTwo.Position.X, newCordy);
                    Point[] pointsAll = new Point[] { leftPoint, rightPoint };
                    this.dataSourcePreMeltRegionFlr = new RawDataSource(pointsAll);
                    this.plotterFlr.Children.Remove(preMeltFlrCover);
                    // The previous bar is removed first, so each redraw leaves exactly one.
                    this.preMeltFlrCover = this.plotterFlr.AddLineGraph(this.dataSourcePreMeltRegionFlr, Colors.Red, 2, "preMeltFlrCover");

                    // The thumb anchors give the bar ends their screen X.
                    Point topLeft = this.containerThumbParentOne.Position;
                    Point topRight = this.containerThumbParentTwo.Position;

                    Point dataLeftPoint = ct.DataToScreen(topLeft);
                    Point dataRightPoint = ct.DataToScreen(topRight);


                    Point dataNewLeftMid = ct.DataToScreen(new Point(0, newCordy));
                    // The left arrowhead is two strokes from 6 px inside the left end, 5 px above
                    // and below, meeting at the end point. The right one mirrors it, so the bar
                    // reads as a double arrow between the thumbs.
                    Point dataPoint = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));
                    RawDataSource ret1 = new RawDataSource(new Point[] { dataPoint, leftPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrOne);
                    this.PreMeltFlrOne = plotterFlr.AddLineGraph(ret1, Colors.Red, 2);

                    // Lower stroke of the left arrowhead.
                    Point dataPoint1 = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    RawDataSource ret2 = new RawDataSource(new Point[] { dataPoint1, leftPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrTwo);
                    this.PreMeltFlrTwo = plotterFlr.AddLineGraph(ret2, Colors.Red, 2);

                    // Strokes of the right arrowhead start 6 px inside the right end.
                    Point dataPoint2 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    RawDataSource ret3 = new RawDataSource(new Point[] { dataPoint2, rightPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrThree);
                    this.PreMeltFlrThree = plotterFlr.AddLineGraph(ret3, Colors.Red, 2);

                    Point dataPoint3 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));
                    RawDataSource ret4 = new RawDataSource(new Point[] { dataPoint3, rightPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrFour);
                    this.PreMeltFlrFour = plotterFlr.AddLineGraph(ret4, Colors.Red, 2);

                    // Bar and arrowheads show only for an assay selection; detector selections
                    // draw them collapsed.
                    if (items != null && items.Assay != null)
                    {
                        preMeltFlrCover.Visibility = Visibility.Visible;
                        PreMeltFlrOne.Visibility = Visibility.Visible;
                        PreMeltFlrTwo.Visibility = Visibility.Visible;
                        PreMeltFlrThree.Visibility = Visibility.Visible;
                        PreMeltFlrFour.Visibility = Visibility.Visible;

                    }
                    else
                    {
                        preMeltFlrCover.Visibility = Visibility.Collapsed;
                        preMeltFlrCover.Visibility = Visibility.Collapsed;
                        PreMeltFlrOne.Visibility = Visibility.Collapsed;
                        PreMeltFlrTwo.Visibility = Visibility.Collapsed;
                        PreMeltFlrThree.Visibility = Visibility.Collapsed;
                        PreMeltFlrFour.Visibility = Visibility.Collapsed;

                    }
                }
                catch (InvalidOperationException)
                {

                }
            }
        }

        /// <summary>
        /// Same as CreatePreMeltFlrCover for the blue post-melt bar between thumbs Three and Four,
        /// using arrowhead fields Five to Eight.
        /// </summary>
        private void CreatePostMeltFlrCover()
        {
            if (items != null)
            {
                try
                {
                    // Same minimum-height rule as the pre-melt bar.
                    if (this.plotterFlr.Viewport.Visible.Size.Height < MIN_HEIGHT)
                    {
                        setAdjustPointForHRM();
                    }
                    this.dataSourcePostMeltRegionFlr = null;

                    CoordinateTransform ct;
                    Point point = new Point(0, 0);
                    double height = this.plotterFlr.Viewport.ActualHeight;
                    double Top = this.plotterFlr.Viewport.Visible.Top;
                    double Bottom = this.plotterFlr.Viewport.Visible.Bottom;
                    ct = this.plotterFlr.Viewport.Transform;
                    double i = 0.8;


                    double newCordy = (Bottom - Top) * i + Top;
                    Point midPoint = ct.DataToScreen(new Point(0, newCordy));
                    midPoint.Y = midPoint.Y + CONVER_Y_ADDITION;    //延长一小段                
                    newCordy = ct.ScreenToData(midPoint).Y;

                    // Thumbs Three and Four are anchored at the visible Top.
                    containerThumbParentThree.Position = new Point(this.containerThumbParentThree.Position.X, Top);
                    containerThumbParentFour.Position = new Point(this.containerThumbParentFour.Position.X, Top);
                    this.thumbPostMeltStartFlr.Height = height * i * 2;
                    this.thumbPostMeltStopFlr.Height = height * i * 2;

                    containerThumbParentThree.Height = thumbPostMeltStartFlr.Height + this.txtPostMeltStartFlr.ActualHeight + 1;
                    containerThumbParentFour.Height = thumbPostMeltStartFlr.Height + this.txtPostMeltStopFlr.ActualHeight + 1;
                    Point leftPoint = new Point(containerThumbParentThree.Position.X, newCordy);
                    Point rightPoint = new Point(containerThumbParentFour.Position.X, newCordy);
                    Point[] pointsAll = new Point[] { leftPoint, rightPoint };
                    this.dataSourcePostMeltRegionFlr = new RawDataSource(pointsAll);
                    this.plotterFlr.Children.Remove(postMeltFlrCover);
                    // Blue marks the post-melt region; only one bar exists at a time.
                    this.postMeltFlrCover = this.plotterFlr.AddLineGraph(this.dataSourcePostMeltRegionFlr, Colors.Blue, 2, "postMeltFlrCover");

                    Point topLeft = this.containerThumbParentThree.Position;
                    Point topRight = this.containerThumbParentFour.Position;

                    Point dataLeftPoint = ct.DataToScreen(topLeft);
                    Point dataRightPoint = ct.DataToScreen(topRight);

                    Point dataNewLeftMid = ct.DataToScreen(new Point(0, newCordy));
                    // Arrowhead strokes follow the same 6 px and 5 px geometry as the pre-melt
                    // bar.
                    Point dataPoint = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));
                    RawDataSource ret1 = new RawDataSource(new Point[] { dataPoint, leftPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrFive);
                    this.PreMeltFlrFive = plotterFlr.AddLineGraph(ret1, Colors.Blue, 2);

                    Point dataPoint1 = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    RawDataSource ret2 = new RawDataSource(new Point[] { dataPoint1, leftPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrSix);
                    this.PreMeltFlrSix = plotterFlr.AddLineGraph(ret2, Colors.Blue, 2);

                    Point dataPoint2 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    RawDataSource ret3 = new RawDataSource(new Point[] { dataPoint2, rightPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrSeven);
                    this.PreMeltFlrSeven = plotterFlr.AddLineGraph(ret3, Colors.Blue, 2);

                    Point dataPoint3 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));
                    RawDataSource ret4 = new RawDataSource(new Point[] { dataPoint3, rightPoint });
                    this.plotterFlr.Children.Remove(PreMeltFlrEight);
                    this.PreMeltFlrEight = plotterFlr.AddLineGraph(ret4, Colors.Blue, 2);
                    // The bar's ZIndex becomes its position among the plot's children.
                    int a = this.plotterFlr.Children.IndexOf(postMeltFlrCover);
                    this.postMeltFlrCover.ZIndex = a;
                    // Shown only for an assay selection.
                    if (items != null && items.Assay != null)
                    {
                        postMeltFlrCover.Visibility = Visibility.Visible;
                        PreMeltFlrFive.Visibility = Visibility.Visible;
                        PreMeltFlrSix.Visibility = Visibility.Visible;
                        PreMeltFlrSeven.Visibility = Visibility.Visible;
                        PreMeltFlrEight.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        postMeltFlrCover.Visibility = Visibility.Collapsed;
                        PreMeltFlrFive.Visibility = Visibility.Collapsed;
                        PreMeltFlrSix.Visibility = Visibility.Collapsed;
                        PreMeltFlrSeven.Visibility = Visibility.Collapsed;
                        PreMeltFlrEight.Visibility = Visibility.Collapsed;
                    }
                }
                catch (InvalidOperationException)
                {

                }
            }
        }

        /// <summary>
        /// Draws the red pre-melt bar and arrowheads on the derivative plot between thumbs Five and
        /// Six, with the same 80 percent height and pixel offsets as the intensity plot.
        /// </summary>
        private void CreatePreMeltDerCover()
        {
            if (items != null)
            {
                try
                {

                    this.dataSourcePreMeltRegionDer = null;

                    CoordinateTransform ct;
                    Point dataPoint = new Point(0, 0);
                    // The thumb length comes from the intensity plot's viewport height.
                    double height = this.plotterFlr.Viewport.ActualHeight;
                    // The Y placement uses the derivative plot's own visible range and transform.
                    double Top = this.plotterDer.Viewport.Visible.Top;
                    double Bottom = this.plotterDer.Viewport.Visible.Bottom;
                    ct = this.plotterDer.Viewport.Transform;
                    double i = 0.8;


                    double newCordy = (Bottom - Top) * i + Top;
                    Point midPoint = ct.DataToScreen(new Point(0, newCordy));
                    midPoint.Y = midPoint.Y + CONVER_Y_ADDITION;    //延长一小段                
                    newCordy = ct.ScreenToData(midPoint).Y;

                    containerThumbParentFive.Position = new Point(this.containerThumbParentFive.Position.X, Top);
                    containerThumbParentSix.Position = new Point(this.containerThumbParentSix.Position.X, Top);
                    // Thumbs Five and Six get the same length as their intensity twins.
                    this.thumbPreMeltStartDer.Height = height * i * 2;
                    this.thumbPreMeltStopDer.Height = height * i * 2;

                    containerThumbParentFive.Height = thumbPreMeltStartDer.Height + this.txtPreMeltStartDer.ActualHeight + 1;
                    containerThumbParentSix.Height = thumbPreMeltStartDer.Height + this.txtPreMeltStopDer.ActualHeight + 1;
                    Point leftPoint = new Point(containerThumbParentFive.Position.X, newCordy);
                    Point rightPoint = new Point(containerThumbParentSix.Position.X, newCordy);
                    Point[] pointsAll = new Point[] { leftPoint, rightPoint };
                    this.dataSourcePreMeltRegionDer = new RawDataSource(pointsAll);
                    this.plotterDer.Children.Remove(preMeltDerCover);
                    // The previous bar is removed first, so only one pre-melt bar exists on the
                    // derivative plot.
                    this.preMeltDerCover = this.plotterDer.AddLineGraph(this.dataSourcePreMeltRegionDer, Colors.Red, 2, "preMeltDerCover");

                    Point topLeft = this.containerThumbParentFive.Position;
                    Point topRight = this.containerThumbParentSix.Position;

                    Point dataLeftPoint = ct.DataToScreen(topLeft);
                    Point dataRightPoint = ct.DataToScreen(topRight);

                    Point dataNewLeftMid = ct.DataToScreen(new Point(0, newCordy));
                    // All four arrowhead points are computed first, then each stroke replaces its
                    // predecessor.
                    Point dataPoint1 = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));
                    Point dataPoint2 = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    Point dataPoint3 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    Point dataPoint4 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));

                    // Each stroke runs from its offset point to the bar end it belongs to.
                    RawDataSource ret1 = new RawDataSource(new Point[] { dataPoint1, leftPoint });
                    RawDataSource ret2 = new RawDataSource(new Point[] { dataPoint2, leftPoint });
                    RawDataSource ret3 = new RawDataSource(new Point[] { dataPoint3, rightPoint });
                    RawDataSource ret4 = new RawDataSource(new Point[] { dataPoint4, rightPoint });

                    this.plotterDer.Children.Remove(PreMeltDerOne);
                    this.PreMeltDerOne = plotterDer.AddLineGraph(ret1, Colors.Red, 2);

                    this.plotterDer.Children.Remove(PreMeltDerTwo);
                    this.PreMeltDerTwo = plotterDer.AddLineGraph(ret2, Colors.Red, 2);

                    this.plotterDer.Children.Remove(PreMeltDerThree);
                    this.PreMeltDerThree = plotterDer.AddLineGraph(ret3, Colors.Red, 2);

                    this.plotterDer.Children.Remove(PreMeltDerFour);
                    this.PreMeltDerFour = plotterDer.AddLineGraph(ret4, Colors.Red, 2);
                    // The bar's ZIndex becomes its position among the derivative plot's children.
                    int a = this.plotterDer.Children.IndexOf(preMeltDerCover);
                    this.preMeltDerCover.ZIndex = a;
                    // Shown only for an assay selection.
                    if (items != null && items.Assay != null)
                    {
                        preMeltDerCover.Visibility = Visibility.Visible;
                        PreMeltDerOne.Visibility = Visibility.Visible;
                        PreMeltDerTwo.Visibility = Visibility.Visible;
                        PreMeltDerThree.Visibility = Visibility.Visible;
                        PreMeltDerFour.Visibility = Visibility.Visible;

                    }
                    else
                    {
                        preMeltDerCover.Visibility = Visibility.Collapsed;
                        PreMeltDerOne.Visibility = Visibility.Collapsed;
                        PreMeltDerTwo.Visibility = Visibility.Collapsed;
                        PreMeltDerThree.Visibility = Visibility.Collapsed;
                        PreMeltDerFour.Visibility = Visibility.Collapsed;

                    }
                }
                catch (InvalidOperationException)
                {

                }
            }
        }

        /// <summary>
        /// Same as CreatePreMeltDerCover for the blue post-melt bar between thumbs Seven and Eight,
        /// using derivative arrowhead fields Five to Eight.
        /// </summary>
        private void CreatePostMeltDerCover()
        {
            if (items != null)
            {
                try
                {

                    this.dataSourcePostMeltRegionDer = null;

                    CoordinateTransform ct;
                    Point dataPoint = new Point(0, 0);
                    double height = this.plotterFlr.Viewport.ActualHeight;
                    double Top = this.plotterDer.Viewport.Visible.Top;
                    double Bottom = this.plotterDer.Viewport.Visible.Bottom;
                    ct = this.plotterDer.Viewport.Transform;
                    double i = 0.8;


                    double newCordy = (Bottom - Top) * i + Top;
                    Point midPoint = ct.DataToScreen(new Point(0, newCordy));
                    midPoint.Y = midPoint.Y + CONVER_Y_ADDITION;    //延长一小段                
                    newCordy = ct.ScreenToData(midPoint).Y;

                    containerThumbParentSeven.Position = new Point(this.containerThumbParentSeven.Position.X, Top);
                    containerThumbParentEight.Position = new Point(this.containerThumbParentEight.Position.X, Top);
                    this.thumbPostMeltStartDer.Height = height * i * 2;
                    this.thumbPostMeltStopDer.Height = height * i * 2;

                    containerThumbParentSeven.Height = thumbPostMeltStartDer.Height + this.txtPostMeltStartDer.ActualHeight + 1;
                    containerThumbParentEight.Height = thumbPostMeltStartDer.Height + this.txtPostMeltStopDer.ActualHeight + 1;
                    Point leftPoint = new Point(containerThumbParentSeven.Position.X, newCordy);
                    Point rightPoint = new Point(containerThumbParentEight.Position.X, newCordy);
                    Point[] pointsAll = new Point[] { leftPoint, rightPoint };
                    this.dataSourcePostMeltRegionDer = new RawDataSource(pointsAll);
                    this.plotterDer.Children.Remove(postMeltDerCover);
                    // The previous bar is removed first, so only one post-melt bar exists.
                    this.postMeltDerCover = this.plotterDer.AddLineGraph(this.dataSourcePostMeltRegionDer, Colors.Blue, 2, "postMeltDerCover");

                    Point topLeft = this.containerThumbParentSeven.Position;
                    Point topRight = this.containerThumbParentEight.Position;

                    Point dataLeftPoint = ct.DataToScreen(topLeft);
                    Point dataRightPoint = ct.DataToScreen(topRight);

                    Point dataNewLeftMid = ct.DataToScreen(new Point(0, newCordy));
                    Point dataPoint1 = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));
                    Point dataPoint2 = ct.ScreenToViewport(new Point(dataLeftPoint.X + ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    Point dataPoint3 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y + ARROW_HIGHT));
                    Point dataPoint4 = ct.ScreenToViewport(new Point(dataRightPoint.X - ARROW_WIDTH, dataNewLeftMid.Y - ARROW_HIGHT));

                    RawDataSource ret1 = new RawDataSource(new Point[] { dataPoint1, leftPoint });
                    RawDataSource ret2 = new RawDataSource(new Point[] { dataPoint2, leftPoint });
                    RawDataSource ret3 = new RawDataSource(new Point[] { dataPoint3, rightPoint });
                    RawDataSource ret4 = new RawDataSource(new Point[] { dataPoint4, rightPoint });

                    this.plotterDer.Children.Remove(PreMeltDerFive);
                    this.PreMeltDerFive = plotterDer.AddLineGraph(ret1, Colors.Blue, 2);

                    this.plotterDer.Children.Remove(PreMeltDerSix);
                    this.PreMeltDerSix = plotterDer.AddLineGraph(ret2, Colors.Blue, 2);

                    this.plotterDer.Children.Remove(PreMeltDerSeven);
                    this.PreMeltDerSeven = plotterDer.AddLineGraph(ret3, Colors.Blue, 2);

                    this.plotterDer.Children.Remove(PreMeltDerEight);
                    this.PreMeltDerEight = plotterDer.AddLineGraph(ret4, Colors.Blue, 2);
                    int a = this.plotterDer.Children.IndexOf(postMeltDerCover);
                    // The bar's ZIndex becomes its position among the children.
                    this.postMeltDerCover.ZIndex = a;
                    if (items != null && items.Assay != null)
                    {
                        postMeltDerCover.Visibility = Visibility.Visible;
                        PreMeltDerFive.Visibility = Visibility.Visible;
                        PreMeltDerSix.Visibility = Visibility.Visible;
                        PreMeltDerSeven.Visibility = Visibility.Visible;
                        PreMeltDerEight.Visibility = Visibility.Visible;

                    }
                    else
                    {
                        postMeltDerCover.Visibility = Visibility.Collapsed;
                        PreMeltDerFive.Visibility = Visibility.Collapsed;
                        PreMeltDerSix.Visibility = Visibility.Collapsed;
                        PreMeltDerSeven.Visibility = Visibility.Collapsed;
                        PreMeltDerEight.Visibility = Visibility.Collapsed;
                    }
                }
                catch (InvalidOperationException)
                {

                }
            }
        }

        /// <summary>
        /// Collapses StkDif.
        /// </summary>
        private void TabItem_PlotMouseLeftButtonUpOne(object sender, MouseButtonEventArgs e)
        {
            this.StkDif.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Refits the derivative plot and collapses StkDif.
        /// </summary>
        private void TabItem_PlotMouseLeftButtonUpTwo(object sender, MouseButtonEventArgs e)

        {
            // The refit happens before the panel is collapsed.
            this.plotterDer.FitToView();

            this.StkDif.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// On the first selection of the derivative tab, refits that plot after an 800 ms
        /// background-priority delay. Later selections skip it. The cursor is reset every time.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a selection change of tcGraph itself counts; selection events from nested
            // controls pass through.
            if (!Index1Showed && sender == this.tcGraph && this.tcGraph.SelectedIndex == 1)
            {
                Index1Showed = true;
                // Background priority lets pending layout run before the tick.
                DispatcherTimer dt = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher);

                dt.Tick += (s, dte) =>
                {
                    dt.Stop();
                    plotterDer.FitToView();
                };

                // The interval is set before Start, so the first tick comes after 800 ms.
                dt.Interval = TimeSpan.FromMilliseconds(800);
                dt.Start();
            }
            // Ends the wait cursor set in TabItem_MouseLeftButtonDown.
            Application.Current.MainWindow.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Removes every ViewportUIContainer from the derivative plot, stepping the index back
        /// after each removal.
        /// </summary>
        private void clearViewportUIContainer()
        {
            for (int i = 0; i < this.plotterDer.Children.Count; i++)
            {
                IPlotterElement child = this.plotterDer.Children[i];
                if (child is ViewportUIContainer)
                {
                    this.plotterDer.Children.Remove(child);
                    i--;
                }
            }
        }

        #region IDisposable members
        /// <summary>
        /// Clears every child of the four plotters, curves and helper lines included.
        /// </summary>
        public void Dispose()
        {
            this.plotterDer.Children.Clear();
            this.plotterFlr.Children.Clear();
            this.plotterAli.Children.Clear();
            this.plotterDif.Children.Clear();

        }

        #endregion

        /// <summary>
        /// Re-applies the adjust line height whenever the menu helper reports a new minimum
        /// intensity.
        /// </summary>
        private void menuHelper_SetAdjustPoint(object sender, EventArgs e)
        {
            setAdjustPoint();
        }

        #region 调整Plotter上方的颜色

        /// <summary>
        /// Two-point source over AdjustPoints: X is the start temperature and Y the intensity.
        /// </summary>
        EnumerableDataSource<SingleFlrLine> AdjuxstPoint;
        /// <summary>
        /// Smallest height the HRM variant gives the adjust line, and the visible-height limit the
        /// intensity covers check.
        /// </summary>
        private const int MIN_HEIGHT = 10;
        /// <summary>
        /// Point 0 is the start temperature at intensity 0, and point 1 the same temperature at the
        /// chosen height. The transparent line between them makes a fit include 0 up to that
        /// height.
        /// </summary>
        private ObservableCollection<SingleFlrLine> AdjustPoints = new ObservableCollection<SingleFlrLine>();
        /// <summary>
        /// The one LineGraph clearAllChildGraphs keeps on the intensity plot.
        /// </summary>
        private LineGraph AdjustChart = null;

        /// <summary>
        /// Created once on the first ExperimentViewModel assignment; setAdjustPoint does nothing
        /// before then.
        /// </summary>
        private MenuPlotMinIntensityHelper menuHelper = null;

        /// <summary>
        /// Sets the adjust line height to the argument when it is positive, otherwise to the menu's
        /// minimum intensity, and never below 400. For example, a minimum of 250 gives 400 and an
        /// argument of 500 gives 500.
        /// </summary>
        private void setAdjustPoint(int minIntensity = -1)
        {
            // Returns while no experiment has been assigned.
            if (menuHelper == null) return;
            int height = menuHelper.MinIntensity;
            // 500 is passed before a manual fit, and -1 afterwards restores the menu value.
            if (minIntensity > 0)
            {
                height = minIntensity;
            }
            // Floor of 400 intensity units.
            if (height < 400) height = 400;
            // Points built before data existed sit at temperature 0. Once a melt result exists
            // they are dropped and rebuilt at the real start temperature.
            if (this.ExperimentViewModel.Experiment.HasMeltResult() && this.AdjustPoints.Count > 0 && this.AdjustPoints[0].FlrHorIndex == 0)
            {
                AdjustPoints.Clear();
            }

            // A new data source and line are created only when there are no points; otherwise only
            // the top point moves.
            if (AdjustPoints.Count == 0)
            {
                MeltWcResult firstResult = this.ExperimentViewModel.Experiment.Analysis.Result.MeltResult.AssayResults.SelectMany(x => x.WcResults).FirstOrDefault();
                // With no well result the line sits at temperature 0, and it is rebuilt once data
                // arrive.
                if (firstResult == null) firstResult = new MeltWcResult(0, 0);
                // The cast truncates; for example, 65.7 becomes 65.
                SingleFlrLine p_start = new SingleFlrLine() { FlrHorIndex = (int)firstResult.StartTemp, Intensity = 0 };

                SingleFlrLine p_start_height = new SingleFlrLine() { FlrHorIndex = (int)firstResult.StartTemp, Intensity = height };

                AdjustPoints.Add(p_start);
                AdjustPoints.Add(p_start_height);
                this.AdjuxstPoint = new EnumerableDataSource<SingleFlrLine>(AdjustPoints);
                this.AdjuxstPoint.SetXMapping(x => x.FlrHorIndex);
                this.AdjuxstPoint.SetYMapping(i => i.Intensity);

                // The line is transparent, so it affects the fit without being seen.
                this.AdjustChart = this.plotterFlr.AddLineGraph(AdjuxstPoint, Colors.Transparent);
            }
            else
            {
                // Moving the top point changes how far up the next fit reaches.
                AdjustPoints[1].Intensity = height;
            }
        }

        /// <summary>
        /// HRM variant used by the intensity covers when the visible height is tiny. The height is
        /// the argument if positive, otherwise 0, and never below 10.
        /// </summary>
        private void setAdjustPointForHRM(int minIntensity = -1)
        {
            // Not taken from the menu helper.
            int height = 0;
            if (minIntensity > 0)
            {
                height = minIntensity;
            }
            // Called without an argument, this always gives 10.
            if (height < MIN_HEIGHT) height = MIN_HEIGHT;
            // Same rebuild rule as setAdjustPoint for points made before data existed.
            if (this.ExperimentViewModel.Experiment.HasMeltResult() && this.AdjustPoints.Count > 0 && this.AdjustPoints[0].FlrHorIndex == 0)
            {
                AdjustPoints.Clear();
            }

            if (AdjustPoints.Count == 0)
            {
                MeltWcResult firstResult = this.ExperimentViewModel.Experiment.Analysis.Result.MeltResult.AssayResults.SelectMany(x => x.WcResults).FirstOrDefault();
                if (firstResult == null) firstResult = new MeltWcResult(0, 0);
                SingleFlrLine p_start = new SingleFlrLine() { FlrHorIndex = (int)firstResult.StartTemp, Intensity = 0 };

                SingleFlrLine p_start_height = new SingleFlrLine() { FlrHorIndex = (int)firstResult.StartTemp, Intensity = height };

                AdjustPoints.Add(p_start);
                AdjustPoints.Add(p_start_height);
                this.AdjuxstPoint = new EnumerableDataSource<SingleFlrLine>(AdjustPoints);
                this.AdjuxstPoint.SetXMapping(x => x.FlrHorIndex);
                this.AdjuxstPoint.SetYMapping(i => i.Intensity);

                this.AdjustChart = this.plotterFlr.AddLineGraph(AdjuxstPoint, Colors.Transparent);
            }
            else
            {
                // Replaces the height set by setAdjustPoint until that method runs again.
                AdjustPoints[1].Intensity = height;
            }
        }
        #endregion
    }
}
