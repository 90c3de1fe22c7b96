/*
 * Shows melt analysis results on two chart plotters: per-well fluorescence curves on plotterFlr
 * and derivative curves on plotterDer. Each drawn curve is wrapped in an FlrGraphModel and kept in
 * one list per plotter, and those lists drive filtering, coloring and tooltips. Assigning
 * ExperimentViewModel creates the menu helper, places the invisible adjust line, rebuilds all
 * curves, adds one draggable threshold line per assay result on the derivative plot, and fits both
 * views. Target and well selections then decide which curves and which threshold line are visible.
 * Dragging that line writes its Y value into the assay result's PeakThreshold, reruns the melt
 * analysis and raises OnMeltThresholdChanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.API;
using Qualero.LineGene.Models;
using System.Collections.ObjectModel;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;
using System.Windows.Input;
using Qualero.LineGene.View.UI.Commands;
using Qualero.LineGene.View.UI.Common;
using System.Linq;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.View.Models.ViewModels;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Windows.Media;
using Qualero.LineGene.View.Models.Enums;
using Microsoft.Research.DynamicDataDisplay;
using Qualero.LineGene.View.UI.Reports;
using Qualero.LineGene.View.UI.Reports.Services;
using Microsoft.Win32;
using Qualero.LineGene.View.Models;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.UI.Event;
using Qualero.LineGene.View.Events;
using Qualero.LineGene.Algorithms;

namespace Qualero.LineGene.View.UI.Controls
{
    public partial class AnalysisMeltControl : UserControl,IDisposable
    {
        /// <summary>
        /// Raised whenever either plotter raises its own zoom event; the sender is replaced by this
        /// control, so listeners cannot tell which plot zoomed.
        /// </summary>
        public event EventHandler<EventArgs> OnZoomIn;
        public event EventHandler<EventArgs> OnZoomOut;
        /// <summary>
        /// Raised only after a threshold drag has stored the new PeakThreshold and the analysis
        /// service has recomputed the experiment.
        /// </summary>
        public event EventHandler<EventArgs> OnMeltThresholdChanged;

        public AnalysisMeltControl()
        {
            InitializeComponent();
            cmbGraphColor.SelectionChanged += new SelectionChangedEventHandler(cmbGraphColor_SelectionChanged);
            // Syncs the color mode with the combo box's initial selection: index 0 means Multiple,
            // anything else means Single. The graph lists are still empty here, so only the field
            // takes effect.
            if (cmbGraphColor.SelectedIndex == 0)
                this.GraphColorDisplayType = GraphColorDisplayType.Multiple;
            else
                this.GraphColorDisplayType = GraphColorDisplayType.Single;

            ctrlTarget.OnTargetSelectChanged += ctrlTarget_OnTargetSelectChanged;
            ctrlTarget.OnTargetItemChanged += ctrlTarget_OnTargetItemChanged;

            // Only the derivative viewport is watched, because the threshold lines live on that
            // plot.
            plotterDer.Viewport.PropertyChanged += new EventHandler<ExtendedPropertyChangedEventArgs>(Viewport_PropertyChanged);
            plotterDer.Legend.ManageEventsOnPlotterChildrenChanged = false;
            plotterFlr.Legend.ManageEventsOnPlotterChildrenChanged = false;
            plotterDer.ShowNegative = true;

            // Both plotters forward OnZoomIn and OnZoomOut the same way, so a single subscriber on
            // this control covers zooming on either chart.
            plotterDer.OnZoomIn += (s, e) =>
            {
                if (OnZoomIn != null)
                {
                    OnZoomIn(this, e);
                }
            };
            plotterDer.OnZoomOut += (s, e) =>
            {
                if (OnZoomOut != null)
                {
                    OnZoomOut(this, e);
                }
            };
            plotterFlr.OnZoomIn += (s, e) =>
            {
                if (OnZoomIn != null)
                {
                    OnZoomIn(this, e);
                }
            };
            plotterFlr.OnZoomOut += (s, e) =>
            {
                if (OnZoomOut != null)
                {
                    OnZoomOut(this, e);
                }
            };

            // Before a manual fit of the fluorescence plot, the invisible adjust line's top is
            // forced to 500. Afterwards it goes back to the menu helper's value, because -1 means
            // no override in setAdjustPoint.
            plotterFlr.OnBeforeManualFitToView = p => this.setAdjustPoint(500);
            plotterFlr.OnAfterManualFitToView = p => this.setAdjustPoint(-1);
            // After a manual fit on the derivative plot, a normal FitToView is run again on that
            // plot.
            plotterDer.OnAfterManualFitToView = p => plotterDer.FitToView();
        }

        /// <summary>
        /// Keeps each threshold line's Y value and moves its X to the left edge of the visible
        /// area, so the thumb stays on screen after panning or zooming. The handler does nothing
        /// while a manual fit is in progress, and it ignores every property except "Visible".
        /// </summary>
        private void Viewport_PropertyChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            if (plotterDer.IsManualFitting) return;
            if (e.PropertyName == "Visible")
            {
                Viewport2D viewport = sender as Viewport2D;
                foreach (PeakTempVerLine line in this.PeakTempVerLineList)
                {
                    line.setPosition(new Point(viewport.Visible.Left, line.CurrentPosition.Y));
                }
            }
        }

        /// <summary>
        /// Uses the same index rule as the constructor; the property setter pushes the new mode to
        /// every tracked graph model.
        /// </summary>
        private void cmbGraphColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbGraphColor.SelectedIndex == 0)
            {
                this.GraphColorDisplayType = GraphColorDisplayType.Multiple;
            }
            else
            {
                this.GraphColorDisplayType = GraphColorDisplayType.Single;
            }
        }

        /// <summary>
        /// 所有孔
        /// </summary>
        private ObservableCollection<RowWellViewModel> WellList
        {
            // Gives the wells grouped into rows. The result is null until ExperimentViewModel has
            // been assigned.
            get
            {
                if (this.ExperimentViewModel != null)
                {
                    return this.ExperimentViewModel.PlateSettingViewModel.Wells;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// The assay chosen in the target control. It is null when nothing specific is chosen, or
        /// when a detector with other than exactly one assay is chosen. It decides which threshold
        /// line is shown, dragged and written back.
        /// </summary>
        private Assay SelecteAssay;

        private GraphColorDisplayType graphColorDisplayType = GraphColorDisplayType.Multiple;

        /// <summary>
        /// 显示的颜色
        /// </summary>
        public GraphColorDisplayType GraphColorDisplayType
        {
            get { return this.graphColorDisplayType; }
            // Setting the property, even to the value it already holds, reapplies the mode to
            // every tracked fluorescence and derivative model.
            set
            {
                this.graphColorDisplayType = value;
                this.setGraphColor(value);
            }
        }

        /// <summary>
        /// 当前所选择的孔
        /// </summary>
        private IList<WellViewModel> chaceSelectedWell = null;
        /// <summary>
        /// Assigning a new well selection refilters curve visibility at once through
        /// ShowHiddenGraphs.
        /// </summary>
        public IList<WellViewModel> SelectedWell
        {
            get
            {
                return this.chaceSelectedWell;
            }
            set
            {
                this.chaceSelectedWell = value;
                this.ShowHiddenGraphs();
            }
        }


        private ObservableCollection<DetectorViewModel> targetList = new ObservableCollection<DetectorViewModel>();

        /// <summary>
        /// 目标
        /// </summary>
        private void ctrlTarget_OnTargetItemChanged(DetectorViewModel arg1, string arg2)
        {
            // Assigning the property to itself reruns setGraphColor, so every model reapplies the
            // current color mode after a target item changes.
            this.GraphColorDisplayType = this.GraphColorDisplayType;
        }

        /// <summary>
        /// The last hovered graph on each plotter. The next hover on the same plotter uses it to
        /// set the earlier graph's stroke back to 1.
        /// </summary>
        LineGraph lastEnterFlrLg = null;
        LineGraph lastEnterDfdtLg = null;
        /// <summary>
        /// A null item leaves the current selection unchanged. For example, a detector with two
        /// assays sets SelecteAssay to null, and then every threshold line is hidden.
        /// </summary>
        private void ctrlTarget_OnTargetSelectChanged(TargetSelectItem item)
        {
            if (item == null) return;
            if (item.IsAssay)
            {
                this.SelecteAssay = item.Assay;
            }
            else if (item.IsDetector && item.Detector.Assays.Count == 1)
            {
                this.SelecteAssay = item.Detector.Assays[0];
            }
            else
            {
                this.SelecteAssay = null;
            }


            // Curves are refiltered first, then the threshold line for the new assay is shown, and
            // then the derivative plot is fitted to the curves that are now visible.
            ShowHiddenGraphs();
            this.showHiddenThumbs();
            plotterDer.FitToView();
        }

        public ExperimentViewModel experimentViewModel;

        public ExperimentViewModel ExperimentViewModel
        {
            get { return experimentViewModel; }
            // The value must not be null, because value.Experiment is read first. The menu helper
            // is built only on the first assignment and stays bound to that first experiment and
            // plotterFlr.
            set
            {
                ctrlTarget.Experiment = value.Experiment;
                experimentViewModel = value;
                if (this.menuHelper == null)
                {
                    this.menuHelper = new MenuPlotMinIntensityHelper(value.Experiment, plotterFlr, MenuPlotMinIntensityKind.FlrOnly);
                    this.menuHelper.SetAdjustPoint += new EventHandler<EventArgs>(menuHelper_SetAdjustPoint);
                }
                // Rebuilds the adjust line and all curves for the experiment that has just been
                // assigned.
                this.updateUserInterface();

            }
        }


        /// <summary>
        /// 存放的每个孔的显示的颜色
        /// </summary>
        List<FlrGraphModel> meltGraphFlrViewModelList = new List<FlrGraphModel>();

        List<FlrGraphModel> meltGraphDfDtViewModelList = new List<FlrGraphModel>();

        List<PeakTempVerLine> PeakTempVerLineList = new List<PeakTempVerLine>();

        MenuPlotMinIntensityHelper menuHelper;
        /// <summary>
        /// Empties both model lists, removes the curve graphs and removes every threshold line, so
        /// a rebuild starts with no stale curves or lines.
        /// </summary>
        private void clearOldData()
        {
            meltGraphFlrViewModelList.Clear();
            meltGraphDfDtViewModelList.Clear();
            this.clearAllChildGraphs();

            this.clearPeakTempVerLines();
        }

        /// <summary>
        /// After a removal, i is decremented so that the element shifted into slot i is not
        /// skipped. The adjust chart stays on the fluorescence plot because setAdjustPoint adds it
        /// only once. On the derivative plot every LineGraph is removed, including the transparent
        /// marker line that createMeltGraph adds again.
        /// </summary>
        private void clearAllChildGraphs()
        {
            for (int i = 0; i < plotterFlr.Children.Count; i++)
            {
                IPlotterElement item = plotterFlr.Children[i];
                if (item is LineGraph && item != AdjustChart)
                {
                    plotterFlr.Children.Remove(item);
                    i--;
                }
            }
            for (int i = 0; i < plotterDer.Children.Count; i++)
            {
                IPlotterElement item = plotterDer.Children[i];
                if (item is LineGraph)
                {
                    plotterDer.Children.Remove(item);
                    i--;
                }
            }
        }

        /// <summary>
        /// 更新用户界面
        /// </summary>
        private void updateUserInterface()
        {
            // The whole update runs inside a PerformanceHelper timing scope named
            // "updateUserInterface".
            using (PerformanceHelper.Start(this, "updateUserInterface"))
            {
                // The adjust line is set before the curves are built, so it exists before the
                // first FitToView.
                this.setAdjustPoint();
                this.createMeltGraph();
                this.plotterFlr.LegendVisible = false;
                this.plotterDer.LegendVisible = false;
            }
        }
        private MeltResult MeltResult
        {
            get
            {
                // Dereferences experimentViewModel, so it may be read only after
                // ExperimentViewModel has been assigned.
                return experimentViewModel.Experiment.Analysis.Result.MeltResult;
            }
        }
        /// <summary>
        /// 创建熔解曲线图
        /// </summary>
        private void createMeltGraph()
        {
            Experiment expr = experimentViewModel.Experiment;
            MeltResult melt = expr.Analysis.Result.MeltResult;

            // When there is no melt result, the method returns before clearOldData, and any curves
            // already drawn stay on screen.
            if (melt == null) return;

            this.clearOldData();

            // A single builder serves both plotters. The yProvider picks Intensities for the
            // fluorescence plot and Derivatives for the derivative plot, and the plotter argument
            // decides which model list receives the result.
            Action<ChartPlotter, Func<MeltWcResult, double[]>> action = (ChartPlotter plotter, Func<MeltWcResult, double[]> yProvider) =>
            {
                foreach (MeltWcResult wd in melt.AssayResults.SelectMany(x => x.WcResults))
                {
                    // Omitted wells are skipped. This expects a plate well with the same WellIndex
                    // to exist for every result.
                    if (expr.Plate.Wells.Where(x => x.WellIndex == wd.WellIndex).FirstOrDefault().Omit)
                    {
                        continue;
                    }
                    // The color comes from the well view model alone; channelIndex plays no part
                    // in it.
                    Color lineColor = getLineColor(wd.WellIndex, wd.ChannelIndex);
                    double[] yArray = yProvider(wd);

                    int ptCount = yArray.Length;
                    // Temperatures are spread evenly between StartTemp and EndTemp. For example,
                    // StartTemp 60, EndTemp 95 and 36 points give a step of 1.0. tempIndex starts
                    // at -1, so the first pre-increment yields 0 and the points fall at 60, 61,
                    // and so on up to 95.
                    double grapTemp = (wd.EndTemp - wd.StartTemp) / (ptCount - 1);
                    double tempIndex = -1;

                    Point[] pts = yArray.Select(y => new Point(wd.StartTemp + grapTemp * (++tempIndex), y)).ToArray();
                    RawDataSource ds = new RawDataSource(pts);
                    LineGraph chart = plotter.AddLineGraph(ds, lineColor, 1);
                    // ZIndex 1 draws the curves above elements with a lower ZIndex.
                    chart.ZIndex = 1;
                    // The model's type is 0 for fluorescence and 1 for derivative. When the well
                    // has no target on the channel, createFlrGraphModel returns null: the curve
                    // stays on the plot but is never filtered, recolored or given a tooltip.
                    if (plotter == plotterFlr)
                    {
                        FlrGraphModel flrGraphModel = createFlrGraphModel(chart, wd, 0);
                        if (flrGraphModel != null)
                            meltGraphFlrViewModelList.Add(flrGraphModel);

                    }
                    else
                    {
                        FlrGraphModel dfdtGrapModel = createFlrGraphModel(chart, wd, 1);
                        if (dfdtGrapModel != null)
                            meltGraphDfDtViewModelList.Add(dfdtGrapModel);
                    }
                }
            };

            // Flr
            action(plotterFlr, x => x.Intensities);

            // Der
            action(plotterDer, x => x.Derivatives);

            // Adds a transparent segment from (minX, 0) to (minX, 50) to the derivative plot's
            // data. minX is the first assay's first well StartTemp, or 60 when there are no
            // results.
            List<Point> sen = new List<Point>();
            EnumerableDataSource<Point> xy = new EnumerableDataSource<Point>(sen);
            xy.SetXMapping(x => x.X);
            xy.SetYMapping(x => x.Y);
            double minX = (melt.AssayResults.Count() > 0 &&
                           melt.AssayResults[0].WcResults.Count > 0)
                              ? melt.AssayResults[0].WcResults[0].StartTemp
                              : 60;
            sen.Add(new Point(minX, 0.0));
            sen.Add(new Point(minX, 50.0));

            plotterDer.AddLineGraph(xy, Colors.Transparent);

            // Threshold lines are created after the curves, and then both plots are fitted.
            this.createHorLines();
            this.FitToView();
        }
        public void FitToView()
        {
            plotterFlr.FitToView();
            plotterDer.FitToView();
        }
        /// <summary>
        /// Acts only when the Analysis group is visible and the checked page is the melt curve
        /// page. A one-shot 20 ms timer then fits whichever plotter's tab is selected: tab 0 is
        /// fluorescence and any other tab is derivative.
        /// </summary>
        public void DelayFitToViewIfPlotterVisible(PcrDocument pcrDoc)
        {
            var pg = pcrDoc.PcrPageNavigator.GetPageGroup(UIConsts.GroupName_Analysis);
            if (pg.GroupVisibility)
            {
                var pageInfo = pg.Pages.FirstOrDefault(p => p.IsChecked);
                if (pageInfo != null && pageInfo.PageUri == UIConsts.Uri_Analysis_MeltCurvePage)
                {
                    DispatcherTimer dt = new DispatcherTimer();
                    dt.Interval = TimeSpan.FromMilliseconds(20);
                    dt.Start();
                    // Attaching Tick after Start still works, because a DispatcherTimer cannot
                    // tick until this method has returned to the dispatcher.
                    dt.Tick += (x, y) =>
                        {
                            dt.Stop();
                            dt = null;
                            if (tcGraph.SelectedIndex == 0)
                                plotterFlr.FitToView();
                            else
                                plotterDer.FitToView();
                        };
                }
            }
        }

        private FlrGraphModel createFlrGraphModel(
                    LineGraph chart,
                    MeltWcResult wd,
                    int type)
        {
            // Wells are found by index arithmetic. The channel index is 0-based, while
            // GetTargetWithChannel is called with a number one higher, so channel 0 is looked up
            // as 1.
            WellViewModel well = this.getWellsFromWellViewModel(this.WellList, wd.WellIndex);
            TargetSelectViewModel targetSel =
                well.GetTargetWithChannel((byte)(wd.ChannelIndex + 1));

            if (targetSel == null) return null;

            #region 显示加载完后工具提示信息
            // Hover handlers are attached only to curves that get a model, because the tooltip
            // needs the model's well and result data.
            chart.MouseEnter += this.chart_MouseEnter;
            chart.MouseLeave += this.chart_MouseLeave;
            #endregion

            // The type is stored on both the chart and the model. chart_MouseEnter reads it from
            // the chart to pick the right list, and GetToopTipContent reads it from the model.
            chart.Tag = type;
            FlrGraphModel fgm = new FlrGraphModel()
            {
                LineGraph = chart,
                WellInfo = well,
                WdMeltResult = wd,
                Assay = targetSel.DetectorViewModel.Assay,
                Tag = type
            };

            return fgm;
        }

        /// <summary>
        /// Does nothing, so a hovered curve stays thick until another curve on the same plotter is
        /// entered.
        /// </summary>
        private void chart_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Sets the hovered curve's stroke to 3 and sets the previously hovered curve on the same
        /// plotter back to 1. A new tooltip is built on every entry, using the mouse position in
        /// data coordinates at that moment.
        /// </summary>
        private void chart_MouseEnter(object sender, MouseEventArgs e)
        {
            LineGraph lg = sender as LineGraph;
            lg.StrokeThickness = 3;

            if (lg.Tag != null)
            {
                FlrGraphModel fgm = null;
                if (int.Parse(lg.Tag.ToString()) == 0)
                {
                    fgm = meltGraphFlrViewModelList.FirstOrDefault(flr => flr.LineGraph == lg);
                    if (lastEnterFlrLg != null && lastEnterFlrLg != lg)
                    {
                        lastEnterFlrLg.StrokeThickness = 1;
                    }
                    lastEnterFlrLg = lg;

                }
                else
                {
                    fgm = meltGraphDfDtViewModelList.FirstOrDefault(flr => flr.LineGraph == lg);
                    if (lastEnterDfdtLg != null && lastEnterDfdtLg != lg)
                    {
                        lastEnterDfdtLg.StrokeThickness = 1;
                    }
                    lastEnterDfdtLg = lg;
                }

                ToolTip tip = new ToolTip();
                tip.Content = this.GetToopTipContent(fgm);
                lg.ToolTip = tip;
            }
        }

        /// <summary>
        /// channelIndex is not used; every channel of a well gets the well's color.
        /// </summary>
        private Color getLineColor(short wellIndex, int channelIndex)
        {
            WellViewModel well = this.getWellsFromWellViewModel(this.WellList, wellIndex);
            return well.WellColor;
        }

        /// <summary>
        /// 这个函数容器换注释，这种根据编号来读取model很容易出错
        /// </summary>
        private WellViewModel getWellsFromWellViewModel(ObservableCollection<RowWellViewModel> wells, int idx)
        {
            // Maps a flat index onto rows of 12. For example, index 13 gives row 1 and column 1,
            // and index 11 gives row 0 and column 11.
            int wellCountofRow = 12;
            int rowIdx = idx / wellCountofRow;
            int colIdx = idx % wellCountofRow;
            return wells[rowIdx].RowWells[colIdx];
        }

        /// <summary>
        /// A single predicate, built from the selected target item and the selected wells, decides
        /// visibility for both model lists. Only the fluorescence plot is refitted here; callers
        /// such as the target selection handler fit the derivative plot themselves.
        /// </summary>
        public void ShowHiddenGraphs()
        {
            var filter = FlrGraphFilterHelper.getGraphFilter(this.ctrlTarget.SelectedItem, this.SelectedWell);

            foreach (FlrGraphModel fgm in meltGraphFlrViewModelList)
            {
                bool visible = filter(fgm);
                fgm.LineGraph.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            foreach (FlrGraphModel fgm in this.meltGraphDfDtViewModelList)
            {
                bool visible = filter(fgm);
                fgm.LineGraph.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            plotterFlr.FitToView();
        }

        /// <summary>
        /// Only tracked models are updated, so curves without a model keep the color they were
        /// drawn with.
        /// </summary>
        private void setGraphColor(GraphColorDisplayType type)
        {
            foreach (FlrGraphModel fgm in meltGraphFlrViewModelList)
            {
                fgm.GraphColorDisplayType = type;
            }

            foreach (FlrGraphModel fgm in meltGraphDfDtViewModelList)
            {
                fgm.GraphColorDisplayType = type;
            }
        }

        #region 在节点上创建控制点

        /// <summary>
        /// 设置选中孔的拖动节点
        /// </summary>
        private PeakTempVerLine CurrentPeakTempVerLine
        {
            get
            {
                // The line is matched to the selected assay by detector name and channel index.
                // The result is null when no assay is selected or when no line matches.
                if (this.SelecteAssay == null)
                {
                    return null;
                }

                var currentPeak = this.PeakTempVerLineList.FirstOrDefault(p => p.OwerMeltAssayResult.DetectorName == this.SelecteAssay.Detector.Name
                                                            && p.OwerMeltAssayResult.ChannelIndex == this.SelecteAssay.ChannelIndex);

                return currentPeak;
            }
        }

        private MeltAssayResult SelectedAssayResults
        {
            get
            {
                // Uses the same detector-name and channel-index key as CurrentPeakTempVerLine, so
                // the line and the result it writes to belong to the same assay.
                if (this.SelecteAssay == null)
                {
                    return null;
                }

                return this.MeltResult.AssayResults.FirstOrDefault(r => r.DetectorName == this.SelecteAssay.Detector.Name && r.ChannelIndex == this.SelecteAssay.ChannelIndex);
            }
        }

        /// <summary>
        /// 清除已存在的垂直线
        /// </summary>
        private void clearPeakTempVerLines()
        {
            // Every line is detached from its plotter before the list is cleared.
            foreach (var temp in this.PeakTempVerLineList)
            {
                temp.RemoveFromPlotter();
            }
            this.PeakTempVerLineList.Clear();
        }
        #region createHorLines
        /// <summary>
        /// 创建节点上的水平线
        /// </summary>
        private void createHorLines()
        {
            // Creates one line per assay result on the derivative plot, colored like the detector
            // display entry with the same detector name and channel. A matching entry and the
            // "ThumbStyleHor" resource must both exist.
            this.clearPeakTempVerLines();

            // 逐个Channel
            foreach (MeltAssayResult item in MeltResult.AssayResults)
            {
                DetectorDisplayViewModels dnc = ExperimentViewModel.BaseInfoViewModel.Detectors.FirstOrDefault(d => d.Detector.Name == item.DetectorName && d.Assay.ChannelIndex == item.ChannelIndex);
                var style = (System.Windows.Style)this.FindResource("ThumbStyleHor");
                PeakTempVerLine pvl = new PeakTempVerLine(plotterDer, item, style, dnc.Color);
                pvl.DragDelta += new DragDeltaEventHandler(thumb_DragDelta);
                pvl.DragCompleted += new DragCompletedEventHandler(line_DragCompleted);
                this.PeakTempVerLineList.Add(pvl);
            }

            this.showHiddenThumbs();
        }

        /// <summary>
        /// Runs under a wait indicator on the main window; the early returns still leave the using
        /// scope and close it. The dragged line's current Y becomes the assay result's
        /// PeakThreshold before the analysis service reruns and listeners are notified.
        /// </summary>
        void line_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            using (ProcessWaiting.Start(Application.Current.MainWindow, true))
            {
                var currentPeakTempLine = this.CurrentPeakTempVerLine;
                if (currentPeakTempLine == null)
                {
                    return;
                }
                double thumbY = currentPeakTempLine.CurrentPosition.Y;

                var meltResult = this.experimentViewModel.Experiment.Analysis.Result.MeltResult;
                MeltAssayResult ar = this.SelectedAssayResults;
                if (ar == null)
                {
                    return;
                }
                ar.PeakThreshold = thumbY;

                ServiceHelper.GetAnalysisService().ExcuteForMeltThresholdChanged(ExperimentViewModel.Experiment);

                if (OnMeltThresholdChanged != null)
                {
                    OnMeltThresholdChanged(this, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Despite the name, returns the smallest derivative value over every well of the selected
        /// assay. It returns -1 when no assay is selected, and Min throws InvalidOperationException
        /// when no derivative values exist.
        /// </summary>
        private double getCurrentMinTemp()
        {
            if (this.SelecteAssay == null)
            {
                return -1;
            }
            var arl = this.MeltResult.AssayResults.Where(ar => ar.DetectorName == this.SelecteAssay.Detector.Name && ar.ChannelIndex == this.SelecteAssay.ChannelIndex).ToList();
            return arl.SelectMany(ar => ar.WcResults).SelectMany(r => r.Derivatives).Min();
        }
        /// <summary>
        /// Returns the largest derivative value over every well of the selected assay, or -1 when
        /// no assay is selected. Max throws InvalidOperationException when there are no values.
        /// </summary>
        private double getCurrentMaxTemp()
        {
            if (this.SelecteAssay == null)
            {
                return -1;
            }
            var arl = this.MeltResult.AssayResults.Where(ar => ar.DetectorName == this.SelecteAssay.Detector.Name && ar.ChannelIndex == this.SelecteAssay.ChannelIndex).ToList();
            return arl.SelectMany(ar => ar.WcResults).SelectMany(r => r.Derivatives).Max();
        }

        private void hiddenThumbs()
        {
            foreach (var peakTemp in this.PeakTempVerLineList)
            {
                peakTemp.SetVisibility(false);
            }
        }

        /// <summary>
        /// With no assay selected, every line is hidden. Otherwise, only the line whose channel
        /// index and detector name match the selected assay can become visible.
        /// </summary>
        private void showHiddenThumbs()
        {
            if (this.SelecteAssay == null)
            {
                hiddenThumbs();
                return;
            }

            foreach (var peakTemp in this.PeakTempVerLineList)
            {
                if (this.SelecteAssay.ChannelIndex == peakTemp.OwerMeltAssayResult.ChannelIndex
                 && this.SelecteAssay.Detector.Name == peakTemp.OwerMeltAssayResult.DetectorName)
                {
                    // Even for the selected assay, the threshold line is shown only when
                    // CalculateConfig.IsZhishan is set. Otherwise every line stays hidden.
                    if (CalculateConfig.IsZhishan)
                        peakTemp.SetVisibility(true);
                    else
                        peakTemp.SetVisibility(false);
                }
                else
                {
                    peakTemp.SetVisibility(false);
                }
            }
        }

        /// <summary>
        /// Uses the mouse's Y position in derivative data coordinates, not the drag delta, and
        /// clamps it between 0 and the selected assay's largest derivative. For example, with a
        /// maximum of 12.5, a mouse Y of 15 gives 12.5 and a mouse Y of -2 gives 0.
        /// getCurrentMaxTemp returns -1 when no assay is selected.
        /// </summary>
        void thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {

            if (this.SelecteAssay == null)
            {
                return;
            }
            double thumbY = getCurrentY(1);
            var thumbMin = 0;
            var thumbMax = getCurrentMaxTemp();

            if (thumbMin == -1 || thumbMax == -1)
            {
                return;
            }
            if (thumbY < thumbMin) { thumbY = thumbMin; }
            if (thumbY > thumbMax) { thumbY = thumbMax; }

            var currentPeakTempLine = this.CurrentPeakTempVerLine;
            if (currentPeakTempLine == null)
            {
                return;
            }
            currentPeakTempLine.setPosition(thumbY);
        }
        #endregion
        #endregion

        /// <summary>
        /// 返回 图形所需显示的提示信息
        /// </summary>
        private FrameworkElement GetToopTipContent(FlrGraphModel fgm)
        {
            // A null model gives a null tooltip.
            if (fgm == null) return null;

            // Type 0 uses "toolTipTemplate" and any other type uses "toolTipTemplateDer". The
            // template must load as a DockPanel, and the model is bound through its DataContext.
            if (int.Parse(fgm.Tag.ToString()) == 0)
            {
                this.toolTipDataTemplate = (DataTemplate)this.FindResource("toolTipTemplate");
            }
            else
            {
                this.toolTipDataTemplate = (DataTemplate)this.FindResource("toolTipTemplateDer");
            }

            DockPanel pn = this.toolTipDataTemplate.LoadContent() as DockPanel;

            GraphTooltipModel toolTipModel = new GraphTooltipModel();
            WellViewModel wellInfo = fgm.WellInfo;
            // Sample name and sample id are shown only when StringHelper.IsNullOrEmptyOrBackspace
            // returns false; otherwise their show flags are cleared.
            if (!StringHelper.IsNullOrEmptyOrBackspace(wellInfo.SampleName))
            {
                toolTipModel.SampleName = wellInfo.SampleName;
            }
            else
            {
                toolTipModel.IsShowSampleName = false;
            }

            if (!StringHelper.IsNullOrEmptyOrBackspace(wellInfo.SampleId))
            {
                toolTipModel.SampleId = wellInfo.SampleId;
            }
            else
            {
                toolTipModel.IsShowSampleId = false;
            }
            var gtiInfo = fgm.GetWellTargetInfoString();
            toolTipModel.CustomString = gtiInfo;
            // The X and Y values are the mouse position on the matching plotter, rounded to 2
            // decimals, not values read from the curve itself.
            if (int.Parse(fgm.Tag.ToString()) == 0)
            {
                double xVlaue = GetCurrentX(0);
                double yValue = this.getCurrentY(0);
                toolTipModel.XValue = Math.Round(xVlaue, 2).ToString();
                toolTipModel.YValue = Math.Round(yValue, 2).ToString();
            }
            else
            {
                toolTipModel.XValue = Math.Round(GetCurrentX(1), 2).ToString();
                toolTipModel.YValue = Math.Round(getCurrentY(1), 2).ToString();
            }

            StringBuilder sb = new StringBuilder(300);
            // Lists the first ValidPeakCount peaks, one per line with no line break after the
            // last. Each line is the localized label, then the temperature and derivative in
            // "0.##" format; for example, 78.456 prints as "78.46".
            for (int i = 0; i < fgm.WdMeltResult.ValidPeakCount; i++)
            {

                sb.Append(Qualero.LineGene.I18nHelper.GetMessage("Analysis.ToolTip.PeakTempA", (i + 1)));
                sb.Append(": ");
                sb.Append(fgm.WdMeltResult.Peaks[i].Temp.ToString("0.##"));
                sb.Append(" , ");
                sb.Append(fgm.WdMeltResult.Peaks[i].Derivative.ToString("0.##"));
                if (i != fgm.WdMeltResult.ValidPeakCount - 1)
                {
                    sb.Append(Environment.NewLine);
                }
            }
            // CustomString2 is set only when at least one peak was written.
            if (sb.Length > 0)
            {
                toolTipModel.CustomString2 = sb.ToString();
            }
            toolTipModel.WellName = wellInfo.Well.Name;
            // Ct and concentration are filled only when the model carries an analysis result.
            if (fgm.WdAnalysisResult != null)
            {
                toolTipModel.CtValue = Math.Round(fgm.WdAnalysisResult.Ct, 2).ToString();    // 阈值循环数
                toolTipModel.Concentration = Math.Round(fgm.WdAnalysisResult.Concentration, 2).ToString(); // 相对浓度
            }

            pn.DataContext = toolTipModel;
            return pn;
        }

        private double GetCurrentX(int type)
        {
            var po = getmousePosInData(type);
            double xValue = po.X;
            return xValue;
        }
        /// <summary>
        /// Reads the mouse position relative to the chosen plotter's viewport and converts it to
        /// data coordinates with that viewport's transform. Type 0 uses the fluorescence plotter
        /// and any other type uses the derivative plotter.
        /// </summary>
        private Point getmousePosInData(int type)
        {
            Point p;
            CoordinateTransform c;
            if (type == 0)
            {
                p = Mouse.GetPosition(plotterFlr.Viewport);
                c = plotterFlr.Viewport.Transform;
            }
            else
            {
                p = Mouse.GetPosition(plotterDer.Viewport);
                c = plotterDer.Viewport.Transform;
            }
            var point = p.ScreenToData(c);

            return point;
        }

        private double getCurrentY(int type)
        {
            var po = getmousePosInData(type);
            double yValue = po.Y;
            return yValue;
        }
        /// <summary>
        /// Tries to read Y at currentX from the point list through GraphHelper.GetYCrossValue. If
        /// that throws for any reason, it falls back to the mouse's Y position.
        /// </summary>
        private double getCurrentY(int type, List<Point> pointList, double currentX)
        {
            try
            {
                return GraphHelper.GetYCrossValue(pointList, currentX);
            }
            catch
            {
                return getCurrentY(type);
            }
        }

        /// <summary>
        /// Picks the format from the range. G3 is the default, F0 is used when the span is between
        /// 1000 and 1000000, and G(2 - log) is used when the truncated natural log of the span is
        /// negative. For example, min 0 and max 5000 give F0, so 1234.6 becomes "1235". Min 0 and
        /// max 0.05 give a log of -2 and the format G4, so 0.0123456 becomes "0.01235".
        /// </summary>
        private string getRoundedValue(double min, double max, double value)
        {
            double dValue = value;
            int differenceLog = getDifferenceLog(min, max);

            string formatString = "G3";
            double diff = Math.Abs(max - min);
            if (1000 < diff && diff < 1000000)
            {
                formatString = "F0";
            }
            if (differenceLog < 0)
                formatString = "G" + (-differenceLog + 2).ToString();

            return dValue.ToString(formatString);
        }

        int getDifferenceLog(double min, double max)
        {
            // Math.Log is the natural logarithm, and the cast truncates toward zero: -2.99 becomes
            // -2.
            int log = (int)Math.Log(Math.Abs(max - min));
            return log;
        }

        /// <summary>
        /// Shows the wait cursor when the derivative tab is not already selected. DoEvents lets the
        /// cursor repaint, and TabControl_SelectionChanged sets it back to the arrow.
        /// </summary>
        private void TabItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.tcGraph.SelectedIndex != 1)
            {
                Application.Current.MainWindow.Cursor = Cursors.Wait;
                DispatcherHelper.DoEvents();
            }
        }
        /// <summary>
        /// Becomes true the first time the derivative tab is shown, so the delayed fit below runs
        /// only once.
        /// </summary>
        bool Index1Showed = false;
        DataTemplate toolTipDataTemplate = null;
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Comparing the sender with tcGraph filters out SelectionChanged events that bubble up
            // from inner selectors. On the first switch to tab 1, a one-shot 500 ms
            // background-priority timer fits the derivative plot.
            if (!Index1Showed && sender == tcGraph && tcGraph.SelectedIndex == 1)
            {
                Index1Showed = true;
                DispatcherTimer dt = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, this.Dispatcher);
                dt.Tick +=(s, dte) =>
                {
                    dt.Stop();
                    this.plotterDer.FitToView();
                };
                dt.Interval = TimeSpan.FromMilliseconds(500);
                dt.Start();
            }
            // The cursor is set back on every selection change, including changes that bubble up
            // from inner selectors.
            Application.Current.MainWindow.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// 清除ViewportUI
        /// </summary>
        private void clearViewportUIContainer()
        {
            // Removes every ViewportUIContainer from the derivative plot, using the same
            // decrement-after-remove pattern as clearAllChildGraphs.
            for (int i = 0; i < plotterDer.Children.Count; i++)
            {
                IPlotterElement item = plotterDer.Children[i];
                if (item is ViewportUIContainer)
                {
                    plotterDer.Children.Remove(item);
                    i--;
                }
            }
        }


        #region IDisposable 成员
        public void Dispose()
        {
            // Clears every child of both plotters, including the adjust chart and the threshold
            // line elements.
            this.plotterDer.Children.Clear();
            this.plotterFlr.Children.Clear();
        }
        #endregion

        /// <summary>
        /// Raised by the menu helper; reapplies the adjust line using the helper's current
        /// MinIntensity with no override.
        /// </summary>
        private void menuHelper_SetAdjustPoint(object sender, EventArgs e)
        {
            this.setAdjustPoint();
        }
        /// <summary>
        /// AdjuxstPoint is the data source over AdjustPoints, and AdjustChart is the transparent
        /// graph built from it on the fluorescence plot.
        /// </summary>
        private EnumerableDataSource<SingleFlrLine> AdjuxstPoint;

        private ObservableCollection<SingleFlrLine> AdjustPoints = new ObservableCollection<SingleFlrLine>();
        private LineGraph AdjustChart = null;
        /// <summary>
        /// The height starts from the menu helper's MinIntensity, is replaced by minIntensity when
        /// that is positive, and is raised to at least 400. For example, a menu value of 250 with
        /// no override gives 400, and an override of 500 gives 500. The method does nothing until
        /// the menu helper exists.
        /// </summary>
        private void setAdjustPoint(int minIntensity = -1)
        {
            if (this.menuHelper == null)
            {
                return;
            }
            int intensity = this.menuHelper.MinIntensity;

            if (minIntensity > 0)
            {
                intensity = minIntensity;
            }

            if (intensity < 400)
                intensity = 400;

            // When a melt result now exists and the points were built at X 0, which happens when
            // no well result was available, they are cleared so the line is rebuilt at the real
            // start temperature.
            if (ExperimentViewModel.Experiment.HasMeltResult() && AdjustPoints.Count() > 0 && AdjustPoints[0].FlrHorIndex == 0)
            {
                AdjustPoints.Clear();
            }

            if (AdjustPoints.Count() == 0)
            {
                // The line is a transparent vertical segment at the first well result's StartTemp,
                // from intensity 0 up to the chosen height. A MeltWcResult(0, 0) is used when
                // there are no well results.
                MeltWcResult wcResult = ExperimentViewModel.Experiment.Analysis.Result.MeltResult.AssayResults.SelectMany(x => x.WcResults).FirstOrDefault();
                if (wcResult == null)
                    wcResult = new MeltWcResult(0, 0);
                SingleFlrLine p0 = new SingleFlrLine()
                {
                    FlrHorIndex = (int)wcResult.StartTemp,
                    Intensity = 0
                };
                SingleFlrLine p1 = new SingleFlrLine()
                {
                    FlrHorIndex = (int)wcResult.StartTemp,
                    Intensity = intensity
                };


                AdjustPoints.Add(p0);
                AdjustPoints.Add(p1);
                AdjuxstPoint = new EnumerableDataSource<SingleFlrLine>(AdjustPoints);
                AdjuxstPoint.SetXMapping(x => x.FlrHorIndex);
                AdjuxstPoint.SetYMapping(i => i.Intensity);
                AdjustChart = plotterFlr.AddLineGraph(AdjuxstPoint, Colors.Transparent);
            }
            else
            {
                // When the points already exist, only the top point's intensity changes; X and the
                // chart stay as they are.
                AdjustPoints[1].Intensity = intensity;
            }
        }
    }
}
