/*
 * Shows melt-curve analysis for the current experiment: a plate grid, a melt-curve chart and a
 * result area that can replace them. Setting MainPage binds the plate and chart to the document's
 * experiment view model and subscribes to its analysis-success and view-updated events. Later
 * events rebind the plate to the new result, select all wells and refit the chart. Well selection
 * on the plate is pushed into the chart, and chart zoom events resize the grid columns. The result
 * area builds dye and task-type checkboxes from what the plate uses and passes the checked sets to
 * the result control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Qualero.LineGene.Models;
using System.Data;
using Qualero.LineGene.Services;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Controls.Util;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// Resolves the display color of a dye from the experiment's assay render settings.
    /// </summary>
    public class DyeColorHelper
    {
        /// <summary>
        /// Searches every assay of every detector for the first one whose DyeName equals the dye's
        /// name and converts that assay's background color to a WPF color; First throws if no assay
        /// uses that dye name, so callers must pass dyes that appear in the detectors.
        /// </summary>
        public static System.Windows.Media.Color GetDyeColor(Experiment exp, Dye dye)
        {
            int index = DyeHelper.UsedDyes.Select(d => d.Name).ToList().IndexOf(dye.Name);
            var assays = exp.Detectors.SelectMany(d => d.Assays).ToList();
            return assays.First(a => a.DyeName == dye.Name).RenderSetting.BackColor.DrawingColor2MediaColor();
        }
    }
    /// <summary>
    /// The page to show melt curve analysis data.
    /// </summary>
    public partial class AnalysisMeltCurvePage : UserControl, IPcrSubPage
    {
        DetectorViewModels Detectors;
        /// <summary>
        /// Cleared after each successful analysis, so the next Page_Loaded fits the chart once and
        /// later loads skip the fit.
        /// </summary>
        private bool fittedToView = false;//do not set to view multi times, which may have negative speed impact.
        private IPcrMainPage _MainPage;

        public AnalysisMeltCurvePage()
        {
            this.InitializeComponent();

            // Zoom requests from the chart only change the column widths of mainGrid here.
            this.ctrlMeltCurveAnalysis.OnZoomIn += new EventHandler<EventArgs>(ctrlCtCurveAnalysis_OnZoomIn);
            this.ctrlMeltCurveAnalysis.OnZoomOut += new EventHandler<EventArgs>(ctrlCtCurveAnalysis_OnZoomOut);

            ctrlMeltCurveAnalysis.OnMeltThresholdChanged += new EventHandler<EventArgs>(ctrlMeltCurveAnalysis_OnMeltThresholdChanged);
            ctrlPlate.OnWellSelectChanged += new PlateControl.WellSelectChanged(ctrlPlate_OnWellSelectChanged);

            ctrlAnalysisResult.IsShowMeltSummary = true;
        }

        /// <summary>
        /// Passes the plate's selected cells to the chart and refits it, so the plotted curves
        /// follow the plate selection.
        /// </summary>
        void ctrlPlate_OnWellSelectChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            this.ctrlMeltCurveAnalysis.SelectedWell = ctrlPlate.SelectCell;
            this.ctrlMeltCurveAnalysis.FitToView();
        }

        /// <summary>
        /// Page Load event call back.
        /// </summary>
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Pages with no result at all return before anything is bound, leaving the fit flag
            // unchanged so the fit still happens on a later load.
            Experiment exp = _MainPage.BaseDocument.Experiment;
            if (false == exp.HasResult())
            {
                return;
            }
            // The result and the selection of imported curve items are reapplied on every load,
            // unlike the one-time fit below.
            if (null != MainPage.BaseDocument.Experiment.Analysis.Result)
            {
                this.ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
                ctrlPlate.SelectAllImportedCurveItems();
            }

            if (this.fittedToView == false)
            {
                this.ctrlMeltCurveAnalysis.FitToView();               
                this.fittedToView = true;
            }
        }

        void ExperimentViewModel_OnAnalysisSuccessEvent(object sender, EventArgs e)
        {
            // Analyses that produce no melt result leave this page as it was.
            if (false == _MainPage.BaseDocument.Experiment.HasMeltResult()) return;

            using (PerformanceHelper.Start(this, "ExperimentViewModel_OnAnalysisSuccessEvent"))
            {
                AppHelper.IsAnalysisFinsh = true;

                // Cleared so the next Page_Loaded fits the chart again for the new data.
                this.fittedToView = false;
                this.ctrlMeltCurveAnalysis.ExperimentViewModel = _MainPage.BaseDocument.ExperimentViewModel;
                this.ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;

                // All wells are selected before SelectCell is read, so the chart receives the
                // whole plate.
                ctrlPlate.SelectAll();
                this.ctrlMeltCurveAnalysis.SelectedWell = ctrlPlate.SelectCell;
                this.ctrlMeltCurveAnalysis.FitToView();
            }
            // Runs outside the timed block and passes the document for a further, deferred fit
            // request after the immediate one.
            this.ctrlMeltCurveAnalysis.DelayFitToViewIfPlotterVisible(MainPage.BaseDocument);
        }

        void ctrlMeltCurveAnalysis_OnMeltThresholdChanged(object sender, EventArgs e)
        {
            // A changed melt threshold is reflected in the plate's temperature columns.
            this.ctrlPlate.UpdateTempColumns();
        }

        void ctrlCtCurveAnalysis_OnZoomOut(object sender, EventArgs e)
        {
            // Zooming out gives columns 0 and 2 equal star widths, so the chart and the side
            // column share the space again.
            this.mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            this.mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(1, GridUnitType.Star);
        }

        void ctrlCtCurveAnalysis_OnZoomIn(object sender, EventArgs e)
        {
            this.mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            // Zooming in sets column 2 to zero width, so column 0 takes all the star space.
            this.mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0);
        }

        void ExperimentViewModel_OnViewUpdated(object sender, EventArgs e)
        {
            // The plate is rebound and fully selected before it is resized to its render size.
            this.loadPlate();
            this.ctrlPlate.SetPlateAsRenderSize();
        }

        private void loadPlate()
        {
            // Binds the plate to the well view models of the plate settings and selects every
            // well.
            PlateViewModel plateVM = this._MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            this.ctrlPlate.InitDataBind(plateVM);
            this.ctrlPlate.SelectAll();
        }

        #region IPcrSubPage members

        public IPcrMainPage MainPage
        {
            get { return this._MainPage; }
            // A null value is stored but skips all binding and event subscription.
            set
            {
                this._MainPage = value;
                if (null == this._MainPage) return;

                Detectors = this._MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors;

                this.ctrlMeltCurveAnalysis.ExperimentViewModel = _MainPage.BaseDocument.ExperimentViewModel;
                this._MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent += new EventHandler<EventArgs>(ExperimentViewModel_OnAnalysisSuccessEvent);
                this._MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated += new EventHandler<EventArgs>(ExperimentViewModel_OnViewUpdated);

                this.loadPlate();
                // IsForMelt is set after loadPlate, and the result is attached only when a melt
                // result exists.
                ctrlPlate.IsForMelt = true;
                if (_MainPage.BaseDocument.Experiment.HasMeltResult())
                {
                    ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
                }
            }
        }

        public object Data_Context
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public void PageNavigated()
        {
        }

        /// <summary>
        /// Leaving the page is always allowed.
        /// </summary>
        public bool RequireNavigateOut()
        {
            return true;
        }

        public bool RequireNavigateIn()
        {
            // 没有熔解结果时禁止进入本页面
            if (!MainPage.BaseDocument.Experiment.HasMeltResult())
            {
                return false;
            }
            return true;
        }
        #endregion

        public void Dispose()
        {
            // Disposes the three child controls.
            this.ctrlMeltCurveAnalysis.Dispose();
            this.ctrlPlate.Dispose();
            this.ctrlAnalysisResult.Dispose();
        }
        #region 分析结果

        /// <summary>
        /// 显示分析结果区域
        /// </summary>
        private void btnShowAnalysisResult_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the chart/plate grid for the result grid; the result control gets the view
            // model before the filter checkboxes are built.
            this.mainGrid.Visibility = System.Windows.Visibility.Collapsed;
            this.gridAnalysisInfo.Visibility = System.Windows.Visibility.Visible;

            this.ctrlAnalysisResult.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;
            createAnalysisResultPageButtons();
        }
        /// <summary>
        /// 隐藏分析结果区
        /// </summary>
        private void btnColseAnalysisInfo_Click(object sender, RoutedEventArgs e)
        {
            this.mainGrid.Visibility = System.Windows.Visibility.Visible;
            this.gridAnalysisInfo.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// With keepSelection false, every used dye and task type starts checked and both panels
        /// are rebuilt. With true, existing checkboxes whose tag is still in use are counted and
        /// their checked state kept. A panel is rebuilt unless keepSelection is set, every used
        /// item already has a checkbox and the panel holds exactly that many children. Example: 3
        /// used dyes and 3 matching boxes means no rebuild and DisplayedDyes is unchanged; 2 used
        /// dyes with 3 boxes (2 matching) means a rebuild with 2 boxes that keep their checked
        /// state.
        /// </summary>
        private void createAnalysisResultPageButtons(bool keepSelection= false)
        {            
            IList<string> selectedDyeNames = new List<string>();
            IList<AssayTaskType> selectedTaskTypes = new List<AssayTaskType>();
            // Contains below compares Dye objects with the Dye type's equality, while the
            // selection is tracked by dye name.
            Dye[] usedDyes = this.MainPage.BaseDocument.Experiment.GetPlateUsedDyes();
            List<AssayTaskType> usedTaskType = getUsedTaskType();
            // Counts existing checkboxes whose tag is still in use, not unchecked ones.
            int uncheckCount = 0;
            int tastUncheckCount = 0;
            if (keepSelection)
            {
                foreach (CheckBox cb in spDye.Children.OfType<CheckBox>())
                {
                    Dye d = (Dye)cb.Tag;
                    if (usedDyes.Contains(d))
                    {
                        uncheckCount++;
                        if (cb.IsChecked == true)
                            selectedDyeNames.Add(d.Name);
                    }
                }
                foreach (CheckBox cb in spTaskType.Children.OfType<CheckBox>())
                {
                    var tasktype = (AssayTaskType)cb.Tag;
                    if (usedTaskType.Contains(tasktype))
                    {
                        tastUncheckCount++;
                        if (cb.IsChecked == true)
                            selectedTaskTypes.Add(tasktype);
                    }
                }
            }
            else
            {
                foreach (Dye d in usedDyes) selectedDyeNames.Add(d.Name);
                foreach (AssayTaskType tasktype in usedTaskType) selectedTaskTypes.Add(tasktype);
            }

            if (!(keepSelection && uncheckCount == usedDyes.Length)
                || !(this.spDye.Children.Count == usedDyes.Length))
            {
                this.spDye.Children.Clear();
                foreach (Dye d in usedDyes)
                {
                    CheckBox cb = new CheckBox();
                    cb.Margin = new Thickness(5, 0, 0, 0);
                    cb.IsChecked = selectedDyeNames.Contains(d.Name);
                    TextBlock tb = new TextBlock();
                    tb.Text = d.Name;
                    // GetDyeColor is called for the text and again for the tooltip; it throws for
                    // a plate dye that no assay uses.
                    tb.Foreground = new SolidColorBrush(DyeColorHelper.GetDyeColor(MainPage.BaseDocument.Experiment, d));
                    cb.Content = tb;
                    cb.Tag = d;
                    cb.Click += new RoutedEventHandler(tb_Click);
                    cb.ToolTip = createTooltip(tb.Text, DyeColorHelper.GetDyeColor(MainPage.BaseDocument.Experiment, d));
                    this.spDye.Children.Add(cb);
                }
                // The result control's filter is updated only when the panel is rebuilt; checkbox
                // clicks update it through tb_Click.
                this.ctrlAnalysisResult.DisplayedDyes = selectedDyeNames;
            }
            // Task types follow the same rebuild rule as dyes.
            if (!(keepSelection && tastUncheckCount == usedTaskType.Count)
                || !(this.spTaskType.Children.Count == usedTaskType.Count))
            {
                this.spTaskType.Children.Clear();
                foreach (AssayTaskType tasktype in usedTaskType)
                {
                    CheckBox cb = new CheckBox();
                    cb.Margin = new Thickness(5, 0, 0, 0);//左边留出checkBox的距离
                    cb.IsChecked = selectedTaskTypes.Contains(tasktype);
                    TextBlock tb = new TextBlock();
                    tb.Text = tasktype.GetLocalizationString();
                    tb.Foreground = Brushes.Black;
                    cb.Content = tb;
                    cb.Tag = tasktype;
                    cb.Click += new RoutedEventHandler(tbTaksType_Click);
                    cb.ToolTip = createTooltip(tb.Text, Colors.Black);
                    this.spTaskType.Children.Add(cb);
                }
                this.ctrlAnalysisResult.DisplayedTaskType = selectedTaskTypes;
            }
            
        }
        private FrameworkElement createTooltip(string str, System.Windows.Media.Color c)
        {
            return new TextBlock()
            {
                Text = str,
                Foreground = new SolidColorBrush(c)
            };
        }
        /// <summary>
        /// Collects the task types of all assay tasks in all wells, without duplicates and in order
        /// of first appearance.
        /// </summary>
        private List<AssayTaskType> getUsedTaskType()
        {
            return MainPage.BaseDocument.Experiment.Plate.Wells
                            .SelectMany(w => w.Tasks.SelectMany(t => t.AssayTasks.Select(a => a.TaskType))).Distinct().ToList();
        }
        /// <summary>
        /// Recomputes the full list of checked dye names from every child of spDye and hands it to
        /// the result control.
        /// </summary>
        void tb_Click(object sender, RoutedEventArgs e)
        {
            List<string> selectedDyeNames = new List<string>();
            foreach (CheckBox cb in this.spDye.Children)
            {
                if (cb.Tag != null && cb.IsChecked == true)
                {
                    selectedDyeNames.Add(((Dye)cb.Tag).Name);
                }
            }
            this.ctrlAnalysisResult.DisplayedDyes = selectedDyeNames;
        }
        /// <summary>
        /// Recomputes the full list of checked task types from every child of spTaskType and hands
        /// it to the result control.
        /// </summary>
        void tbTaksType_Click(object sender, RoutedEventArgs e)
        {
            List<AssayTaskType> selectedTasks = new List<AssayTaskType>();
            foreach (CheckBox cb in this.spTaskType.Children)
            {
                if (cb.Tag != null && cb.IsChecked == true)
                {
                    selectedTasks.Add((AssayTaskType)cb.Tag);
                }
            }
            this.ctrlAnalysisResult.DisplayedTaskType = selectedTasks;
        }

        #endregion
    }
}
