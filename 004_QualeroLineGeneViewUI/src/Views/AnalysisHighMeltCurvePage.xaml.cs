/*
 * Shows a high-resolution melt curve chart beside a plate of wells, and an analysis result panel
 * that replaces them when opened. Setting MainPage links the page to the experiment view model and
 * loads the plate wells. After an analysis with a melt result, the page binds the result to the
 * plate, selects every well and fits the chart. Wells picked on the plate are passed to the chart,
 * and threshold changes refresh the plate's temperature columns. The result panel is filtered by
 * dye and task type checkboxes built from what the plate uses. Most members read MainPage, so it
 * must be set before the page loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using System.Windows.Controls.DataVisualization.Charting;
using Qualero.LineGene.Services;
using Qualero.LineGene.ExtBase;
using Microsoft.Windows.Controls;
using System.Windows.Media.Animation;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.HRM;
using System.Collections;
using Qualero.LineGene.View.Commons.Util;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// AnalysisHighMeltCurvePage.xaml 的交互逻辑
    /// </summary>
    public partial class AnalysisHighMeltCurvePage : UserControl, IPcrSubPage, IDisposable
    {
        /// <summary>
        /// Subscribes once to the child controls' events: zoom changes column widths, threshold
        /// changes refresh the plate, and well selection is passed to the chart.
        /// </summary>
        public AnalysisHighMeltCurvePage()
        {
            InitializeComponent();

            ctrlHighMeltCurveAnalysis.OnZoomIn += new EventHandler<EventArgs>(ctrlCtCurveAnalysis_OnZoomIn);
            ctrlHighMeltCurveAnalysis.OnZoomOut += new EventHandler<EventArgs>(ctrlCtCurveAnalysis_OnZoomOut);
            ctrlHighMeltCurveAnalysis.OnMeltThresholdChanged += new EventHandler<EventArgs>(ctrlMeltCurveAnalysis_OnMeltThresholdChanged);

            ctrlPlate.OnWellSelectChanged += new PlateControl.WellSelectChanged(ctrlPlate_OnWellSelectChanged);

            ctrlAnalysisResult.IsShowMeltSummary = true;
        }

       private void ctrlPlate_OnWellSelectChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
       {
           // Every plate selection change is copied to the chart's SelectedWell.
           ctrlHighMeltCurveAnalysis.SelectedWell = ctrlPlate.SelectCell;
       }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Experiment experiment = _MainPage.BaseDocument.Experiment;

            // With no result yet, loading leaves the plate and chart untouched, and the fitted
            // flag is not consumed.
            if (!experiment.HasResult())
            {
                return;
            }

            if (MainPage.BaseDocument.Experiment.Analysis.Result != null)
            {
                ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
                // On load, only imported curve items are selected, unlike the success handler,
                // which selects every well.
                ctrlPlate.SelectAllImportedCurveItems();
            }

            // The chart is fitted only on the first load after each successful analysis, so
            // returning to the page keeps the user's zoom.
            if (!fittedToView)
            {
                ctrlHighMeltCurveAnalysis.FitToView();
                fittedToView = true;
            }
        }

        /// <summary>
        /// Set by Page_Loaded after fitting; cleared by the analysis success handler so the next
        /// load fits again.
        /// </summary>
        private bool fittedToView = false;
        private void ExperimentViewModel_OnAnalysisSuccessEvent(object sender, EventArgs e)
        {
            // Analyses that produce no melt result leave this page unchanged.
            if (!_MainPage.BaseDocument.Experiment.HasMeltResult()) return;
            using (PerformanceHelper.Start(this, "ExperimentViewModel_OnAnalysisSuccessEvent"))
            {
                AppHelper.IsAnalysisFinsh = true;
                // Cleared so the next Page_Loaded fits the chart again for the new data.
                this.fittedToView = false;
                ctrlHighMeltCurveAnalysis.ExperimentViewModel = _MainPage.BaseDocument.ExperimentViewModel;
                ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
                // SelectAll runs before SelectCell is read, so the chart receives every well of
                // the new result.
                ctrlPlate.SelectAll();
                ctrlHighMeltCurveAnalysis.SelectedWell = ctrlPlate.SelectCell;
                ctrlHighMeltCurveAnalysis.FitToView();
            }
            // A second, deferred fit request follows the immediate FitToView, outside the
            // PerformanceHelper scope.
            ctrlHighMeltCurveAnalysis.DelayFitToViewIfPlotterVisible();
        }

        private void ctrlMeltCurveAnalysis_OnMeltThresholdChanged(object sender, EventArgs e)
        {
            // Each threshold change rebuilds the plate's temperature columns.
            ctrlPlate.UpdateTempColumns();
        }

        private void ctrlCtCurveAnalysis_OnZoomOut(object sender, EventArgs e)
        {
            // Zooming out gives columns 0 and 2 equal star widths again; column 1 is not changed.
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1,GridUnitType.Star);
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(1, GridUnitType.Star);
        }

        private void ctrlCtCurveAnalysis_OnZoomIn(object sender, EventArgs e)
        {
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            // Zooming in sets column 2 to zero width, so column 0 takes its star space.
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0);
        }

        private void ExperimentViewModel_OnViewUpdated(object sender, EventArgs e)
        {
            // The plate is rebound to the current wells before it is resized to its rendered size.
            loadPlate();
            ctrlPlate.SetPlateAsRenderSize();
        }

        private void loadPlate()
        {
            // Rebinding replaces the plate's wells and then selects all of them.
            PlateViewModel wells = _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            ctrlPlate.InitDataBind(wells);
            ctrlPlate.SelectAll();
        }

        #region IPcrSubPage Members

        public IPcrMainPage MainPage
        {
            get
            {
                return _MainPage;
            }
            set
            {
                // A null value is stored, and the method then returns before any wiring.
                _MainPage = value;

                if (_MainPage == null) return;

                this.Detectors = _MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors;
                ctrlHighMeltCurveAnalysis.ExperimentViewModel = _MainPage.BaseDocument.ExperimentViewModel;
                // Each non-null assignment adds these two subscriptions.
                _MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent += new EventHandler<EventArgs>(ExperimentViewModel_OnAnalysisSuccessEvent);
                _MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated += new EventHandler<EventArgs>(ExperimentViewModel_OnViewUpdated);

                loadPlate();
                // The melt mode flag is set after the wells are bound.
                ctrlPlate.IsForMelt = true;

                // The result is bound to the plate only when a melt result already exists.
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
        /// Leaving this page is never blocked.
        /// </summary>
        public bool RequireNavigateOut()
        {
            return true;
        }

        private Models.ViewModels.DetectorViewModels Detectors;
        private IPcrMainPage _MainPage;

        public bool RequireNavigateIn()
        {
            // The page can be entered only after the experiment has a melt result.
            if (!MainPage.BaseDocument.Experiment.HasMeltResult())
            {
                return false;
            }

            return true;
        }
        #endregion



        /// <summary>
        /// Disposes the three child controls; the page's own event subscriptions are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            ctrlHighMeltCurveAnalysis.Dispose();
            ctrlPlate.Dispose();
            ctrlAnalysisResult.Dispose();
        }

        private void btnShowAnalysisResult_Click(object sender, RoutedEventArgs e)
        {
            // The result panel replaces the chart and plate grid; closing it swaps them back.
            this.mainGrid.Visibility = System.Windows.Visibility.Collapsed;
            this.gridAnalysisInfo.Visibility = System.Windows.Visibility.Visible;

            // The view model is given to the result control before the filter buttons set its
            // displayed dyes and task types.
            ctrlAnalysisResult.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;

            createAnalysisResultPageButtons();
        }

        private void btnColseAnalysisInfo_Click(object sender, RoutedEventArgs e)
        {
            this.mainGrid.Visibility = System.Windows.Visibility.Visible;
            this.gridAnalysisInfo.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the dye and task type checkbox filters and passes the checked values to the
        /// result control. With keepSelection, existing checkboxes keep their state when their
        /// value is still used. Example: three used dyes and three matching boxes means nothing is
        /// rebuilt and DisplayedDyes is not reassigned. If a fourth dye appears, the count becomes
        /// 3 against 4, so the boxes are rebuilt: the old ones keep their checks and the new one
        /// starts unchecked.
        /// </summary>
        private void createAnalysisResultPageButtons(bool keepSelection = false)
        {
            IList<string> selectedDyes = new List<string>();
            IList<AssayTaskType> selectedTaskType = new List<AssayTaskType>();

            Dye[] usedDyes = MainPage.BaseDocument.Experiment.GetPlateUsedDyes();
            List<AssayTaskType> usedTaskType = getUsedTaskType();

            int selectedCount = 0;
            int selectedCountTaskType = 0;

            //Keep Selection
            if (keepSelection)
            {
                foreach (CheckBox cb in spDye.Children.OfType<CheckBox>())
                {
                    Dye d = (Dye)cb.Tag;
                    // Only boxes whose dye is still used on the plate are counted or carry their
                    // checked state forward.
                    if (usedDyes.Contains(d))
                    {
                        selectedCount++;
                        if (cb.IsChecked == true)
                            selectedDyes.Add(d.Name);
                    }
                }

                foreach (CheckBox cb in spTaskType.Children.OfType<CheckBox>())
                {
                    AssayTaskType t = (AssayTaskType)cb.Tag;
                    if (usedTaskType.Contains(t))
                    {
                        selectedCountTaskType++;
                        if (cb.IsChecked == true)
                            selectedTaskType.Add(t);
                    }
                }
            }
            else
            {
                // Without keepSelection, every used dye and task type starts checked.
                foreach (Dye d in usedDyes)
                    selectedDyes.Add(d.Name);
                foreach (AssayTaskType t in usedTaskType)
                    selectedTaskType.Add(t);
            }

            //Dye
            if (!(keepSelection && selectedCount == usedDyes.Length && spDye.Children.Count == usedDyes.Length))
            {
                spDye.Children.Clear();
                foreach (Dye d in usedDyes)
                {
                    CheckBox cb = new CheckBox();
                    cb.Margin = new Thickness(5, 0, 0, 0);
                    // The checked state is matched by dye name, not by Dye instance.
                    cb.IsChecked = selectedDyes.Contains(d.Name);

                    TextBlock tb = new TextBlock();
                    tb.Text = d.Name;
                    tb.Foreground = new SolidColorBrush(DyeColorHelper.GetDyeColor(MainPage.BaseDocument.Experiment, d));
                    cb.Content = tb;
                    cb.Tag = d;
                    cb.Click += new RoutedEventHandler(tb_Click);
                    cb.ToolTip = createTooltip(tb.Text, DyeColorHelper.GetDyeColor(MainPage.BaseDocument.Experiment, d));

                    spDye.Children.Add(cb);
                }
                // DisplayedDyes is reassigned only when the boxes are rebuilt.
                this.ctrlAnalysisResult.DisplayedDyes = selectedDyes;
            }

            //  Task type
            if (!(keepSelection && selectedCountTaskType == usedTaskType.Count && spTaskType.Children.Count == usedTaskType.Count))
            {
                spTaskType.Children.Clear();
                foreach (AssayTaskType t in usedTaskType)
                {
                    CheckBox cb = new CheckBox();
                    cb.Margin = new System.Windows.Thickness(5, 0, 0, 0);
                    cb.IsChecked = selectedTaskType.Contains(t);
                    TextBlock tb = new TextBlock();
                    // The label is the localized enum text, drawn in black.
                    tb.Text = EnumHelper.GetLocalizationString(t);
                    tb.Foreground = Brushes.Black;
                    cb.Content = tb;
                    cb.Tag = t;
                    cb.Click += new RoutedEventHandler(tbTaksType_Click);
                    cb.ToolTip = createTooltip(tb.Text, Colors.Black);

                    spTaskType.Children.Add(cb);
                }
                this.ctrlAnalysisResult.DisplayedTaskType = selectedTaskType;
            }
        }

        /// <summary>
        /// 创建tooltip
        /// </summary>
        private FrameworkElement createTooltip(string str, Color c)
        {
            TextBlock tb = new TextBlock();
            tb.Text = str;
            tb.Foreground = new SolidColorBrush(c);

            return tb;
        }

        private List<AssayTaskType> getUsedTaskType()
        {
            // Flattens every plate well's tasks into their assay task types and removes
            // duplicates, keeping first-seen order. All wells count, not just the selected ones.
            return MainPage.BaseDocument.Experiment.Plate.Wells.SelectMany(w => w.Tasks.SelectMany(t => t.AssayTasks.Select(a => a.TaskType))).Distinct().ToList();
        }

        private void tb_Click(object sender, RoutedEventArgs e)
        {
            // Each click rebuilds the whole list from every dye checkbox, so the clicked box needs
            // no special handling. Boxes without a Tag are skipped.
            List<string> selectdDyes = new List<string>();

            foreach (CheckBox cb in spDye.Children)
            {
                if (cb.Tag != null && cb.IsChecked == true)
                {
                    selectdDyes.Add(((Dye)cb.Tag).Name);
                }
            }
            ctrlAnalysisResult.DisplayedDyes = selectdDyes;
        }

        private void tbTaksType_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt from all task type checkboxes on every click, in the same way as the dye
            // filter.
            List<AssayTaskType> selectdTaskType = new List<AssayTaskType>();

            foreach (CheckBox cb in spTaskType.Children)
            {
                if (cb.Tag != null && cb.IsChecked == true)
                {
                    selectdTaskType.Add((AssayTaskType)cb.Tag);
                }
            }
            ctrlAnalysisResult.DisplayedTaskType = selectdTaskType;
        }
    }
}
