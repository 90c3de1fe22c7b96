/*
 * Shows a PCR plate as a data grid and lets the user select, edit, drag and annotate its wells.
 * InitDataBind wraps a PlateViewModel in a MyPlateViewModel, builds one template column per plate
 * column and binds the rows. Each cell's WizardPadWellNew is bound to the well at that column of
 * its row, and lazily built flat lists of those wells serve the menus and analysis code. Every
 * selection change goes through ExecuteWellCtrlTableSelectedCellsChanged, which raises
 * OnWellSelectChanged and redraws a DragAdorner around the selection; dragging that adorner moves
 * targets and samples by whole rows and columns. Setting AnalysisResult fills per-target Ct,
 * concentration and melt-peak rows for each well. Size handlers fit the cells to the space
 * available or zoom in fixed steps, and the sample setup dialog fills the selected wells in row or
 * column order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.Services.AFCTwo.LockProcess;
using Qualero.LineGene.Models;
using static Qualero.LineGene.View.UI.AppCommon;
using PlateType = Qualero.LineGene.Models.PlateType;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Windows;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.Utility;
using Qualero.LineGene.Models.Constants;
using System.Collections.ObjectModel;
using Qualero.LineGene.View.Commons;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using DataGridCell = Microsoft.Windows.Controls.DataGridCell;
using DataGridCellInfo = Microsoft.Windows.Controls.DataGridCellInfo;
using DataGridColumn = Microsoft.Windows.Controls.DataGridColumn;
using DataGridLength = Microsoft.Windows.Controls.DataGridLength;
using DataGridRow = Microsoft.Windows.Controls.DataGridRow;
using DataGridTemplateColumn = Microsoft.Windows.Controls.DataGridTemplateColumn;
using DataGridSortingEventArgs = Microsoft.Windows.Controls.DataGridSortingEventArgs;
using SelectedCellsChangedEventArgs = Microsoft.Windows.Controls.SelectedCellsChangedEventArgs;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// WizardPlateControl.xaml 的交互逻辑
    /// </summary>
    public partial class WizardPlateControl : UserControl, IDisposable
    {
        /// <summary>
        /// Grid ItemsSource, set by InitDataBind. Enumerating it yields one row item per plate row,
        /// each exposing RowWells and a RowWellViewModel. Dispose clears it and sets it to null.
        /// </summary>
        public MyPlateViewModel plateViewModel;
        #region private variables

        /// <summary>
        /// Created in the constructor around btnSelectWells and dropped in Dispose.
        /// </summary>
        private PlateSelectWellsHelper _selectWellsHelper;        

        /// <summary>
        /// Samples that autoSetSample searches by SampleId when it fills wells from the sample
        /// setup dialog. Assigned from outside through SampleList.
        /// </summary>
        private ObservableCollection<SampleViewModel> sampleList;
        private AnalysisResult analysisResult = null;

        /// <summary>
        /// Flat, row-by-row lists built on first read by WellViewModelList and
        /// AnalysisWellViewModelList, then reused.
        /// </summary>
        private List<WellViewModel> cachedWellViewModelList = null;//全部well ViewModels
        private List<AnalysisResultWellViewModel> cachedAnalysisWellViewModelList = null;//全部well ViewModels

        /// <summary>
        /// Column and row counts copied from the PlateViewModel in InitDataBind. They drive the
        /// cell cache key, the cell loops, the size-change round length and the fitted cell sizes.
        /// </summary>
        private Int32 colcount;
        private Int32 rowcount;

        /// <summary>
        /// Outline drawn around the current selection; LayAdornerOnSelectWell replaces it on every
        /// redraw and it is the handle the user drags.
        /// </summary>
        private DragAdorner _adorner;
        /// <summary>
        /// Pointer position relative to dgPlate when the adorner was pressed; PreviewDragOver
        /// measures movement from here.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// True from the adorner's mouse-down until a completed drop; PreviewDragOver only moves
        /// the adorner while it is set.
        /// </summary>
        private Boolean _isDown;

        /// <summary>
        /// Filled in wellCtrlTable_Drop: a clone of each moved well at its destination index,
        /// mapped to its destination row number. The mouse-down handler reads it after the drag to
        /// select the destination cells.
        /// </summary>
        private Dictionary<WellViewModel, int> _dropWell;

        /// <summary>
        /// Backing field for dataGridAdornerLayer, found once and then kept.
        /// </summary>
        private AdornerLayer _dataGridAdornerLayer = null;

        /// <summary>
        /// Wells captured by the Copy menu item; canFill compares them with the current selection
        /// to decide whether Paste is offered.
        /// </summary>
        public List<WellViewModel> copyedList = new List<WellViewModel>();
        /// <summary>
        /// Backing field of IsWellEditable. When it is false, no adorner is drawn and the context
        /// menu shows only omit/include.
        /// </summary>
        private Boolean _isWellDragAble = false;
        private Boolean _isWellOmit = false;
        private Boolean _isRunFlrGraph = false;
        public Boolean EventActive = false;
        private int sizeChangedCallCount = 0; //dg_SizeChanged只在一轮单元格尺寸变化的第一次处理

        private Boolean _isFirstLoad = true; //控制Loaded事件只在第一次加载时处理
        private Boolean isForMelt = false;

        /// <summary>
        /// Cells returned by getCell, keyed by row * colcount + col. InitDataBind clears it because
        /// rebinding regenerates the cells.
        /// </summary>
        private Dictionary<int, DataGridCell> cachedCell = new Dictionary<int, DataGridCell>();

        #endregion

        #region Properties

        /// <summary>
        /// Fitted column width. setGridSize writes it and it is never below 25 after clamping. The
        /// zoom-out and revert handlers use it as the floor.
        /// </summary>
        public static readonly DependencyProperty MinColumnWidthDependency =
            DependencyProperty.Register("MinColumnWidth", typeof(double), typeof(WizardPlateControl), new UIPropertyMetadata(10d));

        /// <summary>
        /// Fitted row height, computed like MinColumnWidth in setGridSize and used the same way as
        /// the lower bound when zooming out.
        /// </summary>
        public static readonly DependencyProperty MinRowHeightDependency =
            DependencyProperty.Register("MinRowHeight", typeof(double), typeof(WizardPlateControl), new UIPropertyMetadata(10d));

        /// <summary>
        /// A change runs IsForAnalysisChangedCallback, which copies the new value onto every
        /// row-well view model.
        /// </summary>
        public static readonly DependencyProperty IsForAnalysisDependency =
            DependencyProperty.Register("IsForAnalysis", typeof(bool), typeof(WizardPlateControl), new UIPropertyMetadata(false, IsForAnalysisChangedCallback));

        /// <summary>
        /// Type of OnWellSelectChanged, which is always raised with dgPlate as sender and null
        /// event arguments.
        /// </summary>
        public delegate void WellSelectChanged(object sender, SelectedCellsChangedEventArgs e);

        public delegate void WellSelectChanged2(List<WellViewModel> addedList, List<WellViewModel> removedList);

        /// <summary>
        /// Switches the context menu between its editing entries and its omit/include entries, and
        /// shows or hides the sample setup buttons to match.
        /// </summary>
        public bool IsWellEditable
        {
            get
            {
                return _isWellDragAble;
            }
            set
            {
                _isWellDragAble = value;
                if (value == false)
                {                   
                    miCopy.Visibility = System.Windows.Visibility.Collapsed;
                    miPaste.Visibility = System.Windows.Visibility.Collapsed;
                    separator1.Visibility = System.Windows.Visibility.Collapsed;
                    miClearTarget.Visibility = System.Windows.Visibility.Collapsed;
                    miClearSample.Visibility = System.Windows.Visibility.Collapsed;
                    miClearAll.Visibility = System.Windows.Visibility.Collapsed;
                    separator2.Visibility = System.Windows.Visibility.Collapsed;
                    miNewTarget.Visibility = System.Windows.Visibility.Collapsed;
                    separator3.Visibility = System.Windows.Visibility.Collapsed;
                    // Omit and include are offered only while the plate is read-only; the editable
                    // branch below hides them.
                    miOmit.Visibility = System.Windows.Visibility.Visible;
                    miInclude.Visibility = System.Windows.Visibility.Visible;

                    btnSampleSetup.Visibility = Visibility.Collapsed;
                    meBtnSampleSetup.Visibility = Visibility.Collapsed;

                    // Without the adorner there is nothing to drag. LayAdornerOnSelectWell returns
                    // early while not editable, so no new adorner appears.
                    removwAdorner();
                }
                else
                {
                    miCopy.Visibility = System.Windows.Visibility.Visible;
                    miPaste.Visibility = System.Windows.Visibility.Visible;
                    separator1.Visibility = System.Windows.Visibility.Visible;
                    miClearTarget.Visibility = System.Windows.Visibility.Visible;
                    miClearSample.Visibility = System.Windows.Visibility.Visible;
                    miClearAll.Visibility = System.Windows.Visibility.Visible;
                    separator2.Visibility = System.Windows.Visibility.Visible;
                    miNewTarget.Visibility = System.Windows.Visibility.Visible;
                    // separator3 stays collapsed in both modes.
                    separator3.Visibility = System.Windows.Visibility.Collapsed;
                    miOmit.Visibility = System.Windows.Visibility.Collapsed;
                    miInclude.Visibility = System.Windows.Visibility.Collapsed;

                    btnSampleSetup.Visibility = Visibility.Visible;
                    meBtnSampleSetup.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Setting this to true hides the whole context menu and the sample setup buttons and
        /// removes the drag adorner. Setting it back to false restores none of them.
        /// </summary>
        public bool IsRunFlrGraph
        {
            get
            {
                return _isRunFlrGraph;
            }
            set
            {
                _isRunFlrGraph = value;
                if (value)
                {                    
                    cmcopyPate.Visibility = System.Windows.Visibility.Collapsed;
                    btnSampleSetup.Visibility = Visibility.Collapsed;
                    meBtnSampleSetup.Visibility = Visibility.Collapsed;
                    removwAdorner();
                }
            }
        }


        public event WellSelectChanged OnWellSelectChanged;
        public event EventHandler<EventArgs> OnTabChanged;

        //MinColumnWidth dependency property
        public Double MinColumnWidth
        {
            get
            {
                return (double)GetValue(MinColumnWidthDependency);
            }

            set
            {
                SetValue(MinColumnWidthDependency, value);
            }
        }

        //MinRowHeight dependency property
        public Double MinRowHeight
        {
            get
            {
                return (double)GetValue(MinRowHeightDependency);
            }

            set
            {
                // Non-positive values are ignored and the previous height is kept. setGridSize
                // then raises any result below 25 to 25.
                if (value > 0) SetValue(MinRowHeightDependency, value);
            }
        }


        //IsForAnalysis dependency property
        public Boolean IsForAnalysis
        {
            get
            {
                return (bool)GetValue(IsForAnalysisDependency);
            }

            set
            {
                SetValue(IsForAnalysisDependency, value);
            }
        }


        /// <summary>
        /// The new value is read back through its string form ("True" or "False") and passed to
        /// setIsForAnalysis.
        /// </summary>
        private static void IsForAnalysisChangedCallback(DependencyObject property, DependencyPropertyChangedEventArgs args)
        {
            WizardPlateControl ctrl = (WizardPlateControl)property;
            ctrl.setIsForAnalysis(Boolean.Parse(args.NewValue.ToString()));
        }

        private void setIsForAnalysis(bool isFor)
        {
            // Before InitDataBind there are no wells and the call does nothing. InitDataBind calls
            // it again, so a value set earlier still reaches the wells.
            if (WellViewModelList == null)
            {
                return;
            }

            foreach (var item in AnalysisWellViewModelList)
            {
                item.IsForAnalysis = isFor;
            }
        }

        public Boolean IsForMelt
        {
            get
            {
                return isForMelt;
            }

            set
            {
                isForMelt = value;
                setIsForMelt();
            }
        }

        /// <summary>
        /// Copies IsForMelt onto every row-well view model. Like setIsForAnalysis, it does nothing
        /// before a plate is bound and is repeated in InitDataBind.
        /// </summary>
        private void setIsForMelt()
        {
            if (WellViewModelList == null)
            {
                return;
            }

            foreach (var item in AnalysisWellViewModelList)
            {
                item.IsForMelt = IsForMelt;
            }
        }


        public AnalysisResult AnalysisResult
        {
            get
            {
                return analysisResult;
            }

            // IsForAnalysis is set to true before createWellTables runs. The table builder and
            // createWellInfoWithAnalyasisReslut fill their lists only when that flag is on.
            set
            {
                analysisResult = value;
                IsForAnalysis = true;
                createWellTables();
            }
        }

        /// <summary>
        /// Selecting all cells raises SelectedCellsChanged, so the selection event and the adorner
        /// follow as usual.
        /// </summary>
        public void SelectAll()
        {
            dgPlate.SelectAllCells();
        }

        /// <summary>
        /// 全部WellViewModel
        /// </summary>
        public List<WellViewModel> WellViewModelList
        {
            get
            {
                // The list is built only once plateViewModel exists and is reused afterwards. It
                // holds one WellViewModel per cell, row by row, left to right. Before binding it
                // is null.
                if ((plateViewModel != null) && (cachedWellViewModelList == null))
                {
                    cachedWellViewModelList = new List<WellViewModel>();
                    foreach (var item in plateViewModel)
                    {
                        foreach (var well in item.RowWells)
                        {
                            cachedWellViewModelList.Add(well.WellViewModel);
                        }
                    }
                }
                return cachedWellViewModelList;
            }
        }


        /// <summary>
        /// 全部Well分析View结果集
        /// </summary>
        private List<AnalysisResultWellViewModel> AnalysisWellViewModelList
        {
            get
            {
                // Same walk as WellViewModelList, but it keeps the row-well wrappers that carry
                // the analysis flags and WellInfoViewModelList.
                if ((plateViewModel != null) && (cachedAnalysisWellViewModelList == null))
                {
                    cachedAnalysisWellViewModelList = new List<AnalysisResultWellViewModel>();
                    foreach (var item in plateViewModel)
                    {
                        foreach (var well in item.RowWells)
                        {
                            cachedAnalysisWellViewModelList.Add(well);
                        }
                    }
                }
                return cachedAnalysisWellViewModelList;
            }
        }

        private Plate Plate
        {
            get
            {
                // Reaches the model plate through the bound view model, so it is usable only after
                // InitDataBind.
                return plateViewModel.PlateViewModel.Experiment.Plate;
            }
        }

        /// <summary>
        /// 当前选中的Well集合
        /// </summary>
        public IList<WellViewModel> SelectCell
        {
            get
            {
                // Each read calls GetSelectCell and builds a new list, so code that reads
                // SelectCell several times walks the selection several times.
                if (dgPlate.SelectedCells.Count() < 0) return null;
                return GetSelectCell();
            }
        }


        private Experiment Experiment
        {
            // ExperimentViewModel is taken from the bound plate in InitDataBind, so Experiment is
            // usable only after binding.
            get { return this.ExperimentViewModel.Experiment; }
        }

        private ExperimentViewModel ExperimentViewModel { get; set; }

        public ObservableCollection<SampleViewModel> SampleList
        {
            get
            {
                return sampleList;
            }

            set
            {
                sampleList = value;
            }
        }

        #endregion

        #region Constructor
        public WizardPlateControl()
        {
            InitializeComponent();

            // Opening the context menu re-checks whether Paste and New Target can be offered for
            // the current copy buffer and experiment state.
            cmcopyPate.Opened += new RoutedEventHandler(cmcopyPate_Opened);
            _selectWellsHelper = new PlateSelectWellsHelper(this, btnSelectWells);
        }

        #endregion



        /// <summary>
        /// Rebuilds the per-target result rows for every well from AnalysisResult. Each well's
        /// WellInfoViewModelList is cleared or created and gets one entry per target, and an entry
        /// is added only while IsForAnalysis is on.
        /// </summary>
        private void createWellTables()
        {
            try
            {
                if (WellViewModelList == null)
                {
                    return;
                }

                WellInfoViewModel wtvm = null;

                // A snapshot array of the cached row-well list is walked, so the loop does not
                // depend on later changes to that list.
                AnalysisResultWellViewModel[] viewModelList = AnalysisWellViewModelList.ToArray();
                foreach (var item in viewModelList)
                {
                    if (IsForAnalysis)
                    {
                        if (item.WellInfoViewModelList == null)
                        {
                            item.WellInfoViewModelList = new List<WellInfoViewModel>();
                        }
                        else
                        {
                            item.WellInfoViewModelList.Clear();
                        }
                    }

                    if (item.WellViewModel.Targets.Count() > 0)
                    {
                        foreach (var target in item.WellViewModel.Targets)
                        {
                            wtvm = createWellInfoWithAnalyasisReslut(item.WellViewModel, target);
                            if (IsForAnalysis)
                            {
                                item.WellInfoViewModelList.Add(wtvm);
                            }
                        }
                    }
                    else
                    {
                        // A well with no targets still gets one entry with a null target, so every
                        // well has at least one row.
                        WellInfoViewModel tmpWicvm = new WellInfoViewModel(item.WellViewModel, null);
                        if (IsForAnalysis)
                        {
                            item.WellInfoViewModelList.Add(tmpWicvm);
                        }
                    }
                }
            }
            finally
            { }
        }

        /// <summary>
        /// Builds one result row for a well and target. Analysis values are filled only when a
        /// result exists and IsForAnalysis is on; otherwise the row holds just the well and the
        /// target.
        /// </summary>
        private WellInfoViewModel createWellInfoWithAnalyasisReslut(WellViewModel item, TargetSelectViewModel target)
        {
            WellInfoViewModel wtvm = new WellInfoViewModel(item, target);
            if (AnalysisResult != null && IsForAnalysis)
            {
                // The result is looked up with target.Channel - 1, so a target on channel 1 reads
                // channel index 0.
                CtWcResult analyResult = AnalysisResult.GetWcResult(item.WellIndex, target.Channel - 1);
                int validTimeOfRangge = AnalysisResult.WcResults.Where(w => w.Concentration > 0).Count();

                // Group statistics for the well's result come from the experiment. Ct mean and SD
                // are copied only when this well has a positive Ct, and concentration mean and SD
                // only when its concentration is at least 1.
                CtScResult CtResult = Experiment.GetCtScResult(analyResult);

                if (CtResult != null)
                {
                    if (analyResult.Ct > 0)
                    {
                        wtvm.CtMean = CtResult.CtMean;
                        wtvm.CtSD = CtResult.CtSD;
                    }
                    if (analyResult.Concentration >= 1)
                    {
                        wtvm.ConcentrationSD = CtResult.ConcentrationSD;
                        wtvm.ConcentrationMean = CtResult.ConcentrationMean;
                    }
                }

                if (analyResult.Ct > 0)
                {
                    // Ct is rounded to two decimals, so 23.456 becomes "23.46". A Ct of zero or
                    // below leaves CtValue as the view model set it.
                    wtvm.CtValue = Math.Round(analyResult.Ct, 2).ToString();
                }

                // A zero concentration shows as an empty string; any other value is formatted by
                // ConcentrationHelper.
                string tmp = "";
                if (analyResult.Concentration != 0)
                {
                    tmp = ConcentrationHelper.Format(analyResult.Concentration);
                }

                wtvm.QuantityAnalysis = tmp;

                // Melt peaks are added only for melt views, on top of the Ct and quantity values
                // above.
                if (IsForMelt)
                {
                    setMeltResultcreateWellInfoWithAnalyasisReslut(wtvm, item, target);
                }
            }


            return wtvm;
        }

        /// <summary>
        /// Finds the melt result whose channel index and detector name match the target's assay,
        /// then this well's result on that channel. It writes the first ValidPeakCount peaks into
        /// the row. Either lookup coming back empty leaves the peak lists as they were.
        /// </summary>
        private void setMeltResultcreateWellInfoWithAnalyasisReslut(WellInfoViewModel wtvm, WellViewModel item, TargetSelectViewModel target)
        {
            MeltAssayResult tmpMeltAssayResult = AnalysisResult.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == target.DetectorViewModel.Assay.ChannelIndex && r.DetectorName == target.TargetName);
            if (tmpMeltAssayResult != null)
            {
                MeltWcResult tmpMeltWcResult = tmpMeltAssayResult.WcResults.FirstOrDefault(w => w.ChannelIndex == target.DetectorViewModel.Assay.ChannelIndex && w.WellIndex == item.WellIndex);
                if (tmpMeltWcResult != null)
                {
                    wtvm.TemperatureList.Clear();
                    wtvm.DerivativeList.Clear();
                    for (int i = 0; i < tmpMeltWcResult.ValidPeakCount; i++)
                    {
                        var peakInfo = tmpMeltWcResult.Peaks[i];
                        // The "0.##" format keeps at most two decimals and drops trailing zeros,
                        // so 82.456 becomes "82.46" and 80.50 becomes "80.5".
                        wtvm.TemperatureList.Add(peakInfo.Temp.ToString("0.##"));
                        wtvm.DerivativeList.Add(peakInfo.Derivative.ToString("0.##"));
                    }

                }
            }
        }

        /// <summary>
        /// 创建DataGridTable方法
        /// </summary>
        /// <param name="width">列数</param>
        /// <param name="height">行数</param>
        private void CreateTable(int width, int height)
        {
            // One template column is built per plate column. Column j's header is j + 1 and its
            // cell binds WizardPadWellNew.Well to RowWells[j] of the row item, so each cell shows
            // the j-th well of its row.
            dgPlate.Columns.Clear();
            for (int j = 0; j < width; j++)
            {
                DataGridTemplateColumn wellColumn = new DataGridTemplateColumn();
                wellColumn.Header = (j + 1).ToString();
                var tmp = this.FindResource("CenterAlignedColumnHeaderStyle") as Style;
                wellColumn.HeaderStyle = tmp;
                // A non-empty SortMemberPath lets a header click raise Sorting, which
                // wellCtrlTable_Sorting cancels and turns into selecting that column.
                wellColumn.SortMemberPath = "tt";

                DataTemplate wellTemplate = new DataTemplate();
                FrameworkElementFactory wellPadFactory = new FrameworkElementFactory(typeof(WizardPadWellNew));
                Binding wellBinding = new Binding();
                wellBinding.Path = new PropertyPath("RowWells[" + j.ToString() + "]");
                wellPadFactory.SetBinding(WizardPadWellNew.WellDependency, wellBinding);
                wellTemplate.VisualTree = wellPadFactory;
                wellColumn.CellTemplate = wellTemplate;
                dgPlate.Columns.Add(wellColumn);
            }
        }

        private void wellCtrlTable_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // The flag is cleared during bulk selection changes so that listeners and the adorner
            // update once, after the whole change.
            if (!_isWellCtrlTableSelectedCellsChangedEnabled)
                return;
            ExecuteWellCtrlTableSelectedCellsChanged();
        }


        private void wellCtrlTable_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the grid from sorting. A header click selects the
            // whole column instead, and any previous selection is kept only while the left Ctrl
            // key is down.
            e.Handled = true;
            try
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = false;

                if (!Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    dgPlate.SelectedCells.Clear();
                }
                // Selection events are switched off while the column's cells are added one by one,
                // and a single notification follows after the finally block restores the flag.
                for (int i = 0; i < rowcount; i++)
                {
                    DataGridCellInfo dgCellInfo = new DataGridCellInfo(getCell(i, e.Column.DisplayIndex));
                    if (!dgPlate.SelectedCells.Contains(dgCellInfo))
                        dgPlate.SelectedCells.Add(dgCellInfo);
                }
            }
            finally
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = true;
            }

            ExecuteWellCtrlTableSelectedCellsChanged();

        }

        /// <summary>
        /// 第一次加载时按当前大小排列孔板
        /// </summary>
        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first Loaded is handled, because the control can be loaded again when it is
            // shown again. Handling it again would hook the size handlers a second time.
            if (!_isFirstLoad)
            {
                return;
            }
            _isFirstLoad = !_isFirstLoad;

            // Columns start at the fitted width before the per-cell and grid size handlers are
            // hooked. The final setGridSize then fits rows and columns to the grid's current size.
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                col.Width = new DataGridLength(MinColumnWidth);
            }

            SetPlateSizeChanged();

            dgPlate.SizeChanged += new SizeChangedEventHandler(wellCtrlTable_SizeChanged);
            setGridSize(dgPlate.RenderSize);
        }

        /// <summary>
        /// Hooks dg_SizeChanged on every cell that getCell can find. Cells not generated yet return
        /// null and are skipped.
        /// </summary>
        public void SetPlateSizeChanged()
        {
            if (plateViewModel == null)
            {
                return;
            }

            for (int col = 0; col < colcount; col++)
            {
                for (int row = 0; row < rowcount; row++)
                {
                    var cell = getCell(row, col);
                    if (cell != null)
                    {
                        cell.SizeChanged += new SizeChangedEventHandler(dg_SizeChanged);
                    }
                }
            }
        }



        #region 页面加载时 右键菜单方法
        private void miCopy_Click(object sender, RoutedEventArgs e)
        {
            // The copy buffer is a snapshot of the selected wells at the moment of copying.
            copyedList = SelectCell.ToList();
        }

        /// <summary>
        /// Replaces the target well's targets with the source's target entries, adding the same
        /// objects, and gives it the same Sample reference.
        /// </summary>
        public void Paste(WellViewModel fromWell, WellViewModel targetWell)
        {
            targetWell.Targets.Clear();
            foreach (var selectViewModel in fromWell.Targets)
                targetWell.Targets.Add(selectViewModel);
            targetWell.Sample = fromWell.Sample;
        }
        /// <summary>
        /// Decides whether Paste applies. Either list empty gives false, and either side holding
        /// one well gives true. Equal counts give true only when every selected index lies at the
        /// same offset from the copied index at the same position. Copying 0, 1, 2 and selecting
        /// 12, 13, 14 gives offset 12 throughout and passes; selecting 12, 13, 15 fails. Unequal
        /// counts above one give false.
        /// </summary>
        public bool canFill()
        {
            if (this.copyedList.Count == 0 || this.SelectCell.Count == 0)
            {
                return false;
            }
            else if (this.copyedList.Count == 1 || this.SelectCell.Count == 1)
            {
                return true;
            }
            else if (this.copyedList.Count == this.SelectCell.Count)
            {
                var copyIndex = this.copyedList.Select(c => c.WellIndex).ToList();
                var selectIndex = this.SelectCell.Select(c => c.WellIndex).ToList();

                var inteval = selectIndex[0] - copyIndex[0];

                for (int i = 0; i < selectIndex.Count; i++)
                {
                    if (selectIndex[i] - copyIndex[i] != inteval)
                    {
                        return false;
                    }
                }

                return true;

            }
            return false;
        }

        private void cmcopyPate_Opened(object sender, RoutedEventArgs e)
        {
            // On a read-only plate the event is marked handled and the menu keeps the entries
            // IsWellEditable chose.
            if (!IsWellEditable)
            {
                e.Handled = true;
                return;
            }

            if (this.copyedList.Count == 0 || !this.canFill())
            {
                this.miPaste.Visibility = System.Windows.Visibility.Collapsed;

            }
            else
            {
                this.miPaste.Visibility = System.Windows.Visibility.Visible;
            }

            if (!canAddTarget())
            {
                this.miNewTarget.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.miNewTarget.Visibility = System.Windows.Visibility.Visible;
            }
        }


        /// <summary>
        /// New targets are refused while a run is in progress or once the experiment has results.
        /// Otherwise they are allowed while the detector count is below MaxTargetDisplayCount.
        /// </summary>
        private bool canAddTarget()
        {
            if (PcrDocuments.Current.IsRunning || Experiment.HasResult())
                return false;

            return Experiment.Detectors.Count < MaxMinValueConsts.MaxTargetDisplayCount;
        }




        private void miNewTarget_Click(object sender, RoutedEventArgs e)
        {
            // The editor is seeded with the experiment's detectors plus a newly created one before
            // the window opens, so the edit window sees the full set. The plate type passed here
            // is Pt16.
            TargetLibraryEditor editor
                = new TargetLibraryEditor(Experiment.Properties.ExperimentType, PlateType.Pt16);
            editor.Detectors.Clear();
            foreach (Detector detector in Experiment.Detectors)
            {
                editor.Detectors.Add(detector);
            }
            editor.CurrentDetector = editor.CreateDetector();
            TargetEditWindow targetEditWindow = new TargetEditWindow();
            targetEditWindow.Owner = Application.Current.MainWindow;
            editor.Detectors.Add(editor.CurrentDetector);

            targetEditWindow.TargetLibraryEditor = editor;
            // On OK, one display view model is added per assay of the new detector, indexed from 0
            // in assay order. OnContentChanged then notifies listeners of the edit.
            if (targetEditWindow.ShowDialog() == true)
            {
                DetectorViewModel viewModel = new DetectorViewModel(editor.CurrentDetector);

                int index = 0;
                foreach (Assay assay in editor.CurrentDetector.Assays)
                {
                    var targetViewModel = new DetectorDisplayViewModels(Experiment.GetPlateUsedDyes().ToList(), viewModel, assay);

                    targetViewModel.Index = index++;
                    ExperimentViewModel.BaseInfoViewModel.Detectors.Add(targetViewModel);

                }

                ExperimentViewModel.OnContentChanged();
            }
        }




        private void miClearTarget_Click(object sender, RoutedEventArgs e)
        {

            // Each clear command empties the chosen fields of every selected well and then
            // collapses the selection to the first well.
            foreach (var well in SelectCell)
            {
                well.Targets.Clear();
            }
            selectFirstWell();
        }

        private void miClearSample_Click(object sender, RoutedEventArgs e)
        {
            foreach (var well in SelectCell)
            {
                well.Sample = null;
            }
            selectFirstWell();
        }

        private void miClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var well in SelectCell)
            {
                well.Targets.Clear();
                well.Sample = null;
            }
            selectFirstWell();
        }

        /// <summary>
        /// Replaces the selection with the first well in row-major order, the top-left cell. It
        /// fails if no wells are bound.
        /// </summary>
        public void selectFirstWell()
        {
            dgPlate.SelectedCells.Clear();
            this.addPlateSelectCell(WellViewModelList.First());
        }

        #endregion

        #region 光学检测时右键结果菜单

        private void miOmit_Click(object sender, RoutedEventArgs e)
        {
            // Omit is set both on the matching view model, found by well name, and on the plate
            // model's well. FireSettingChanged then tells the analysis settings listeners about
            // the change.
            AnalysisResultWellViewModel[] viewModelList = AnalysisWellViewModelList.ToArray();
            foreach (var item in SelectCell)
            {
                if (viewModelList.Where(x => x.WellViewModel.WellName == item.WellName).FirstOrDefault() != null)
                {
                    viewModelList.Where(x => x.WellViewModel.WellName == item.WellName).FirstOrDefault().WellViewModel.IsOmit = true;
                    Experiment.Plate.Wells.Where(x => x.Name == item.WellName).FirstOrDefault().Omit = true;
                }
            }
            ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
        }

        private void miInclude_Click(object sender, RoutedEventArgs e)
        {
            // Include clears Omit on both layers in the same way and also clears IsInclude on the
            // view model.
            AnalysisResultWellViewModel[] viewModelList = AnalysisWellViewModelList.ToArray();
            foreach (var item in SelectCell)
            {
                if (viewModelList.Where(x => x.WellViewModel.WellName == item.WellName).FirstOrDefault() != null)
                {
                    viewModelList.Where(x => x.WellViewModel.WellName == item.WellName).FirstOrDefault().WellViewModel.IsOmit = false;
                    Experiment.Plate.Wells.Where(x => x.Name == item.WellName).FirstOrDefault().Omit = false;
                    viewModelList.Where(x => x.WellViewModel.WellName == item.WellName).FirstOrDefault().WellViewModel.IsInclude = false;
                }
            }
            ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
        }
        #endregion


        /// <summary>
        /// Public switch checked by wellCtrlTable_SelectedCellsChanged. Bulk selection code and
        /// Dispose turn it off.
        /// </summary>
        public Boolean _isWellCtrlTableSelectedCellsChangedEnabled = true;

        #region 调整PLATE大小

        /// <summary>
        /// True while rows and columns track the fitted sizes. Zooming in sets it false, so
        /// setGridSize stops resizing cells until zoom-out reaches the minimum or revert runs.
        /// </summary>
        private Boolean _fitSize = true;
        /// <summary>
        /// Step in device-independent pixels that each zoom click adds to or removes from the row
        /// height and column width.
        /// </summary>
        private readonly int _changeRange = 10;
        /// <summary>
        /// Pointer offset since the adorner's last one-cell step, in pixels; positive means left or
        /// up.
        /// </summary>
        private Double _moveX = 0;
        private Double _moveY = 0;
        /// <summary>
        /// Compensation added after each one-cell step, so the next step needs another full cell
        /// width or row height of movement.
        /// </summary>
        private Double _distanceX = 0;
        private Double _distanceY = 0;
        #endregion


        #region 最佳化Well图网格
        /// <summary>
        /// Cleared when the user declines to overwrite occupied wells in a drop. The mouse-down
        /// handler resets it and puts the adorner back on the unmoved selection.
        /// </summary>
        bool _isClone = true;
        /// <summary>
        /// Lower bound for the fitted row height and column width in setGridSize.
        /// </summary>
        private readonly Double _minColumnOrRowValue = 25;
        #endregion

        #region well图标准化
        private Boolean _visScrollBar = false;
        #endregion

        #region wellControl填充表格

        /// <summary>
        /// 填充表格
        /// </summary>
        /// <param name="wells"></param>
        private void InitMyPlateViewModel(PlateViewModel wells)
        {
            // The row collection is created around the given plate; InitDataBind binds it to the
            // grid.
            plateViewModel = new MyPlateViewModel(wells);                          
        }

        public void InitDataBind(PlateViewModel wells)
        {
            // Steps run in order: the cell cache is cleared for the new rows, the counts are set
            // before CreateTable uses them, and ExperimentViewModel is set before Experiment is
            // read. The analysis and melt flags are then pushed to the wells, and the items source
            // is set only after the columns exist.
            cachedCell.Clear();
            InitMyPlateViewModel(wells);
            colcount = wells.ColumnCount;
            this.rowcount = wells.RowCount;

            ExperimentViewModel = this.plateViewModel.ExperimentViewModel;
            setIsForAnalysis(IsForAnalysis);
            setIsForMelt();
            CreateTable(colcount, rowcount);
            dgPlate.ItemsSource = plateViewModel;
            dgPlate.SelectedCells.Clear();
        }
        #endregion

        #region wellControl初始化和保存

        /// <summary>
        /// 刷新WellControl
        /// </summary>
        public void ExecuteWellCtrlTableSelectedCellsChanged()
        {
            // Sample setup is enabled only while cells are selected. Listeners are told through
            // OnWellSelectChanged, and the adorner is redrawn around the new selection.
            btnSampleSetup.IsEnabled = dgPlate.SelectedCells.Count > 0;

            if (OnWellSelectChanged != null)
            {
                OnWellSelectChanged(dgPlate, null);
            }

            LayAdornerOnSelectWell();

        }

        /// <summary>
        /// 按行列取得单元格，取到后缓存
        /// </summary>
        public DataGridCell getCell(int row, int col)
        {
            // Cached cells use the key row * colcount + col, so on a 12-column plate row 2, column
            // 3 is key 27. A null lookup is not cached, so the cell can be found later once the
            // grid has generated it.
            int key = row * colcount + col;
            if (!cachedCell.ContainsKey(key))
            {
                var cell = Qualero.LineGene.View.Commons.Util.DataGridHelper.GetCell(dgPlate, row, col);
                if (cell == null)
                {
                    return null;
                }
                cachedCell.Add(key, cell);
            }
            return cachedCell[key];
        }

        public void addPlateSelectCell(WellViewModel well)
        {
            // Uses the well's RowCount and ColCount as grid row and column. A cell already
            // selected is not added twice, and a cell the grid has not generated is skipped.
            var cell = getCell(well.RowCount, well.ColCount);
            if (cell == null)
            {
                return;
            }
            DataGridCellInfo dgCellInfo = new DataGridCellInfo(cell);
            if (!dgPlate.SelectedCells.Contains(dgCellInfo))
                dgPlate.SelectedCells.Add(dgCellInfo);
        }

        /// <summary>
        /// 获取所有选中的Well的WellViewModel集合
        /// </summary>
        /// <returns></returns>
        private IList<WellViewModel> GetSelectCell()
        {
            IList<WellViewModel> list = new List<WellViewModel>();
            // Any selected item that is not a row view model makes the selection collapse to the
            // first well before the wells are read.
            if (HasInvalidCell())
            {
                //此处是点击样品区域右边left height 和width同时改变的地方，
                selectFirstWell();
            }
            // Each selected cell maps to RowWells[column display index] of its row item, so the
            // list follows the grid's selection order.
            foreach (DataGridCellInfo tmpCellInfo in dgPlate.SelectedCells)
            {
                int j = tmpCellInfo.Column.DisplayIndex;
                int i = (tmpCellInfo.Item as MyRowWellViewModel).RowWellViewModel.RowNumber;

                var well = (tmpCellInfo.Item as MyRowWellViewModel).RowWellViewModel.RowWells[j];

                list.Add(well);
            }

            return list;
        }

        public void SetSelectedCells(List<WellViewModel> wellList)
        {
            try
            {
                // Selection events are off while the selection is replaced well by well, then one
                // notification follows.
                _isWellCtrlTableSelectedCellsChangedEnabled = false;

                dgPlate.SelectedCells.Clear();

                foreach (var tmpIcvm in wellList)
                {
                    addPlateSelectCell(tmpIcvm);
                }
            }
            finally
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = true;
            }

            ExecuteWellCtrlTableSelectedCellsChanged();
        }

        #endregion

        #region WellControl的具体的Dg的操作

        #region 拖拽 adoner

        /// <summary>
        /// 选中对象隐藏
        /// </summary>
        private void removwAdorner()
        {
            // Takes the adorner off the layer but keeps the field, so the redraw code can still
            // unhook it later.
            var layer = dataGridAdornerLayer;
            if (layer != null && _adorner != null)
            {
                layer.Remove(_adorner);
            }
        }
        private AdornerLayer dataGridAdornerLayer
        {
            get
            {
                if (_dataGridAdornerLayer == null)
                {
                    // The layer is taken from the grid's ScrollContentPresenter. It stays null
                    // until the template has produced that presenter, and once found it is kept.
                    var dataGridCell = Helpers.GetVisualChild<ScrollContentPresenter>(dgPlate);
                    if (dataGridCell != null)
                    {
                        _dataGridAdornerLayer = dataGridCell.AdornerLayer;
                    }
                }
                return _dataGridAdornerLayer;
            }
        }

        /// <summary>
        /// 选中对象边框
        /// </summary>
        private void LayAdornerOnSelectWell()
        {
            // Draws the drag adorner over the bounding rectangle of the selection, which also
            // covers unselected cells inside it. Selecting B2 and D5 (rows 1 and 3, columns 1 and
            // 4) gives height 3 and width 4, starting at row 1, column 1.
            if (!IsWellEditable)
            {
                return;
            }

            if (dgPlate.SelectedCells.Count() <= 0) return;

            List<int> selectedColumns = new List<int>();
            List<int> selectedRows = new List<int>();

            foreach (DataGridCellInfo dgcInfo in dgPlate.SelectedCells)
            {
                selectedColumns.Add(dgcInfo.Column.DisplayIndex);
                selectedRows.Add((dgcInfo.Item as MyRowWellViewModel).RowWellViewModel.RowNumber);
            }

            int width = selectedColumns.Max() - selectedColumns.Min() + 1;
            int height = selectedRows.Max() - selectedRows.Min() + 1;

            AdornerLayer dataGridAdornerLayer = this.dataGridAdornerLayer;
            // The previous adorner is unhooked and removed before a new one is built. If the
            // top-left cell below is not generated, no adorner is shown.
            if (_adorner != null)
            {
                _adorner.MouseDown -= _adorner_MouseDown;
                _adorner.MouseUp += wellCtrlTable_MouseLeftButtonUp;
                dataGridAdornerLayer.Remove(_adorner);
            }

            var firstCell = Qualero.LineGene.View.Commons.Util.DataGridHelper.GetCell(dgPlate, selectedRows.Min(), selectedColumns.Min());
            if (firstCell == null)
            {
                return;
            }
            Rect selectCellRect = new Rect(new Point(selectedRows.Min(), selectedColumns.Min()), new Size(width, height));
            DataGridRow row = Qualero.LineGene.View.Commons.Util.DataGridHelper.GetRow(dgPlate, selectedRows.Min());
            _adorner = new DragAdorner(row, firstCell, selectedRows.Min(), selectedColumns.Min(), height, width);

            _adorner.MouseDown += _adorner_MouseDown;
            _adorner.MouseUp += wellCtrlTable_MouseLeftButtonUp;
            dataGridAdornerLayer.Add(_adorner);
        }

        /// <summary>
        /// Moves the adorner one cell at a time during a drag. With 40 px columns, a move of 21 px
        /// to the left gives _moveX = 21 &gt; 20, so the adorner steps left and _distanceX becomes
        /// -40. The next step needs the pointer 61 px left of the start. Rows work the same way
        /// with RowHeight.
        /// </summary>
        private void wellCtrlTable_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (_adorner != null && _isDown)
            {

                var point = e.GetPosition(dgPlate);
                _moveX = _startPoint.X - point.X + _distanceX;
                _moveY = _startPoint.Y - point.Y + _distanceY;

                if (_moveX > dgPlate.Columns.First().Width.DisplayValue / 2)
                {
                    _adorner.SetLeftMove();
                    _distanceX -= dgPlate.Columns.First().Width.DisplayValue;
                }
                else if (_moveX < -dgPlate.Columns.First().Width.DisplayValue / 2)
                {
                    _adorner.SetRightMove();
                    _distanceX += dgPlate.Columns.First().Width.DisplayValue;
                }

                if (_moveY > dgPlate.RowHeight / 2)
                {
                    _adorner.SetTopMove();
                    _distanceY -= dgPlate.RowHeight;
                }
                else if (_moveY < -dgPlate.RowHeight / 2)
                {
                    _adorner.SetBottomMove();
                    _distanceY += dgPlate.RowHeight;
                }
            }
        }

        private void wellCtrlTable_Drop(object sender, DragEventArgs e)
        {
            // Each destination index is (row + RowChange) * plate column count + column +
            // ColChange. On a 12-column plate, the well at row 1, column 2 moved by one row and
            // two columns gets (1 + 1) * 12 + 2 + 2 = 28.
            _dropWell = new Dictionary<WellViewModel, int>();
            foreach (var cell in SelectCell)
            {
                var wellIndex = (cell.RowCount + _adorner.RowChange) * cell.Well.Plate.PlateType.ColumnCount + cell.ColCount + _adorner.ColChange;
                _dropWell.Add(cell.Clone(wellIndex), cell.RowCount + _adorner.RowChange);
            }

            //if有值完全相等，direct中断，no弹框目标已存在要删除吗，yes直接拖拽
            if (SelectCell.Count == _dropWell.Count)
            {
                bool fail = false;
                foreach (var item in _dropWell)
                {
                    if (!SelectCell.Any(c => c.WellIndex == item.Key.WellIndex))
                    {
                        fail = true;
                        break;
                    }
                }
                if (!fail)
                {
                    return;
                }
            }
            // Occupied destinations need the user's consent. Answering No clears _isClone, so the
            // mouse-down handler restores the adorner instead of selecting the destination.
            if (!IsExistAreaWell(_dropWell))
            {
                var msgResult = MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("SetupView.SetupPlate.ReplaceOldValues"));
                if (msgResult == MsgBoxResult.No)
                {
                    _isClone = false;
                    return;
                }
            }

            // Sources are cleared before destinations are written, and the data travels in the
            // clones. A move that overlaps its own source therefore keeps the written values.
            foreach (var cell in SelectCell)
            {
                cell.Clear();
            }

            // Each clone is written into the row whose RowNumber equals the stored destination
            // row, at the clone's ColCount. It gets the clone's targets and sample.
            foreach (var item in _dropWell)
            {
                foreach (var rrw in plateViewModel)
                {
                    if (rrw.RowWellViewModel.RowNumber == item.Value)
                    {
                        rrw.RowWells[item.Key.ColCount].WellViewModel.Targets.Clear();
                        foreach (var tgt in item.Key.Targets)
                            rrw.RowWells[item.Key.ColCount].WellViewModel.Targets.Add(tgt);
                        rrw.RowWells[item.Key.ColCount].WellViewModel.Sample = item.Key.Sample;
                    }
                }
            }
            _isDown = false;
        }


        /// <summary>
        /// 判断Well是不是否重叠，如果重叠则弹出告警
        /// </summary>
        /// <param name="WellArea"></param>
        /// <returns></returns>
        private Boolean IsExistAreaWell(Dictionary<WellViewModel, int> WellArea)
        {
            // Returns true only when every destination well has no targets and no sample. The
            // first occupied one gives false.
            foreach (var cell in WellArea)
            {
                var rrwvm = plateViewModel.First(x => x.RowWellViewModel.RowNumber == cell.Value);
                for (int i = 0; i < colcount; i++)
                {
                    if (cell.Key.ColCount == i)
                    {
                        if (rrwvm.RowWells[i].WellViewModel.Targets.Count > 0 || rrwvm.RowWells[i].WellViewModel.Sample != null)
                        {
                            return false;
                        }
                    }

                }
            }

            return true;
        }

        public Boolean isWellEmpty(WellViewModel wvm)
        {
            // The same emptiness rule as IsExistAreaWell: no targets and no sample.
            return wvm.Targets.Count <= 0 && wvm.Sample == null;
        }


        /// <summary>
        /// 拖拽事件开始
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _adorner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each drag starts from zero offsets. DoDragDrop blocks until the drop ends, and the
            // grid's Drop handler does the move.
            _distanceX = 0;
            _moveX = 0;
            _distanceY = 0;
            _moveY = 0;
            _isDown = true;
            _startPoint = e.GetPosition(dgPlate);
            if (DragDrop.DoDragDrop(dgPlate, SelectCell, DragDropEffects.Move) != DragDropEffects.None)
            {
                // After an accepted move the destination cells become the selection. After a
                // declined overwrite the flag is reset and the adorner is drawn again on the
                // unchanged selection.
                if (_isClone)
                {
                    dgPlate.SelectedCells.Clear();
                    foreach (var item in _dropWell)
                    {
                        dgPlate.SelectedCells.Add(new DataGridCellInfo(Qualero.LineGene.View.Commons.Util.DataGridHelper.GetCell(dgPlate, item.Value, item.Key.ColCount)));
                    }
                }
                else
                {
                    _isClone = true;
                    LayAdornerOnSelectWell();
                }
            }
        }

        #endregion

        #endregion

        #region 调整PLATE大小

        public void dg_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the first SizeChanged of a round is handled, and the rest are counted and
            // ignored. Each realized cell raises one event per resize, so the counter wraps at
            // rowcount * colcount. With 8 rows and 12 columns, the 1st event resizes the grid and
            // the 96th resets sizeChangedCallCount to 0 for the next round.
            if (sizeChangedCallCount++ != 0)
            {
                if (sizeChangedCallCount == rowcount * colcount)
                {
                    sizeChangedCallCount = 0;
                }
                return;
            }

            // The first size change of a round gives every column the changed cell's new width.
            // The height case sets the grid row height to the cell's height plus 1.
            if (e.WidthChanged)
            {
                DataGridLength newWidth = new DataGridLength(e.NewSize.Width);
                foreach (DataGridColumn col in dgPlate.Columns)
                {
                    if (col.Width != newWidth)
                        col.Width = newWidth;
                }
            }
            if (e.HeightChanged)
            {
                dgPlate.RowHeight = e.NewSize.Height + 1;
            }
            LayAdornerOnSelectWell();
        }

        private void wellCtrlTable_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A change in the grid's own size refits rows and columns to the new area.
            setGridSize(e.NewSize);
        }

        private double getHeadWidth()
        {
            // Reading ActualWidth of a header presenter that was not found throws; the exception
            // is caught and the method returns -1.
            try
            {
                var headersPresenter = Helpers.GetVisualChild<Microsoft.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(dgPlate);
                return headersPresenter.ActualWidth;
            }
            catch
            {
                return -1;
            }
        }

        private double tryGetMinColumnWidth(Size size)
        {
            // The row-header offset is removed from the width, the rest is split across columns
            // and 1.5 is taken off. A width of 800 with an offset of 20 and 12 columns gives 65 -
            // 1.5 = 63.5.
            double columnWidth = (size.Width - dgPlate.CellsPanelHorizontalOffset) / colcount;
            columnWidth -= 1.5;
            return columnWidth;
        }

        /// <summary>
        /// 按给定大小计算行高列宽，并切换缩放按钮的显示方式
        /// </summary>
        private void setGridSize(Size size)
        {
            // Row height is the space below the column headers divided by the row count, less 1. A
            // height of 460 with 30 px headers and 8 rows gives 52.75.
            MinColumnWidth = tryGetMinColumnWidth(size);
            MinRowHeight = (size.Height - dgPlate.ColumnHeaderHeight) / rowcount;
            MinRowHeight -= 1;

            if (MinColumnWidth < _minColumnOrRowValue) MinColumnWidth = _minColumnOrRowValue;
            if (MinRowHeight < _minColumnOrRowValue) MinRowHeight = _minColumnOrRowValue;

            // Both values are at least 25 after clamping, so one of the two branches always runs.
            // From 50 up the zoom and selection buttons are shown, and below 50 the compact
            // function menu replaces them.
            if (MinRowHeight >= 50)
            {
                functionMenu.Visibility = Visibility.Collapsed;
                btnBig.Visibility = Visibility.Visible;
                btnSmall.Visibility = Visibility.Visible;
                btnRevert.Visibility = Visibility.Visible;
                // Sample setup is shown in the roomy layout only for an editable plate.
                btnSampleSetup.Visibility = IsWellEditable ? Visibility.Visible : Visibility.Collapsed;
                btnSelectWells.Visibility = Visibility.Visible;
            }
            else if (MinRowHeight >= 20 && MinRowHeight < 50)
            {
                functionMenu.Visibility = Visibility.Visible;
                btnBig.Visibility = Visibility.Collapsed;
                btnSmall.Visibility = Visibility.Collapsed;
                btnRevert.Visibility = Visibility.Collapsed;
                btnSampleSetup.Visibility = Visibility.Collapsed;
                btnSelectWells.Visibility = Visibility.Collapsed;
            }

            // Cells follow the fitted sizes only while not zoomed in.
            if (_fitSize)
            {
                dgPlate.RowHeight = MinRowHeight;
                foreach (DataGridColumn col in dgPlate.Columns)
                {
                    col.Width = new DataGridLength(MinColumnWidth);
                }
            }
        }

        public void SetPlateSize(Size size)
        {
        }

        public void SetPlateAsRenderSize()
        {
            setGridSize(dgPlate.RenderSize);
        }

        private void btnBig_Click(object sender, RoutedEventArgs e)
        {
            // Adds one step to the row height, using MinRowHeight while RowHeight is still unset
            // (NaN), and to every column based on the first column's width. Fitting then stops
            // until zoom-out or revert.
            VisScrollBar = true;
            dgPlate.RowHeight = (double.IsNaN(dgPlate.RowHeight) ? MinRowHeight : dgPlate.RowHeight) + _changeRange;
            double newWidth = dgPlate.Columns.First().Width.DisplayValue + _changeRange;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                col.Width = new DataGridLength(newWidth);
            }
            _fitSize = false;
        }

        private void ImgBig_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same zoom-in as btnBig_Click, but the scroll bar flag is left unchanged.
            dgPlate.RowHeight = (double.IsNaN(dgPlate.RowHeight) ? MinRowHeight : dgPlate.RowHeight) + _changeRange;
            double newWidth = dgPlate.Columns.First().Width.DisplayValue + _changeRange;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                col.Width = new DataGridLength(newWidth);
            }
            _fitSize = false;
        }

        private void btnSmall_Click(object sender, RoutedEventArgs e)
        {
            // Zoom-out only applies after a zoom-in. The row height drops one step only if the
            // result stays at or above MinRowHeight, and otherwise stays put; column widths are
            // clamped to MinColumnWidth. Fitting resumes only when both sizes equal the minimums
            // exactly.
            if (_fitSize)
            {
                return;
            }

            double rowHeight = dgPlate.RowHeight;
            dgPlate.RowHeight = rowHeight - _changeRange < MinRowHeight ? rowHeight : rowHeight - _changeRange;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                double newWidth = col.ActualWidth - _changeRange < MinColumnWidth ? MinColumnWidth : col.ActualWidth - _changeRange;
                col.Width = new DataGridLength(newWidth);
            }

            if (dgPlate.RowHeight == MinRowHeight && dgPlate.Columns.First().Width.DisplayValue == MinColumnWidth)
            {
                VisScrollBar = false;
                _fitSize = true;
            }
        }

        private void ImgSmall_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same zoom-out as btnSmall_Click without touching the scroll bar flag.
            if (_fitSize)
            {
                return;
            }

            double rowHeight = dgPlate.RowHeight;
            dgPlate.RowHeight = rowHeight - _changeRange < MinRowHeight ? rowHeight : rowHeight - _changeRange;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                double newWidth = col.ActualWidth - _changeRange < MinColumnWidth ? MinColumnWidth : col.ActualWidth - _changeRange;
                col.Width = new DataGridLength(newWidth);
            }

            if (dgPlate.RowHeight == MinRowHeight && dgPlate.Columns.First().Width.DisplayValue == MinColumnWidth)
                _fitSize = true;
        }

        private void btnRevert_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the fitted sizes and turns fitting back on.
            VisScrollBar = false;
            dgPlate.RowHeight = MinRowHeight;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                col.Width = new DataGridLength(MinColumnWidth);
            }
            _fitSize = true;
        }

        private void ImgRevert_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same as btnRevert_Click except that VisScrollBar is left as it was.
            dgPlate.RowHeight = MinRowHeight;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                col.Width = new DataGridLength(MinColumnWidth);
            }
            _fitSize = true;
        }

        /// <summary>
        /// Public form of the revert: hides the scroll bar flag, restores the fitted sizes and
        /// resumes fitting.
        /// </summary>
        public void SetScrollBar()
        {
            VisScrollBar = false;
            dgPlate.RowHeight = MinRowHeight;
            foreach (DataGridColumn col in dgPlate.Columns)
            {
                col.Width = new DataGridLength(MinColumnWidth);
            }
            _fitSize = true;
        }

        #endregion



        private void wellCtrlTable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the mouse on the grid or on the adorner gives the grid keyboard focus.
            dgPlate.Focus();
        }

        public bool HasInvalidCell()
        {
            // True when any selected item is not a row view model, such as a non-data row.
            bool hasInvalidCell = false;
            foreach (DataGridCellInfo item in dgPlate.SelectedCells)
            {
                if (!(item.Item is MyRowWellViewModel))
                {
                    hasInvalidCell = true;
                    break;
                }
            }

            return hasInvalidCell;
        }



        public void Dispose()
        {
            // Selection handling is turned off first so that clearing the items source raises no
            // selection work. Each row's wells and references are then released and the grid panel
            // is emptied.
            _isWellCtrlTableSelectedCellsChangedEnabled = false;

            this.dgPlate.ItemsSource = null;
            if (this.plateViewModel != null)
            {
                foreach (var item in this.plateViewModel)
                {
                    item.RowWellViewModel = null;
                    item.RowWells.Clear();
                }
                this.plateViewModel.Clear();
                this.plateViewModel = null;
            }
            this.gridPlate.Children.Clear();
            this._selectWellsHelper = null;
        }

        /// <summary>
        /// 选中第一个格子，为键盘操作准备
        /// </summary>
        public void SelectFirstCell()
        {
            // Prepares keyboard use: the first row's first column becomes the current and selected
            // cell, is scrolled into view, and editing begins.
            var dataGrid = dgPlate;
            dataGrid.Focus();
            var row = dataGrid.Items[0];

            DataGridCellInfo dataGridCell = new DataGridCellInfo(row, dataGrid.Columns[0]);
            dataGrid.CurrentCell = dataGridCell;
            dataGrid.ScrollIntoView(row);
            dataGrid.SelectedCells.Add(dataGridCell);
            dataGrid.BeginEdit();
        }



        #region 标准化
        /// <summary>
        /// Raised by the VisScrollBar setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Every assignment raises PropertyChanged, even when the value does not change.
        /// </summary>
        public Boolean VisScrollBar
        {
            get { return _visScrollBar; }
            set
            {
                _visScrollBar = value;
                OnPropertyChanged("VisScrollBar");
            }

        }

        #endregion



        private string displayColumn;

        /// <summary>
        /// Passed to SampleSetupWindow when the sample setup dialog opens.
        /// </summary>
        public string DisplayColumn
        {
            get
            {
                return displayColumn;
            }

            set
            {
                displayColumn = value;
            }
        }

        private void btnSampleSetup_Click(object sender, RoutedEventArgs e)
        {
            // Modal sample setup; when it closes with OK, its result fills the selected wells.
            var setup = new SampleSetupWindow();
            setup.DisplayColumn = this.DisplayColumn;
            setup.ExperimentViewModel = this.ExperimentViewModel;
            setup.Owner = Application.Current.MainWindow;
            if (setup.ShowDialog() == true)
            {
                this.autoSetSample(setup.SampleSetupContext);
            }
        }

        private void autoSetSample(SampleArrangeResult ssc)
        {
            // Filling starts at the selected well with the lowest index. The sample IDs from the
            // dialog are resolved against SampleList and assigned in dialog order, with the next
            // well chosen by getNextSelectedItem.
            var validCell = this.SelectCell
                .OrderBy(s => s.WellIndex);
            // Nothing is assigned when no wells are selected or no samples are available.
            if (this.SelectCell.Count() == 0 || this.SampleList == null)
            {
                return;
            }
            if (this.SampleList.Count == 0)
            {
                return;
            }
            var sampleIdList = ssc.SampleList;

            var wvm = validCell.ElementAt(0);
            int idx = 0;
            string sampleId = sampleIdList[idx++];
            wvm.Sample = this.SampleList.First(s => s.SampleId == sampleId);
            int remainCount = this.SelectCell.Count - 1;
            // The loop stops when there is no next selected well, when the remaining count runs
            // out, or when the IDs run out. Horizontally, with wells 0, 1, 12 and 13 selected and
            // IDs S1 to S3, wells 0, 1 and 12 get S1, S2 and S3, and well 13 is left unchanged.
            while ((wvm = this.getNextSelectedItem(ssc, this.SelectCell, wvm)) != null
                && (--remainCount >= 0))
            {
                if (idx >= sampleIdList.Count)
                {
                    return;
                }
                sampleId = sampleIdList[idx++];
                wvm.Sample = this.SampleList.First(s => s.SampleId == sampleId);
            }
        }

        private WellViewModel getNextSelectedItem(SampleArrangeResult ssc, IList<WellViewModel> selectedWem, WellViewModel currentWvm)
        {
            // Finds the next selected well after the current one. Horizontal order scans
            // increasing well indexes; vertical order walks down the column within the selection's
            // row span, then moves to the next column. The search stops once an index passes the
            // highest selected index, returning null.
            int colCount = currentWvm.Well.Plate.PlateType.ColumnCount;
            int row = currentWvm.RowCount;
            int col = currentWvm.ColCount;
            int currentIndex = currentWvm.WellIndex;

            int endIndex = selectedWem.Max(w => w.WellIndex);

            if (ssc.ArrangeType == ArrangeType.HorArrange)
            {
                int nextIdx = currentIndex;
                while (nextIdx <= endIndex)
                {
                    if (this.isWellSelected(selectedWem, ++nextIdx))
                    {
                        return selectedWem.First(s => s.WellIndex == nextIdx);
                    }
                }
                return null;
            }
            else
            {
                int nextIdx;
                // Vertically on a 12-column plate with rows 0–1 and columns 0–1 selected, the
                // visiting order is 0, 12, 1, 13. From 13 the walk gives 2, which is not selected,
                // then 14, which is past the end and gives null.
                while ((nextIdx = getNextIndexVer(selectedWem, colCount, ref row, ref col)) <= endIndex)
                {
                    if (this.isWellSelected(selectedWem, nextIdx))
                    {
                        return selectedWem.First(s => s.WellIndex == nextIdx);
                    }
                }
                return null;
            }
        }

        private int getNextIndexVer(IList<WellViewModel> selectedWem, int colCount, ref int currentRow, ref int currentCol)
        {
            // The selection's row span is recomputed on each call. Stepping past the last row
            // wraps to the first row of the next column, and the new row and column are written
            // back through the ref parameters.
            var minRow = selectedWem.Min(w => w.RowCount);
            var maxRow = selectedWem.Max(w => w.RowCount);

            int newRow = currentRow + 1;
            int newCol = currentCol;
            if (newRow > maxRow)
            {
                newRow = minRow;
                newCol = currentCol + 1;
            }
            currentCol = newCol;
            currentRow = newRow;
            return newRow * colCount + newCol;
        }

        private bool isWellSelected(IList<WellViewModel> selectedWem, int idx)
        {
            // A well counts as selected when some selected view model has that well index.
            return selectedWem.Any(w => w.WellIndex == idx);
        }
    }

}
