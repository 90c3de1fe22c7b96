/*
 * Shows the experiment's per-well fluorescence curves next to a plate grid, a target/sample/task
 * selector and an analysis-result panel, and keeps all four in step. Setting MainPage subscribes
 * to the experiment view model's analysis-success and view-updated events, binds the plate and,
 * when quantitative results exist, builds a channel-by-well curve array and hands it to the curve
 * control. Selection changes from the plate or selector end in filterCurveGraph, which asks the
 * curve control to show only curves for the current target item and selected wells. Threshold
 * edits flow both ways between the curve control and the selector's current threshold holder. Dye
 * and task checkboxes built here decide which rows the result panel shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.Algorithms.Core;
using Qualero.LineGene.Models;
using Qualero.LineGene.Models.Setting.SoftSetting;
using Qualero.LineGene.Models.Setting.ViewSetting;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Events.Models;
using Qualero.LineGene.View.Models.Commons.Util;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls.Controllers;
using Qualero.LineGene.View.Models.ViewModels.Analysis;
using Qualero.LineGene.View.UI.Controls.Renderers.Layers;
using Microsoft.Windows.Controls;
using System.Windows.Threading;
using Qualero.LineGene.Models.Enums;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Enums;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// CtCurvePage.xaml 的交互逻辑
    /// </summary>
    public partial class AnalysisCtCurvePage : UserControl, IPcrSubPage, IDisposable
    {
        private DetectorViewModels Detectors;
        /// <summary>
        /// Null until the MainPage setter runs; Page_Loaded dereferences it without a check, so the
        /// page expects MainPage to be assigned before it is loaded.
        /// </summary>
        private IPcrMainPage _MainPage;

        #region 改动
        /// <summary>
        /// 改变通道故改变
        /// </summary>
        private TargetSelectItem SelectedItem
        {
            get
            {


                // Read live from the selector on every access, unlike selectedWell, so it always
                // reflects the current target item.
                return ctrlTargetAndColorSelect.SelectedItem;
            }
        }
        /// <summary>
        /// 改变孔选择改变
        /// </summary>
        private IList<WellViewModel> chaceSelectedWell = null;//添加缓存
        private IList<WellViewModel> selectedWell
        {
            get
            {

                // Filled lazily from the plate's current selection; every handler that changes the
                // plate selection resets chaceSelectedWell to null before filtering, otherwise the
                // curve filter would keep using the previous wells.
                if (chaceSelectedWell == null)
                {
                    chaceSelectedWell = ctrlPlate.SelectCell;
                }
                return chaceSelectedWell;
            }
        }
        /// <summary>
        /// Indexed [channel, well]; null until initCurveCtrl builds it, and a slot stays null for a
        /// well with no intensities or an omitted plate well.
        /// </summary>
        private ObservableCollection<SingleFlrLine>[,] singleFlrLineArray = null;//单通道数据
        /// <summary>
        /// While true, analysis-setting changes from the selector are not forwarded to
        /// FireSettingChanged; set on load from IsPlateSettingChanged(-1) and cleared after each
        /// successful analysis.
        /// </summary>
        private bool loadedPlateChanged = false;

        /// <summary>
        /// Set by the sample and task handlers just before they change the plate selection, so the
        /// resulting well-selection event does not reset the selector combo to "all"; that handler
        /// clears it again.
        /// </summary>
        private bool isSelected = false;

        /// <summary>
        /// plate有没有改变
        /// </summary>
        private bool plateChenged { get; set; }
        #endregion

        /// <summary>
        /// Last target item picked, reapplied to the curve control when the plot mode switches back
        /// to target.
        /// </summary>
        private TargetSelectItem selectItem = null;//为获得更新数据用

        #region 分析设置信息
        private AnalysisSettingInfoModel analysisSettingInfoModel
        {
            get
            {
                return MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel;
            }
        }
        #endregion

        /// <summary>
        /// Only wires events between child controls; events from the experiment view model are
        /// attached later, in the MainPage setter.
        /// </summary>
        public AnalysisCtCurvePage()
        {
            InitializeComponent();


            ctrlCtCurveAnalysis.OnZoomIn += ctrlCtCurveAnalysis_OnZoomIn;
            ctrlCtCurveAnalysis.OnZoomOut += ctrlCtCurveAnalysis_OnZoomOut;
            ctrlCtCurveAnalysis.OnThresholdChanged += ctrlCtCurveAnalysis_OnThresholdChanged;
            ctrlCtCurveAnalysis.OnThresholdMaxValueChanged += ctrlCtCurveAnalysis_OnThresholdMaxValueChanged;//新增


            ctrlTargetAndColorSelect.OnTargetSelectChanged += ctrlTargetDisplay_OnTargetCheckChanged;
            ctrlTargetAndColorSelect.OnAnalysisSettingChanged += ctrlTargetAndColorSelect_OnAnalysisSettingChanged;
            ctrlTargetAndColorSelect.OnThresholdChanged += ctrlTargetAndColorSelect_OnThresholdChanged;
            ctrlPlate.OnWellSelectChanged += ctrlPlate_OnWellSelectChanged;
            ctrlPlate.OnStdItemsSelcted += ctrlPlate_OnStdItemsSelcted;

            ctrlTargetAndColorSelect.OnWellSelectChanged += ctrlTargetDisplay_OnWellCheckChanged;
            ctrlTargetAndColorSelect.OnSampleSelectChanged += ctrlTargetDisplay_OnSampleCheckChanged;
            ctrlTargetAndColorSelect.OnTaskSelectChanged += ctrlTargetDisplay_OnTaskCheckChanged;

        }

        void ctrlCtCurveAnalysis_OnThresholdMaxValueChanged(object sender, LineGene.View.Models.Events.ChangedEventArgs<double?> e)
        {
            // The value is nullable, so the selector can receive null as the maximum threshold.
            ctrlTargetAndColorSelect.MaxThreshold = e.NewValue;
        }

        void ctrlPlate_OnWellSelectChanged(object sender, Microsoft.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // Order matters: the cache is cleared first so filterCurveGraph reads the new plate
            // selection, then the view is refit.
            chaceSelectedWell = null;
            filterCurveGraph(true);
            // Skipped when the change came from a sample or task pick, so that pick stays shown in
            // the selector.
            if (!isSelected)
                this.ctrlTargetAndColorSelect.setComboxSelectAll();//设默认样本
            isSelected = false;
            
        }
        void ctrlTargetDisplay_OnSampleCheckChanged(TargetSelectItem item)
        {
            if (item == null)
                return;
            isSelected = true;
            // Selects every well whose SampleId equals the item's value; if none match, the plate
            // ends up with an empty selection.
            var wells = ctrlPlate.WellViewModelList.Where(x => x.SampleId == item.Value).ToList();
            ctrlPlate.SetSelectedCells(wells);
        }
        void ctrlTargetDisplay_OnTaskCheckChanged(TargetSelectItem item)
        {
            if (item == null)
                return;
            isSelected = true;
            // Rebuilds the same sorted list of task display texts that Page_Loaded gives the
            // selector, so the item's text can be mapped back to an AssayTaskType.
            var tasks = ctrlPlate.WellViewModelList.SelectMany(well => well.Targets.Select(x => x.TaskType)).Distinct().Select(x => new KeyValuePair<string, AssayTaskType>(x.GetEnumText(), x)).OrderBy(x => x.Key).ToList();
            // If no text matches, FirstOrDefault returns a default pair whose Value is the enum's
            // default value, and wells with that task type are selected.
            var taskType = tasks.Where(x => x.Key == item.Value).FirstOrDefault().Value;
            var wells = ctrlPlate.WellViewModelList.Where(x => x.Targets.Any(y => y.TaskType == taskType)).ToList();
            ctrlPlate.SetSelectedCells(wells);
        }
        void ctrlTargetDisplay_OnWellCheckChanged(TargetSelectItem item)//改变
        {
            if (item == null)
                return;
            // Sample and task plot modes hide the threshold line; target mode reapplies the last
            // target item so its threshold display returns.
            if (item.Text.Equals(I18nHelper.GetMessage("Analysis.Plot.Sample")))
            {
                ctrlCtCurveAnalysis.setThresholdVisible(Visibility.Collapsed);
            }
            else if (item.Text.Equals(I18nHelper.GetMessage("Analysis.Plot.Task")))
            {
                ctrlCtCurveAnalysis.setThresholdVisible(Visibility.Collapsed);
            }
            else if (item.Text.Equals(I18nHelper.GetMessage("Analysis.Plot.Target")))
            {
                ///重置阈值
                if (selectItem != null)
                    ctrlCtCurveAnalysis.showHiddenContainerContent(selectItem);
            }

            // Whatever the mode, the plate is reset to all wells and the cache cleared before the
            // curves are refiltered.
            this.ctrlPlate.SelectAll();
            chaceSelectedWell = null;
            filterCurveGraph(true);
        }
        void ctrlTargetDisplay_OnTargetCheckChanged(TargetSelectItem item)
        {
            selectItem = item;
            ctrlCtCurveAnalysis.showHiddenContainerContent(item);
            
            // Thresholds are copied into the curve control before filtering so the redrawn curves
            // use the new target's threshold and SD threshold.
            if(ctrlTargetAndColorSelect.CurrentThresholdHolder!=null){
                ctrlCtCurveAnalysis.ThresholdValue = ctrlTargetAndColorSelect.CurrentThresholdHolder.Threshold;
                ctrlCtCurveAnalysis.SDThresholdValue = ctrlTargetAndColorSelect.CurrentThresholdHolder.SDThreshold;
            }

            filterCurveGraph(true);


            // The null check comes after showHiddenContainerContent and filterCurveGraph, so those
            // calls do receive a null item; only the plate selection step is skipped.
            if (item == null)
                return;

            // For other items the text is split on '-': "GeneA-FAM" selects wells having target
            // "GeneA" with dye "FAM"; "A-B-C" gives target "A" and dye "C", and text with no dash
            // uses the whole text for both.
            if (item.Text == I18nHelper.GetMessage("Target.All"))
                ctrlPlate.SelectAll();
            else

                ctrlPlate.SetSelectedCells(ctrlPlate.WellViewModelList.Where(x => x.Targets.Any(y => y.TargetName == item.Text.Split('-').First()&&y.DyeName==item.Text.Split('-').Last())).ToList());
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {

            var exp = _MainPage.BaseDocument.Experiment;
            // Without experiment data nothing is bound, so the plate, curves and selector lists
            // stay as they are.
            if (!exp.HasResult())//若无实验数据即没有可显示的数据则直接返回
            {
                return;
            }

            if (MainPage.BaseDocument.Experiment.Analysis.Result != null)
            {
                ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;

                ctrlPlate.SelectAllImportedCurveItems();
            }


            ///加载时默认布板改变
            loadedPlateChanged = analysisSettingInfoModel.IsPlateSettingChanged(-1);

            // Existing curve data is only refiltered, without refitting, so a reload keeps the
            // current zoom.
            if (singleFlrLineArray != null)
            {
                filterCurveGraph(false);
            }


            // Passing true keeps the user's dye and task checkbox states when the used dyes and
            // tasks have not changed.
            createAnalysisResultPageButtons(true);


            // Distinct task types from all well targets, turned into display text and sorted by
            // it; the Contains check drops two types that share the same text.
            var list = ctrlPlate.WellViewModelList.SelectMany(well => well.Targets.Select(x => x.TaskType)).Distinct().Select(x => new KeyValuePair<string, AssayTaskType>(x.GetEnumText(), x)).OrderBy(x => x.Key).ToList();
            ctrlTargetAndColorSelect.tasks = new List<string>();
     
            foreach(var pair in list){
                if (!ctrlTargetAndColorSelect.tasks.Contains(pair.Key))
                    ctrlTargetAndColorSelect.tasks.Add(pair.Key);
            
            }

            // Empty sample ids are dropped before de-duplicating and sorting, so unnamed wells get
            // no selector entry.
            var sampleIds = ctrlPlate.WellViewModelList.Select(x => x.SampleId).Where(x=>!string.IsNullOrEmpty(x)).Distinct().OrderBy(x=>x).ToList();
            ctrlTargetAndColorSelect.sampleIds = new List<string>();
            foreach(var i in sampleIds){
                if (!ctrlTargetAndColorSelect.sampleIds.Contains(i))
                    ctrlTargetAndColorSelect.sampleIds.Add(i);
            }


        }

        void ctrlGraphColorDsp_OnGraphColorDisplayChanged(GraphColorDisplayType type)
        {
            // Only forwards the chosen colour mode; the curve control does the recolouring.
            ctrlCtCurveAnalysis.GraphColorDisplayType = type;
        }

        #region 绑定数据
        void ExperimentViewModel_OnAnalysisSuccessEvent(object sender, EventArgs e)
        {
            // Without a quantitative result nothing on the page is rebuilt.
            if (!MainPage.BaseDocument.Experiment.HasQuanResult())
                return;

            // The whole rebuild runs inside a PerformanceHelper scope that ends when the using
            // block exits.
            using (PerformanceHelper.Start(this, "ExperimentViewModel_OnAnalysisSuccessEvent"))
            {
                var exp = MainPage.BaseDocument.Experiment;

                // Cleared so that later setting changes from the selector are forwarded through
                // FireSettingChanged again.
                loadedPlateChanged = false;
                LineGene.Services.AppHelper.IsAnalysisFinsh = true;
                resetPageSettings();
                // All wells and imported curves are selected before initCurveCtrl, so the new
                // curves start fully shown.
                this.ctrlPlate.SelectAll();
                ctrlPlate.SelectAllImportedCurveItems();//初始化选择全部
                initCurveCtrl(exp.Analysis.Result);
                ctrlCtCurveAnalysis.AnalysisSetting = _MainPage.BaseDocument.Experiment.Analysis.Setting;
                ctrlTargetAndColorSelect.BindAnalysisSetting(_MainPage.BaseDocument.Experiment.Analysis.Setting);
                ctrlAnalysisResult.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;
                // Passing false rebuilds the checkboxes with every used dye and task checked,
                // dropping earlier choices.
                createAnalysisResultPageButtons(false);
                var list = ctrlPlate.WellViewModelList.SelectMany(well => well.Targets.Select(x => x.TaskType)).Distinct().Select(x => new KeyValuePair<string, AssayTaskType>(x.GetEnumText(), x)).OrderBy(x => x.Key).ToList();
                ctrlTargetAndColorSelect.tasks = new List<string>();

                foreach (var pair in list)
                {
                    if (!ctrlTargetAndColorSelect.tasks.Contains(pair.Key))
                        ctrlTargetAndColorSelect.tasks.Add(pair.Key);

                }
                var sampleIds = ctrlPlate.WellViewModelList.Select(x => x.SampleId).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x=>x).ToList();
                ctrlTargetAndColorSelect.sampleIds = new List<string>();
                foreach (var i in sampleIds)
                {
                    if (!ctrlTargetAndColorSelect.sampleIds.Contains(i))
                        ctrlTargetAndColorSelect.sampleIds.Add(i);
                }

                // Runs after both tasks and sampleIds have been replaced with the new lists.
                ctrlTargetAndColorSelect.addSampleAndWell();
            }
        }

        void ctrlPlate_OnStdItemsSelcted(List<StdWellInfoViewModel> selectedStdWells)
        {
            // Only the well indexes are passed on; an empty selection gives an empty list, then
            // the view is refit to the remaining curves.
            var wells  =selectedStdWells.Select(w =>w.WellIndex ).ToList();
            ctrlCtCurveAnalysis.SelectedImportedCurveWellIndexList = wells;
            ctrlCtCurveAnalysis.fitToView();
        }
        #endregion

        #region 以下为图的格式设置
        void ctrlCtCurveAnalysis_OnThresholdChanged(object sender, LineGene.View.Models.Events.ChangedEventArgs<double> e)
        {
            // A threshold dragged on the graph switches the current holder to a manual threshold;
            // with no holder the change is not stored.
            var holder = ctrlTargetAndColorSelect.CurrentThresholdHolder;
            if (holder != null)
            {
                holder.AutomaticThreshold = false;
                holder.Threshold = e.NewValue;
            }
        }

        void ctrlTargetAndColorSelect_OnAnalysisSettingChanged(object sender, LineGene.View.Models.Events.ChangedEventArgs<CtAnalysisSetting> e)
        {

            // Setting changes reach FireSettingChanged only when loadedPlateChanged is false;
            // while it is true this handler does nothing.
            if (loadedPlateChanged)
            {

                //启动时突然弹框，是否方案设置改变吗

            }
            else
                analysisSettingInfoModel.FireSettingChanged();
        }

        private bool checkSettinChanged()
        {
            return MainPage.BaseDocument.ExperimentViewModel.AnalysisSettingInfoModel.IsSettingChanged();

        }

        void ctrlTargetAndColorSelect_OnThresholdChanged(object sender, LineGene.View.Models.Events.ChangedEventArgs<double> e)
        {
            // Counterpart of ctrlCtCurveAnalysis_OnThresholdChanged: a threshold typed in the
            // selector is pushed to the graph.
            ctrlCtCurveAnalysis.ThresholdValue = e.NewValue;
        }

        void ctrlCtCurveAnalysis_OnZoomOut(object sender, EventArgs e)
        {
            // Restores columns 0 and 2 to equal star widths; column 1 is never touched, and the
            // grid needs at least three columns.
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(1, GridUnitType.Star);
        }

        void ctrlCtCurveAnalysis_OnZoomIn(object sender, EventArgs e)
        {
            mainGrid.ColumnDefinitions.ElementAt(0).Width = new GridLength(1, GridUnitType.Star);
            // Collapses column 2 to zero pixels so column 0 takes the freed width.
            mainGrid.ColumnDefinitions.ElementAt(2).Width = new GridLength(0, GridUnitType.Pixel);
        }
        #endregion

        #region 以下为分析结果设置
        /// <summary>
        /// Builds one checkbox per used dye and per used task type and pushes the checked sets to
        /// the result panel. With keepSelection, existing boxes are read first: those whose tag is
        /// still in use are counted and, if checked, remembered. Example: three dyes used and three
        /// existing boxes all still used means the boxes are kept and DisplayedDyes is not
        /// reassigned; if one dye was dropped and a new one added, only two boxes count, so the
        /// panel is rebuilt, carrying checked states over by dye name and leaving the new dye
        /// unchecked.
        /// </summary>
        private void createAnalysisResultPageButtons(bool keepSelection = false)
        {
            IList<string> displayedDyes = new List<string>();
            IList<AssayTaskType> displayTaskType = new List<AssayTaskType>();
            var dyes = MainPage.BaseDocument.Experiment.GetPlateUsedDyes();
            var tasks = getUsedTaskType();
            //获取展示样式
            var checkedDyeCount = 0;
            var checkedTaskCount = 0;
            if (keepSelection)
            {
                foreach (var checkBox in spDye.Children.OfType<CheckBox>())
                {
                    // Tags are set to a Dye only by this method, so the cast matches the boxes it
                    // built.
                    var dye = (Dye)checkBox.Tag;
                    if (dyes.Contains(dye))
                    {
                        checkedDyeCount++;

                        if (checkBox.IsChecked == true)
                            displayedDyes.Add(dye.Name);
                    }

                }
                foreach (var checkBox in spTaskType.Children.OfType<CheckBox>())
                {
                    var taskType = (AssayTaskType)checkBox.Tag;
                    if (tasks.Contains(taskType))
                    {
                        checkedTaskCount++;

                        if (checkBox.IsChecked == true)
                            displayTaskType.Add(taskType);
                    }

                }
            }
            else
            {
                foreach (var dye in dyes)
                    displayedDyes.Add(dye.Name);
                foreach (var task in tasks)
                    displayTaskType.Add(task);
            }
            // Rebuild unless selection is kept and every used dye already had a box, or whenever
            // the box count differs from the dye count.
            if (!(keepSelection && checkedDyeCount == dyes.Length) || spDye.Children.Count != dyes.Length)
            {
                spDye.Children.Clear();
                foreach (var dye in dyes)
                {
                    CheckBox cbAmp = new CheckBox();
                    cbAmp.Margin = new Thickness(5, 0, 0, 0);
                    cbAmp.IsChecked = displayedDyes.Contains(dye.Name);
                    TextBlock tb = new TextBlock();
                    tb.Text = dye.Name;
                    tb.Foreground = new SolidColorBrush(DyeColorHelper.GetDyeColor(MainPage.BaseDocument.Experiment, dye));
                    cbAmp.Content = tb;
                    cbAmp.Tag = dye;
                    // Each click recomputes the full displayed list from all boxes, so boxes need
                    // no per-box state.
                    cbAmp.Click += tb_Click;
                    cbAmp.ToolTip = createTooltip(tb.Text, DyeColorHelper.GetDyeColor(MainPage.BaseDocument.Experiment, dye));
                    spDye.Children.Add(cbAmp);
                }
                //对分析结果控件赋值
                this.ctrlAnalysisResult.DisplayedDyes = displayedDyes;

            }
            // Same rule as for dyes, applied to task types.
            if (!(keepSelection && checkedTaskCount == tasks.Count) || spTaskType.Children.Count != tasks.Count)
            {
                spTaskType.Children.Clear();
                foreach (var t in tasks)
                {
                    CheckBox cbAmp = new CheckBox();
                    cbAmp.Margin = new Thickness(5, 0, 0, 0);
                    cbAmp.IsChecked = displayTaskType.Contains(t);
                    TextBlock tb = new TextBlock();
                    // Task boxes show localized enum text in black, while dye boxes use each dye's
                    // plot colour.
                    tb.Text = LineGene.View.Commons.Util.EnumHelper.GetLocalizationString(t);
                    tb.Foreground = Brushes.Black;
                    cbAmp.Content = tb;
                    cbAmp.Tag = t;
                    cbAmp.Click += tbTaksType_Click;
                    cbAmp.ToolTip = createTooltip(tb.Text, Colors.Black);
                    spTaskType.Children.Add(cbAmp);
                }
                //对分析结果控件赋值
                this.ctrlAnalysisResult.DisplayedTaskType = displayTaskType;
            }

        }

        /// <summary>
        /// A separate TextBlock is needed because a WPF element can have only one parent, so the
        /// checkbox content cannot also serve as its tooltip.
        /// </summary>
        private FrameworkElement createTooltip(string str, Color c)
        {
            var tb = new TextBlock();
            tb.Text = str;
            tb.Foreground = new SolidColorBrush(c);
            return tb;
        }

        /// <summary>
        /// Task types come from the plate model's well tasks, not from the well view models that
        /// feed the selector lists.
        /// </summary>
        private List<AssayTaskType> getUsedTaskType()
        {
            //SE、FD、NRT、 RT、NTC。

            return MainPage.BaseDocument.Experiment.Plate.Wells.SelectMany(w => w.Tasks.SelectMany(t => t.AssayTasks.Select(a => a.TaskType))).Distinct().ToList();



        }
        void tb_Click(object sender, RoutedEventArgs e)
        {
            List<string> displayedDyes = new List<string>();
            // Every child of spDye is cast to CheckBox, which holds because
            // createAnalysisResultPageButtons adds only checkboxes there.
            foreach (CheckBox cb in spDye.Children)
            {
                if (cb.Tag != null && cb.IsChecked == true)
                {
                    displayedDyes.Add(((Dye)cb.Tag).Name);
                }

            }
            //对分析结果控件赋值
            this.ctrlAnalysisResult.DisplayedDyes = displayedDyes;
        }

        void tbTaksType_Click(object sender, RoutedEventArgs e)
        {
            List<AssayTaskType> displayTaskType = new List<AssayTaskType>();
            // Like tb_Click, rebuilds the whole set from all task boxes on each click.
            foreach (CheckBox cb in spTaskType.Children)
            {
                if (cb.Tag != null && cb.IsChecked == true)
                {
                    displayTaskType.Add((AssayTaskType)cb.Tag);
                }

            }
            //对分析结果控件赋值
            this.ctrlAnalysisResult.DisplayedTaskType = displayTaskType;
        }
        #endregion

        #region 以下为checkBox方法
        private void resetPageSettings()
        {
            // Gives the plate the latest result and resyncs both thresholds from the selector's
            // current holder, if any.
            ctrlPlate.AnalysisResult = MainPage.BaseDocument.Experiment.Analysis.Result;
            if (ctrlTargetAndColorSelect.CurrentThresholdHolder != null)
            {
                ctrlCtCurveAnalysis.ThresholdValue = ctrlTargetAndColorSelect.CurrentThresholdHolder.Threshold;
                ctrlCtCurveAnalysis.SDThresholdValue = ctrlTargetAndColorSelect.CurrentThresholdHolder.SDThreshold;
            }
        }

        /// <summary>
        /// fitToView is false when restoring an existing view (load or first build) and true after
        /// a user selection change.
        /// </summary>
        private void filterCurveGraph(bool fitToView = false)
        {
            ctrlCtCurveAnalysis.ShowHiddenGraph(SelectedItem, selectedWell, fitToView);
        }
        #endregion
        #region 以下为绘图的方法
        /// <summary>
        /// 初始化curveCtrl
        /// </summary>
        private void initCurveCtrl(LineGene.Models.AnalysisResult ar)
        {
            // The well list goes to the curve control before the data is built; when there are no
            // intensities the method returns and the previous graph stays.
            var wellVMList = _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            this.ctrlCtCurveAnalysis.WellList = wellVMList;
            singleFlrLineArray = getAnyData(MainPage.BaseDocument.Experiment);
            if (singleFlrLineArray == null)
                return;
            ctrlCtCurveAnalysis.SelectedItem = SelectedItem;
            ctrlCtCurveAnalysis.SelectedWell = selectedWell;//此语句应在showGraph之前
            // Draws all curves once; the following filter hides those outside the current target
            // and well selection.
            ctrlCtCurveAnalysis.ShowGraph(singleFlrLineArray, ar);
            filterCurveGraph(false);

        }

        /// <summary>
        /// Returns null when there are no intensities at all. Otherwise it makes an 8 by wellCount
        /// array: a 96-well plate with an imported result at WellIndex 100 gives wellCount 101.
        /// </summary>
        private ObservableCollection<SingleFlrLine>[,] getAnyData(LineGene.Models.Experiment exp)
        {
            Dictionary<int, double[]> intensitiyDatas = exp.Analysis.CtData.Intensities;


            if (intensitiyDatas.Count == 0)
                return null;
            int channelCount = 8;
            int wellCount = exp.Plate.PlateType.WellCount;//孔数均以电脑版为基础上建立;
            // Imported standard curves are numbered after the plate's wells.
            wellCount = Math.Max(wellCount, exp.Analysis.Result.ExWcResults.Select(x => x.WellIndex + 1).DefaultIfEmpty(0).Max());
            ObservableCollection<SingleFlrLine>[,] singleFlrLineArray2 = new ObservableCollection<SingleFlrLine>[channelCount, wellCount];

            for (int c = 0; c < channelCount; c++)
            {

                for (int w = 0; w < wellCount; w++)
                {
                    var data = exp.Analysis.CtData.GetIntensities(c, w);
                    // A slot is filled only when intensities exist and the well is either past the
                    // plate's wells, such as an imported curve, or not omitted.
                    if (data != null && (w >= exp.Plate.Wells.Count || !exp.Plate.Wells[w].Omit))
                    {
                        // Each raw series goes through QuanBeautify before being turned into
                        // points.
                        var data2 = NumericsMethods.QuanBeautify(data, true);
                        singleFlrLineArray2[c, w] = createSingleFlrLine(c, w, data2);
                    }
                }

            }
            return singleFlrLineArray2;

        }

        /// <summary>
        /// One point per value, in order, tagged with channel c; empty data gives an empty
        /// collection.
        /// </summary>
        private ObservableCollection<SingleFlrLine> createSingleFlrLine(int c, int w, double[] data)
        {
            ObservableCollection<SingleFlrLine> cdl = new ObservableCollection<SingleFlrLine>();
            for (int i = 0; i < data.Length; i++)
            {
                var intensity = data[i];
                var sflrLine = new SingleFlrLine();
                sflrLine.ChannelIndex = c;
                sflrLine.Intensity = intensity;
                // Each point is placed at a tenth of a cycle, counted from 0: a 400-point
                // beautified curve spans indexes 0 to 39.9, which the plot shows as cycles 1 to 40.9.
                sflrLine.CycleIndex = i * 0.1;
                cdl.Add(sflrLine);
            }
            return cdl;
        }



        void ExperimentViewModel_OnViewUpdated(object sender, EventArgs e)
        {
            // Rebinds the plate before resizing it, so the size applies to the new wells.
            loadPlate();
            ctrlPlate.SetPlateAsRenderSize();
        }

        private void loadPlate()
        {
            // Order: bind wells, select all wells and imported curves, then hiddenSelectWells.
            var wellVMList = _MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            ctrlPlate.InitDataBind(wellVMList);
            this.ctrlPlate.SelectAll();
            ctrlPlate.SelectAllImportedCurveItems();
            ctrlPlate.hiddenSelectWells();
        }
        #endregion
        #region IPcrSubPage 成员

        public LineGene.View.Models.Models.IPcrMainPage MainPage
        {
            get
            {
                return _MainPage;
            }
            set
            {
                _MainPage = value;
                // A null page is stored and the method returns before any event is subscribed or
                // bound.
                if (_MainPage == null)
                    return;
                MainPage.BaseDocument.ExperimentViewModel.OnAnalysisSuccessEvent += ExperimentViewModel_OnAnalysisSuccessEvent;
                MainPage.BaseDocument.ExperimentViewModel.OnViewUpdated += ExperimentViewModel_OnViewUpdated;

                ctrlTargetAndColorSelect.ExperimentViewModel = _MainPage.BaseDocument.ExperimentViewModel;

                Detectors = _MainPage.BaseDocument.ExperimentViewModel.BaseInfoViewModel.Detectors;

                // The plate is bound before the curves, so initCurveCtrl reads the wells just
                // loaded.
                loadPlate();

                // Without a quantitative result only the plate and selector view model are bound;
                // curves come later through the analysis-success event.
                if (_MainPage.BaseDocument.Experiment.HasQuanResult())
                {
                    resetPageSettings();

                    initCurveCtrl(_MainPage.BaseDocument.Experiment.Analysis.Result);
                    ctrlCtCurveAnalysis.AnalysisSetting = _MainPage.BaseDocument.Experiment.Analysis.Setting;
                    ctrlTargetAndColorSelect.BindAnalysisSetting(_MainPage.BaseDocument.Experiment.Analysis.Setting);
                    ctrlAnalysisResult.ExperimentViewModel = MainPage.BaseDocument.ExperimentViewModel;
                    //暂时在这里添加
                    ctrlPlate.SelectAllImportedCurveItems();//初始化选择全部
                    createAnalysisResultPageButtons(false);
                }
            }
        }

        public object Data_Context
        {
            get
            {
                // Passes straight through to the control's DataContext.
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        public void PageNavigated()
        {

        }

        public bool RequireNavigateOut()
        {

            // Leaving this page is always allowed.
            return true;
        }

        public bool RequireNavigateIn()
        {
            // The page can be entered only after a quantitative result exists.
            if (!MainPage.BaseDocument.Experiment.HasQuanResult())
                return false;
            return true;
        }


        #endregion

        #region 展示分析结果的方法
        private void btnColseAnalysisInfo_Click(object sender, RoutedEventArgs e)
        {
            // The two grids are toggled together so that exactly one is visible.
            mainGrid.Visibility = Visibility.Visible;
            gridAnalysisInfo.Visibility = Visibility.Collapsed;
        }

        private void btnShowAnalysisResult_Click(object sender, RoutedEventArgs e)
        {
            mainGrid.Visibility = Visibility.Collapsed;
            gridAnalysisInfo.Visibility = Visibility.Visible;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Disposes the three child controls the page owns; the page holds no other resources
            // of its own.
            ctrlCtCurveAnalysis.Dispose();
            ctrlPlate.Dispose();
            ctrlAnalysisResult.Dispose();
        }

        #endregion

    }
}
