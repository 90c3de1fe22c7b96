/*
 * Shows a plate as a grid (dgPlate) with one row object per plate row and one WellNew cell per
 * column, next to a per-target well info table (dgwellInfo), an SNP well table (dgSnpWellInfo) and
 * an imported standard curve table (dgStdInfo), and keeps their selections in step. InitDataBind
 * must run first: it wraps the PlateViewModel, subscribes to well, sample and target edits, builds
 * the grid columns and WellInfos, and binds both grids. The AnalysisResult setter and the
 * IsForAnalysis and IsForMelt flags then refill rows and switch which columns are visible. In edit
 * mode the context menu copies, pastes and clears targets and samples, and a DragAdorner drawn
 * over the selection lets wells be dragged to a new place. Boolean guards stop a selection change
 * that one table pushes into another from echoing back, and cell sizes are fitted to the control
 * or stepped up and down by _changeRange.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Qualero.LineGene.Models;
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using static Qualero.LineGene.View.UI.AppCommon;
using PlateType = Qualero.LineGene.Models.PlateType;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Converters;
using Qualero.LineGene.View.UI.Windows;
using Qualero.LineGene.View.UI.Controls.ColumnSetting;
using Qualero.LineGene.View.UI.Controls.Setup;
using Qualero.LineGene2.View.UI.Controls;
using Commons;
using View.UI.Controls;
using DataGrid = Microsoft.Windows.Controls.DataGrid;
using DataGridCell = Microsoft.Windows.Controls.DataGridCell;
using DataGridCellInfo = Microsoft.Windows.Controls.DataGridCellInfo;
using DataGridColumn = Microsoft.Windows.Controls.DataGridColumn;
using DataGridLength = Microsoft.Windows.Controls.DataGridLength;
using DataGridLengthUnitType = Microsoft.Windows.Controls.DataGridLengthUnitType;
using DataGridRow = Microsoft.Windows.Controls.DataGridRow;
using DataGridSortingEventArgs = Microsoft.Windows.Controls.DataGridSortingEventArgs;
using DataGridTemplateColumn = Microsoft.Windows.Controls.DataGridTemplateColumn;
using DataGridTextColumn = Microsoft.Windows.Controls.DataGridTextColumn;
using SelectedCellsChangedEventArgs = Microsoft.Windows.Controls.SelectedCellsChangedEventArgs;


namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// PlateControl.xaml 的交互逻辑
    /// </summary>
    public partial class PlateControl : UserControl, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Positions in dgwellInfo.Columns used by setWellInfoShowHidden and setColumnsVisbiltiy,
        /// so moving a column in that grid means changing these numbers;
        /// IsForAnalysisChangedCallback also uses the literal index 6 next to them.
        /// </summary>
        private const int ColIdxCt = 7;
        private const int ColIdxCtMean = 8;           //ct Mean
        private const int ColIdxCtSD = 9;             //Ct SD
        private const int ColIdxStdCon = 10;          //Standard Concentration

        private const int ColIdxCalCon = 11;         //Calc. Concentration
        private const int ColIdxCalConMean = 12;     //Calc. Conc. Mean
        private const int ColIdxCalConSD = 13;       //Calc. Conc. SD 

        /// <summary>
        /// Peak count column, shown in melt mode and hidden otherwise by the IsForMelt setter.
        /// </summary>
        private const int ColIdxPeakCount = 14;

        /// <summary>
        /// Number of temperature columns, and also of derivative columns, that
        /// createMeltTableColumns appends, so 2 * 20 = 40 columns are added to dgwellInfo; a well
        /// with more valid peaks than 20 has no column for the extra ones.
        /// </summary>
        private const int MaxColumnCount = 20;

        /// <summary>
        /// Row wrapper built by InitDataBind; each MyRowWellViewModel holds one plate row in
        /// RowWells and the collection is dgPlate's ItemsSource. It is null before InitDataBind and
        /// again after Dispose, and most members check it or rely on it being set.
        /// </summary>
        public MyPlateViewModel plateViewModel;
        private PlateSelectWellsHelper _selectWellsHelper;
        ObservableCollection<SampleViewModel> sampleList = new ObservableCollection<SampleViewModel>();

        /// <summary>
        /// Holds the WellViewModel objects that were selected when miCopy_Click ran; Paste reads
        /// their Targets and Sample at paste time, and canFill compares their WellIndex values with
        /// the current selection.
        /// </summary>
        private List<WellViewModel> copyedList = new List<WellViewModel>();
        /// <summary>
        /// Backs IsWellEditable; LayAdornerOnSelectWell and cmcopyPate_Opened read it to decide
        /// whether dragging and editing are allowed.
        /// </summary>
        private bool _isWellDragAble = false;
        private bool _isRunFlrGraph = false;

        /// <summary>
        /// Set from outside; when true and tc.SelectedIndex is 1, tc_SelectionChanged turns on
        /// WellInfos.EventActive and TargetsAddedOrDeleted resyncs the well info selection.
        /// </summary>
        public bool EventActive = false;
        private Qualero.LineGene.Models.AnalysisResult analysisResult;

        private int sizeChangedCallCount = 0;
        /// <summary>
        /// Last tc index handled by tc_SelectionChanged; starting at -1 lets the first real index
        /// through, and later events with the same index are ignored.
        /// </summary>
        private int lastTcSelctetIdx = -1;
        /// <summary>
        /// This_Loaded does its column sizing and SizeChanged subscriptions only on the first
        /// Loaded event; later Loaded events return at once.
        /// </summary>
        private bool _isFirstLoad = true;
        /// <summary>
        /// Set by the well, sample, target and target collection handlers; tells
        /// tc_SelectionChanged that WellInfos no longer matches the wells and must be rebuilt by
        /// createWellTables when tc moves to index 1. Cleared on every accepted tab change.
        /// </summary>
        bool isTargetSelectChanged = false;

        List<WellViewModel> cachedWellViewModelList;
        List<AnalysisResultWellViewModel> cachedAnalysisWellViewModelList;
        /// <summary>
        /// Cells of dgPlate keyed by row * colcount + col and filled lazily by getCell; on a 12
        /// column plate, row 2 column 3 is key 2 * 12 + 3 = 27. InitDataBind clears it because
        /// cells of the previous rows are no longer shown.
        /// </summary>
        Dictionary<int, DataGridCell> cachedCell = new Dictionary<int, DataGridCell>();


        /// <summary>
        /// Rows of dgwellInfo: one WellInfoViewModel per well target, or one with a null target for
        /// a well without targets; created in InitDataBind and refilled by createWellTables.
        /// </summary>
        WellInfos WellInfos;

        /// <summary>
        /// Default collection view over WellInfos taken in InitDataBind; dgwellInfo_Sorting edits
        /// its SortDescriptions.
        /// </summary>
        private ICollectionView view;
        private int colcount;
        private int rowcount;
        private DragAdorner _adorner;
        /// <summary>
        /// Drag state: _startPoint is where the adorner was pressed, _isDown is true from
        /// _adorner_MouseDown until a drop completes, and _moveX, _moveY, _distanceX and _distanceY
        /// track how far the mouse went and how much of that has already been turned into adorner
        /// steps.
        /// </summary>
        private Point _startPoint;
        private bool _isDown;
        /// <summary>
        /// Built by wellCtrlTable_Drop: a clone of each dragged well at its new index, mapped to
        /// its new row number; _adorner_MouseDown reads it afterwards to select the moved cells.
        /// </summary>
        private Dictionary<WellViewModel, int> _dropWell;
        private AdornerLayer _dataGridAdornerLayer;
        private string displayColumn;
        private Qualero.LineGene.Models.AnalysisInfo AnalysisInfo;

        /// <summary>
        /// Re-entrancy guards for selection syncing: iswellTable_SelectedCellsChanging is set while
        /// the plate selection is copied into dgwellInfo, isWellInfo_SelectedCellsChanging while
        /// the reverse copy runs, and isWellInfoCreating while createWellTables refills WellInfos;
        /// each copy returns early when the other side's flag is set.
        /// </summary>
        private bool iswellTable_SelectedCellsChanging = false;
        private bool isWellInfoCreating = false;
        private bool isWellInfo_SelectedCellsChanging = false;
        /// <summary>
        /// Sample column names that buildWellInfoTableCol looks up in the experiment's column
        /// setting; each name found there becomes an extra text column in dgwellInfo.
        /// </summary>
        private List<string> MoreSampleInfo = new List<string>();
        /// <summary>
        /// While false, the plate selection handlers return at once; code that changes the
        /// selection itself clears it around the change and then calls
        /// ExecuteWellCtrlTableSelectedCellsChanged once, so listeners get a single notification.
        /// </summary>
        private bool _isWellCtrlTableSelectedCellsChangedEnabled = true;
        /// <summary>
        /// Set by WellInfos.OnTargetAddedOrDelete; the next dgwellInfo selection change is
        /// swallowed and resets it, so a selection shift caused by rows being added or removed is
        /// not pushed to the plate.
        /// </summary>
        private bool IsTargetAddedOrDeleted = false;
        public Dictionary<string, SortDescription> sortDic = new Dictionary<string, SortDescription>();
        /// <summary>
        /// Sort helper for every dgwellInfo column except index 1; well number then channel, both
        /// ascending, is the fixed order used as tie-breaker and fallback.
        /// </summary>
        private DataGridThreeStatusSortHelper DGTSSH = new DataGridThreeStatusSortHelper(
            new SortDescription(SortMemberWellNum, ListSortDirection.Ascending),
            new SortDescription(SortMemberChannel, ListSortDirection.Ascending));
        /// <summary>
        /// True while rows and columns are sized to fit the control; btnBig_Click clears it, and
        /// btnSmall_Click, btnRevert_Click or SetScrollBar set it again. While false, setGridSize
        /// only updates MinColumnWidth and MinRowHeight and leaves the current sizes alone.
        /// </summary>
        private bool _fitSize = true;
        /// <summary>
        /// Pixels added or removed per zoom step by btnBig_Click and btnSmall_Click.
        /// </summary>
        private readonly int _changeRange = 10;
        private double _moveX = 0d;
        private double _moveY = 0d;
        private double _distanceX = 0d;
        private double _distanceY = 0d;
        /// <summary>
        /// Cleared in wellCtrlTable_Drop when the user declines to overwrite filled wells;
        /// _adorner_MouseDown then redraws the adorner over the old selection instead of selecting
        /// the drop cells, and sets it back to true.
        /// </summary>
        private bool _isClone = true;
        /// <summary>
        /// createMeltTableColumns runs once per control; without this guard every new melt
        /// AnalysisResult would append another 40 columns.
        /// </summary>
        private bool meltColInited = false;
        /// <summary>
        /// Floor in pixels for the fitted column width and row height computed by setGridSize.
        /// </summary>
        private readonly double _minColumnOrRowValue = 25d;
        private bool _visScrollBar = false;
        private bool _IsSnpAnalysisDisplayPanel = false;
        private ObservableCollection<SNPWellInfoViewModel> SNPWellInfoList = new ObservableCollection<SNPWellInfoViewModel>();
        /// <summary>
        /// Set while selectSnpWellInfo writes dgSnpWellInfo's selection, so
        /// dgSnpWellInfo_SelectionChanged does not push that same selection back to the plate.
        /// </summary>
        private bool isWellTable2WellInfoSelectChanging = false;
        private List<StdWellInfoViewModel> StdInfoSourceList = new List<StdWellInfoViewModel>();

        /// <summary>
        /// Property paths on WellInfoViewModel used as sort members, both for the default sort set
        /// in InitDataBind and for the sort helper.
        /// </summary>
        private static string SortMemberWellNum = "WellNum";
        private static string SortMemberChannel = "Target.Channel";
        private static string SortMemberDyeName = "Target.DyeName";

        public PlateControl()
        {
            InitializeComponent();
            dgwellInfo.SelectedCellsChanged += dgwellInfo_SelectedCellsChanged;
            dgwellInfo.Sorting += dgwellInfo_Sorting;
            cmcopyPate.Opened += cmcopyPate_Opened;
            // PlateSelectWellsHelper is handed this control and btnSelectWells; hiddenSelectWells
            // can collapse that button later.
            _selectWellsHelper = new PlateSelectWellsHelper(this, btnSelectWells);
        }

        bool isForMelt = false;
        /// <summary>
        /// 是否为mel
        /// </summary>
        public bool IsForMelt
        {
            get
            {
                return isForMelt;
            }
            set
            {
                isForMelt = value;

                // In melt mode the seven Ct and concentration columns are hidden and the peak
                // count column shown; clearing the flag hides only peak count and leaves the other
                // columns as IsForAnalysisChangedCallback or setColumnsVisbiltiy left them.
                if (IsForMelt)
                {
                    setWellInfoShowHidden(ColIdxCt, false);
                    setWellInfoShowHidden(ColIdxCtMean, false);
                    setWellInfoShowHidden(ColIdxCtSD, false);
                    setWellInfoShowHidden(ColIdxStdCon, false);

                    setWellInfoShowHidden(ColIdxCalCon, false);
                    setWellInfoShowHidden(ColIdxCalConMean, false);
                    setWellInfoShowHidden(ColIdxCalConSD, false);
                    setWellInfoShowHidden(ColIdxPeakCount, true);
                }
                else
                {
                    setWellInfoShowHidden(ColIdxPeakCount, false);
                }
                // Pushes the new flag to every AnalysisResultWellViewModel; does nothing before
                // InitDataBind.
                setIsForMelt();

            }
        }
        private void setIsForMelt()
        {
            // WellViewModelList is null until InitDataBind has set plateViewModel, which keeps the
            // loop from running on an unbound control.
            if (WellViewModelList == null)
                return;
            foreach (AnalysisResultWellViewModel avm in AnalysisWellViewModelList)
            {
                avm.IsForMelt = IsForMelt;
            }
        }

        public Qualero.LineGene.Models.AnalysisResult AnalysisResult
        {
            get
            {
                return analysisResult;
            }
            set
            {
                // Setting a result forces IsForAnalysis to true, which runs
                // IsForAnalysisChangedCallback only if the value changes, then rebuilds WellInfos
                // so each row carries Ct and concentration values. For melt, the 40 temperature
                // and derivative columns are added once and as many of them shown as the largest
                // ValidPeakCount needs. The imported standard curve tab and its table are
                // refreshed last because they depend on IsForAnalysis.
                analysisResult = value;
                IsForAnalysis = true;
                createWellTables();
                if (IsForMelt)
                {
                    initMeltTableColumns();
                    resetMeltTableColumns();
                }

                setStdItemVisibility();
                setStdDataSource();
            }
        }


        public void SelectAll()
        {
            // Selects every well cell; the plate's own SelectedCellsChanged handler then runs the
            // usual sync.
            dgPlate.SelectAllCells();
        }

        /// <summary>
        /// 获取Well数组
        /// </summary>
        public List<Qualero.LineGene.View.Models.ViewModels.WellViewModel> WellViewModelList
        {
            get
            {
                // Built on the first access once plateViewModel is set, then reused until the next
                // InitDataBind. AnalysisWellViewModelList rebuilds its list on every access.
                if (plateViewModel != null && cachedWellViewModelList == null)
                {
                    cachedWellViewModelList = new List<WellViewModel>();
                    foreach (MyRowWellViewModel rwvm in plateViewModel)
                    {
                        foreach (AnalysisResultWellViewModel avm in rwvm.RowWells)
                            cachedWellViewModelList.Add(avm.WellViewModel);
                    }
                }
                return cachedWellViewModelList;
            }
        }

        /// <summary>
        /// 获取分析结果Well数组
        /// </summary>
        private List<AnalysisResultWellViewModel> AnalysisWellViewModelList
        {
            get
            {
                // Unlike WellViewModelList, the list is rebuilt from plateViewModel on every read,
                // row by row and left to right within a row. When plateViewModel is null it
                // returns the list built last time, or null if none was ever built.
                if (plateViewModel != null)
                {
                    cachedAnalysisWellViewModelList = new List<AnalysisResultWellViewModel>();
                    foreach (MyRowWellViewModel rwvm in plateViewModel)
                    {
                        foreach (AnalysisResultWellViewModel avm in rwvm.RowWells)
                            cachedAnalysisWellViewModelList.Add(avm);
                    }
                }
                return cachedAnalysisWellViewModelList;
            }
        }

        public IList<WellViewModel> SelectCell
        {
            // Each read calls GetSelectCell and builds a new list, which can also reset the plate
            // selection to the first well when the selection holds an item that is not a row view
            // model.
            get
            {
               if(dgPlate.SelectedCells.Count()<0)
                    return null;
                return GetSelectCell();
            }
        }

        public DataGridCell getCell(int row, int col)
        {
            // The cell is found once through DataGridHelper.GetCell and then served from
            // cachedCell; a null result is not cached, so a later call tries again.
            int key=row * colcount + col;

            if (!cachedCell.ContainsKey(key))
            {
                DataGridCell dc = Qualero.LineGene.View.Commons.Util.DataGridHelper.GetCell(dgPlate, row, col);
                if (dc == null)
                    return null;
                cachedCell.Add(key, dc);
            }
            return cachedCell[key];
        }


     
        private void miCopy_Click(object sender, RoutedEventArgs e)
        {
            // Stores the selected wells for a later paste; nothing is copied from them yet.
            copyedList = SelectCell.ToList();
        }

        private Qualero.LineGene.Models.Plate Plate
        {
            get { return plateViewModel.PlateViewModel.Experiment.Plate; }
        }

        private void miPaste_Click(object sender, RoutedEventArgs e)
        {
            // canFill rejects pastes whose shape does not match the selection, so nothing is
            // written in that case.
            if (!canFill())
                return;
            // One copied well is pasted into every selected well.
            if (copyedList.Count == 1)
            {
                //一对多
                foreach (WellViewModel swm in SelectCell)
                {
                    Paste(copyedList[0], swm);
                }
            }
            else
            {
                //多对多
                int distance = SelectCell[0].WellIndex - copyedList[0].WellIndex;
                int wellCnt = plateViewModel.PlateViewModel.ExperimentViewModel.Experiment.Plate.PlateType.WellCount;
                for (int i = 0; i < copyedList.Count; i++)
                {
                    WellViewModel copyItem = copyedList[i];
                    // Empty source wells are skipped so they do not wipe the wells they would land
                    // on.
                    if (isWellEmpty(copyItem))
                        continue;
                    int cidx = copyedList[i].WellIndex + distance;
                    // Indexes past the last well of the plate are dropped rather than wrapped.
                    if (cidx >= wellCnt)
                        continue;
                    WellViewModel swm = plateViewModel.PlateViewModel.GetWellByIndex(cidx);
                    Paste(copyItem, swm);
                }
            }
        }

        /// <summary>
        /// Replaces the target well's targets with the source's TargetSelectViewModel objects, not
        /// copies of them, and gives it the source's Sample object.
        /// </summary>
        private void Paste(WellViewModel fromWell, WellViewModel targetWell)
        {
            targetWell.Targets.Clear();
            foreach (TargetSelectViewModel target in fromWell.Targets)
                targetWell.Targets.Add(target);
            targetWell.Sample = fromWell.Sample;
        }

        private bool canFill()
        {
            // Paste is allowed one to many, many to one, or with equal counts when every pair has
            // the same index difference; copied 0, 1 with selected 12, 13 gives 12 and 12 and
            // passes, while selected 12, 14 fails. Pairs are compared in list order, so the same
            // shape selected in a different order also fails.
            if (copyedList.Count == 0 || SelectCell.Count == 0)
                return false;

            if (copyedList.Count == 1 || SelectCell.Count == 1)
                return true;

            if (copyedList.Count == SelectCell.Count)
            {
                List<int> copyedIndexList = copyedList.Select(c => c.WellIndex).ToList();
                List<int> selectedIndexList = SelectCell.Select(c => c.WellIndex).ToList();
                int dis = selectedIndexList[0] - copyedIndexList[0];
                for (int i = 0; i < selectedIndexList.Count; i++)
                {
                    if (selectedIndexList[i] - copyedIndexList[i] != dis)
                        return false;
                }
                return true;
            }
            return false;
        }

        private void cmcopyPate_Opened(object sender, RoutedEventArgs e)
        {
            // In read-only mode the open event is marked handled and the items keep the visibility
            // IsWellEditable gave them.
            if (!IsWellEditable)
            {
                e.Handled = true;
                return;
            }
            // Paste is offered only when something was copied and canFill accepts the current
            // selection; New target only when canAddTarget allows it.
            if (copyedList.Count == 0 || !canFill())
                miPaste.Visibility = Visibility.Collapsed;
            else
                miPaste.Visibility = Visibility.Visible;

            if (!canAddTarget())
                miNewTarget.Visibility = Visibility.Collapsed;
            else
                miNewTarget.Visibility = Visibility.Visible;
        }

        private bool canAddTarget()
        {
            // No new target while a run is in progress or once the experiment has a result, and
            // none once the detector count reaches MaxMinValueConsts.MaxTargetDisplayCount.
            if (PcrDocuments.Current.IsRunning || Experiment.HasResult())
                return false;
            return Experiment.Detectors.Count < MaxMinValueConsts.MaxTargetDisplayCount;
        }

        /// <summary>
        /// 新建目标
        /// </summary>
        private void miNewTarget_Click(object sender, RoutedEventArgs e)
        {
            // Opens TargetEditWindow on an editor seeded with the experiment's detectors plus one
            // new detector, always created for PlateType.Pt96. On OK, each assay of the new
            // detector becomes a DetectorDisplayViewModels entry, numbered from 0, in
            // BaseInfoViewModel.Detectors, and OnContentChanged is raised so the experiment is
            // marked changed.
            TargetLibraryEditor editor = new TargetLibraryEditor(Experiment.Properties.ExperimentType, PlateType.Pt96);
            editor.Detectors.Clear();
            foreach (Detector detector in Experiment.Detectors)
            {
                editor.Detectors.Add(detector);
            }
            editor.CurrentDetector = editor.CreateDetector();
            var window = new View.UI.Windows.TargetEditWindow();
            window.Owner = Application.Current.MainWindow;
            editor.Detectors.Add(editor.CurrentDetector);
            window.TargetLibraryEditor = editor;
            if (window.ShowDialog() == true)
            {
                DetectorViewModel newDvm = new DetectorViewModel(editor.CurrentDetector);
                int cnt = 0;
                foreach (var assay in editor.CurrentDetector.Assays)
                {
                    DetectorDisplayViewModels dvm = new DetectorDisplayViewModels(Experiment.GetPlateUsedDyes().ToList(), newDvm, assay);
                    dvm.Index = cnt++;
                    ExperimentViewModel.BaseInfoViewModel.Detectors.Add(dvm);
                }
                ExperimentViewModel.OnContentChanged();
            }
        }

        private void miClearTarget_Click(object sender, RoutedEventArgs e)
        {
            // Clears targets of every selected well and then replaces the selection with the first
            // well; the sample and clear-all handlers below follow the same pattern.
            foreach (var item in SelectCell)
            {
                item.Targets.Clear();
            }

            selectFirstWell();
        }

        private void miClearSample_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in SelectCell)
            {
                item.Sample = null;
            }

            selectFirstWell();
        }

        private void miClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in SelectCell)
            {

                item.Targets.Clear();
                item.Sample = null;
            }

            selectFirstWell();
        }

        public void selectFirstWell()
        {
            // Clears dgPlate's selection and selects the first well of WellViewModelList. If
            // getCell cannot find that cell nothing stays selected, and an empty well list makes
            // First throw, so InitDataBind must have run.
            dgPlate.SelectedCells.Clear();
            {
                addPlateSelectCell(WellViewModelList.First());
            }
        }


        private void miOmit_Click(object sender, RoutedEventArgs e)
        {
            // For each selected well found by WellName in the analysis list, the view model and
            // the plate model Well with that name are both marked omitted, then FireSettingChanged
            // is raised once for the whole batch. A name missing from Experiment.Plate.Wells makes
            // FirstOrDefault return null and the assignment throw.
            var awvls = AnalysisWellViewModelList.ToArray();
            foreach (var sc in SelectCell)
            {
                if (awvls.Where(x => x.WellViewModel.WellName == sc.WellName).FirstOrDefault() != null)
                {
                    awvls.Where(x => x.WellViewModel.WellName == sc.WellName).FirstOrDefault().WellViewModel.IsOmit = true;
                    Experiment.Plate.Wells.Where(x => x.Name == sc.WellName).FirstOrDefault().Omit = true;
                }
            }
            ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
        }

        private void miInclude_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of miOmit_Click: clears Omit on the view model and the plate model Well, and
            // also sets the view model's IsInclude to false, before one FireSettingChanged.
            var awvls = AnalysisWellViewModelList.ToArray();
            foreach (var sc in SelectCell)
            {
                if (awvls.Where(x => x.WellViewModel.WellName == sc.WellName).FirstOrDefault() != null)
                {
                    awvls.Where(x => x.WellViewModel.WellName == sc.WellName).FirstOrDefault().WellViewModel.IsOmit = false;
                    Experiment.Plate.Wells.Where(x => x.Name == sc.WellName).FirstOrDefault().Omit = false;
                    awvls.Where(x => x.WellViewModel.WellName == sc.WellName).FirstOrDefault().WellViewModel.IsInclude = false;
                }
            }
            ExperimentViewModel.AnalysisSettingInfoModel.FireSettingChanged();
        }

        public bool IsWellEditable
        {
            get
            {
                return _isWellDragAble;
            }
            set
            {
                // Editable mode shows copy, paste, the clear items, New target and the sample
                // setup button, and hides Omit, Include and cmwellInfo; read-only mode does the
                // reverse and removes the drag adorner. separator3 is collapsed in both modes.
                _isWellDragAble = value;
                if (!value)
                {
                    miCopy.Visibility = Visibility.Collapsed;
                    miPaste.Visibility = Visibility.Collapsed;
                    separator1.Visibility = Visibility.Collapsed;
                    miClearTarget.Visibility = Visibility.Collapsed;
                    miClearSample.Visibility = Visibility.Collapsed;
                    miClearAll.Visibility = Visibility.Collapsed;
                    separator2.Visibility = Visibility.Collapsed;
                    miNewTarget.Visibility = Visibility.Collapsed;
                    separator3.Visibility = Visibility.Collapsed;
                    miOmit.Visibility = Visibility.Visible;
                    miInclude.Visibility = Visibility.Visible;
                    btnSampleSetup.Visibility = Visibility.Collapsed;
                    cmwellInfo.Visibility = Visibility.Visible;
                    removwAdorner();
                }
                else
                {
                    miCopy.Visibility = Visibility.Visible;
                    miPaste.Visibility = Visibility.Visible;
                    separator1.Visibility = Visibility.Visible;
                    miClearTarget.Visibility = Visibility.Visible;
                    miClearSample.Visibility = Visibility.Visible;
                    miClearAll.Visibility = Visibility.Visible;
                    separator2.Visibility = Visibility.Visible;
                    miNewTarget.Visibility = Visibility.Visible;
                    separator3.Visibility = Visibility.Collapsed;
                    miOmit.Visibility = Visibility.Collapsed;
                    miInclude.Visibility = Visibility.Collapsed;
                    btnSampleSetup.Visibility = Visibility.Visible;
                    cmwellInfo.Visibility = Visibility.Collapsed;
                }
            }
        }
        public void hiddenSelectWells()
        {
            btnSelectWells.Visibility = Visibility.Collapsed;
        }

        public bool IsRunFlrGraph
        {
            get
            {
                return _isRunFlrGraph;
            }
            set
            {
                // Only setting true changes the UI: both context menus and the sample setup button
                // are collapsed and the adorner removed. Setting false restores none of them.
                _isRunFlrGraph = value;
                if (value)
                {
                    cmcopyPate.Visibility = Visibility.Collapsed;
                    btnSampleSetup.Visibility = Visibility.Collapsed;
                    cmwellInfo.Visibility = Visibility.Collapsed;
                    removwAdorner();
                }
            }
        }

        private Qualero.LineGene.Models.Experiment Experiment
        {
            get
            {
                // ExperimentViewModel is assigned in InitDataBind, so reading this earlier throws
                // NullReferenceException.
                return ExperimentViewModel.Experiment;
            }
        }


        private ExperimentViewModel ExperimentViewModel { get; set; }



        /// <summary>
        /// 样本ID集合(需要在构造前赋值)
        /// </summary>
        public ObservableCollection<SampleViewModel> SampleList
        {
            get
            {
                // autoSetSample resolves sample ids against this collection and does nothing when
                // it is null or empty.
                return sampleList;
            }
            set
            {
                sampleList = value;
            }
        }


        public delegate void WellSelectChanged(object sender, SelectedCellsChangedEventArgs e);
        public delegate void WellSelectChanged2(List<WellViewModel> addedList, List<WellViewModel> removedList);
        public delegate void StdItemsSelcted(List<StdWellInfoViewModel> selectedStdWells);
        /// <summary>
        /// Raised by ExecuteWellCtrlTableSelectedCellsChanged with dgPlate as sender and null event
        /// args, so handlers must not read the args.
        /// </summary>
        public event WellSelectChanged OnWellSelectChanged;
        public event EventHandler<EventArgs> OnTabChanged;
        /// <summary>
        /// Raised by dgStdInfo_SelectionChanged with the selected standard rows.
        /// </summary>
        public event StdItemsSelcted OnStdItemsSelcted;
        public event PropertyChangedEventHandler PropertyChanged;




        public double MinColumnWidth
        {
            // Fitted column width computed by setGridSize; btnSmall_Click never shrinks a column
            // below it and btnRevert_Click returns to it. It is 10 until the first fit.
            get { return (double)GetValue(MinColumnWidthDependency); }
            set { SetValue(MinColumnWidthDependency, value); }
        }

        public static readonly DependencyProperty MinColumnWidthDependency =
          DependencyProperty.Register("MinColumnWidth", typeof(double), typeof(PlateControl), new UIPropertyMetadata(10.0));

        public double MinRowHeight
        {
            // Fitted row height from setGridSize; btnSmall_Click keeps rows at or above it and
            // btnRevert_Click returns to it.
            get { return (double)GetValue(MinRowHeightDependency); }
            set { SetValue(MinRowHeightDependency, value); }
        }

        public static readonly DependencyProperty MinRowHeightDependency =
          DependencyProperty.Register("MinRowHeight", typeof(double), typeof(PlateControl), new UIPropertyMetadata(10.0));







        public bool IsForAnalysis
        {
            // Set to true by the AnalysisResult setter; a change runs
            // IsForAnalysisChangedCallback, which switches the Ct and concentration columns and
            // flags every well.
            get { return (bool)GetValue(IsForAnalysisDependency); }
            set { SetValue(IsForAnalysisDependency, value); }
        }

        public static readonly DependencyProperty IsForAnalysisDependency =
          DependencyProperty.Register("IsForAnalysis", typeof(bool), typeof(PlateControl),
          new UIPropertyMetadata(false, new PropertyChangedCallback(IsForAnalysisChangedCallback)));

        /// <summary>
        /// Attached markers on the columns made by createMeltTableColumns, so resetMeltTableColumns
        /// can find the temperature and derivative columns among dgwellInfo's columns without
        /// knowing their positions.
        /// </summary>
        public static readonly DependencyProperty IsColumnTempProperty =
          DependencyProperty.RegisterAttached("IsColumnTemp", typeof(bool), typeof(PlateControl), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsColumnDerivativeProperty =
          DependencyProperty.RegisterAttached("IsColumnDerivative", typeof(bool), typeof(PlateControl), new FrameworkPropertyMetadata(false));

        private static void IsForAnalysisChangedCallback(DependencyObject property, DependencyPropertyChangedEventArgs args)
        {
            PlateControl v = (PlateControl)property;


            // The new value is parsed from its string form, so "True" and "False" map back to the
            // bool.
            bool isFor = bool.Parse(args.NewValue.ToString());
            // Analysis mode outside melt shows column 6, Ct, Ct mean, standard and calculated
            // concentration and the concentration mean; any other case hides the same six.
            if (isFor && !v.isForMelt)
            {
                v.setWellInfoShowHidden(6, true);
                v.setWellInfoShowHidden(ColIdxCt, true);
                v.setWellInfoShowHidden(ColIdxCtMean, true);
                v.setWellInfoShowHidden(ColIdxStdCon, true);
                v.setWellInfoShowHidden(ColIdxCalCon, true);
                v.setWellInfoShowHidden(ColIdxCalConMean, true);
            }
            else
            {

                v.setWellInfoShowHidden(6, false);
                v.setWellInfoShowHidden(ColIdxStdCon, false);
                v.setWellInfoShowHidden(ColIdxCt, false);
                v.setWellInfoShowHidden(ColIdxCalCon, false);
                v.setWellInfoShowHidden(ColIdxCtMean, false);
                v.setWellInfoShowHidden(ColIdxCalConMean, false);
            }
            // Ct SD follows the opposite of isFor, visible outside analysis and hidden in it;
            // setColumnsVisbiltiy, run from This_Loaded, shows it again in analysis mode.
            v.setWellInfoShowHidden(ColIdxCtSD, !isFor);

            v.setIsForAnalysis(bool.Parse(args.NewValue.ToString()));
        }

        private void setIsForAnalysis(bool isFor)
        {
            // Guards the loop before InitDataBind, when there are no wells to flag.
            if (WellViewModelList == null)
            {
                return;
            }

            foreach (AnalysisResultWellViewModel avm in AnalysisWellViewModelList)
            {
                avm.IsForAnalysis = isFor;
            }
        }

        private void setWellInfoShowHidden(int idx, bool show)
        {
            // idx must be below dgwellInfo.Columns.Count, otherwise the indexer throws.
            if (show)
            {
                dgwellInfo.Columns[idx].Visibility = Visibility.Visible;
            }
            else
            {
                dgwellInfo.Columns[idx].Visibility = Visibility.Collapsed;
            }
        }

        public void SetSelectedCells(List<WellViewModel> wellList)
        {
            // With tc at index 0 the plate selection is replaced while the plate handler is
            // disabled, and the shared reaction runs once afterwards, so listeners see one
            // notification instead of one per added cell.
            if (tc.SelectedIndex == 0)
            {
                try
                {
                    _isWellCtrlTableSelectedCellsChangedEnabled = false;
                    dgPlate.SelectedCells.Clear();
                    foreach (WellViewModel well in wellList)
                    {
                        addPlateSelectCell(well);
                    }
                }
                finally
                {
                    _isWellCtrlTableSelectedCellsChangedEnabled = true;
                }
                ExecuteWellCtrlTableSelectedCellsChanged();
            }
            else
            {
                // At any other index only the SNP table is updated, and only for SNP experiments
                // with tc at index 1.
                SetWellInfoSelectedWhenSNP(wellList);
            }
        }

        private void initMyPlateViewModel(PlateViewModel wells)
        {
            plateViewModel = new MyPlateViewModel(wells);
        }

        public void InitDataBind(PlateViewModel wells)
        {
            // Cached cells and wells belong to the previous rows, so they are dropped first.
            cachedCell.Clear();
            cachedWellViewModelList = null;
            // colcount and rowcount size the getCell keys, CreateTable and every row and column
            // loop in this control, so they must be set before any of those run.
            initMyPlateViewModel(wells);
            colcount = wells.ColumnCount;
            rowcount = wells.RowCount;
            ExperimentViewModel = plateViewModel.ExperimentViewModel;
            // Each well, its current sample, its target collection and each of its current targets
            // get a handler that marks WellInfos as stale when edited.
            foreach (AnalysisResultWellViewModel avm in AnalysisWellViewModelList)
            {
                avm.WellViewModel.PropertyChanged += item_PropertyChanged;
                if (avm.WellViewModel.Sample != null)
                {
                    avm.WellViewModel.Sample.PropertyChanged += Sample_PropertyChanged;
                }
                avm.WellViewModel.Targets.CollectionChanged += Targets_CollectionChanged;
                foreach (TargetSelectViewModel target in avm.WellViewModel.Targets)
                {
                    target.PropertyChanged += target_PropertyChanged;
                }
            }
            setIsForAnalysis(IsForAnalysis);
            setIsForMelt();
            setStdItemVisibility();
            // buildWellInfoTableCol reads the experiment's column setting through plateViewModel,
            // so it must run after initMyPlateViewModel.
            buildWellInfoTableCol();
            WellInfos = new WellInfos(wells, false);
            WellInfos.OnTargetAddedOrDelete += WellInfos_OnTargetAddedOrDelete;
            CreateTable(colcount, rowcount);
            dgPlate.ItemsSource = plateViewModel;
            // ItemsSource is cleared before being set so the grid drops its old rows and items.
            dgwellInfo.ItemsSource = null;
            dgwellInfo.ItemsSource = WellInfos;
            dgPlate.SelectedCells.Clear();
            // The default view of the new WellInfos gets the well number then channel sort;
            // dgwellInfo_Sorting later edits this same view.
            view = CollectionViewSource.GetDefaultView(dgwellInfo.ItemsSource);
            dgwellInfo.SelectedItems.Clear();
            view.SortDescriptions.Add(new SortDescription(SortMemberWellNum, ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription(SortMemberChannel, ListSortDirection.Ascending));
        }

        public void TargetsAddedOrDeleted(TargetSelectViewModel addTarget)
        {
            // The added target is not read; the selection is resynced only when EventActive is
            // true and tc is at index 1.
            if (EventActive && tc.SelectedIndex == 1)
            {
                WellTable2WellInfoSelect();
            }
        }

        private void ExecuteWellCtrlTableSelectedCellsChanged()
        {
            // Central reaction to a plate selection change, in this order: enable sample setup
            // when anything is selected, mirror the selection into dgwellInfo, notify
            // OnWellSelectChanged, then redraw the drag adorner over the new selection.
            btnSampleSetup.IsEnabled = dgPlate.SelectedCells.Count > 0;
            WellTable2WellInfoSelect();
            if (OnWellSelectChanged != null)
            {
                OnWellSelectChanged(dgPlate, null);
            }
            LayAdornerOnSelectWell();
        }

        private void WellTable2WellInfoSelect()
        {
            // Skipped while the reverse copy is writing the plate selection, so the two copies do
            // not feed each other.
            if (isWellInfo_SelectedCellsChanging)
                return;
            try
            {
                iswellTable_SelectedCellsChanging = true;
                dgwellInfo.SelectedItems.Clear();
                // A selected item that is not a MyRowWellViewModel would fail the cast below, so
                // the selection falls back to the first well first.
                if (HasInvalidCell())
                {
                    selectFirstWell();
                }
                foreach (DataGridCellInfo cellInfo in dgPlate.SelectedCells)
                {
                    // The plate column's DisplayIndex picks the well from the row; every WellInfos
                    // row with that WellIndex is selected, so a well with three targets selects
                    // three rows.
                    AnalysisResultWellViewModel dsCell = ((MyRowWellViewModel)cellInfo.Item).RowWells[cellInfo.Column.DisplayIndex];
                    List<WellInfoViewModel> infos = WellInfos.Where(x => x.Well.WellIndex == dsCell.WellViewModel.WellIndex).ToList();
                    foreach (WellInfoViewModel info in infos)
                    {
                        dgwellInfo.SelectedItems.Add(info);
                    }
                }
            }
            finally
            {
                iswellTable_SelectedCellsChanging = false;
            }
        }

        private bool HasInvalidCell()
        {
            bool hasInvalid = false;
            foreach (DataGridCellInfo cellInfo in dgPlate.SelectedCells)
            {
                if (!(cellInfo.Item is MyRowWellViewModel))
                {
                    hasInvalid = true;
                    break;
                }
            }
            return hasInvalid;
        }

        private void WellInfo2WellTableSelect()
        {
            // Returns while the plate-to-info copy is running or while createWellTables refills
            // WellInfos, since either can change dgwellInfo's selection.
            if (iswellTable_SelectedCellsChanging || isWellInfoCreating)
                return;
            try
            {
                isWellInfo_SelectedCellsChanging = true;
                dgPlate.SelectedCells.Clear();
                // Several selected rows of the same well add that cell only once, because
                // addPlateSelectCell checks Contains first.
                foreach (object item in dgwellInfo.SelectedItems)
                {
                    addPlateSelectCell((item as WellInfoViewModel).Well);
                }
            }
            finally
            {
                isWellInfo_SelectedCellsChanging = false;
            }
        }

        private void addPlateSelectCell(WellViewModel well)
        {
            // The well's RowCount and ColCount are used as the grid row and column; when no cell
            // is found the well is silently left out.
            DataGridCell cell = getCell(well.RowCount, well.ColCount);
            if (cell == null)
                return;
            DataGridCellInfo cellInfo = new DataGridCellInfo(cell);
            if (!dgPlate.SelectedCells.Contains(cellInfo))
            {
                dgPlate.SelectedCells.Add(cellInfo);
            }
        }

        private IList<WellViewModel> GetSelectCell()
        {
            IList<WellViewModel> wells = new List<WellViewModel>();
            // A selected item that is not a row view model would break the cast below, so the
            // selection is first reset to the first well.
            if (HasInvalidCell())
            {
                selectFirstWell();
            }
            foreach (DataGridCellInfo cellInfo in dgPlate.SelectedCells)
            {
                // Wells are read through RowWellViewModel.RowWells at the column's DisplayIndex,
                // and the list follows dgPlate.SelectedCells order, not well index.
                int colIdx = cellInfo.Column.DisplayIndex;
                WellViewModel well = ((MyRowWellViewModel)cellInfo.Item).RowWellViewModel.RowWells[colIdx];
                wells.Add(well);
            }
            return wells;
        }

        private void buildWellInfoTableCol()
        {
            // Extra columns are appended after the existing ones, so the fixed ColIdx positions
            // above stay valid.
            IEnumerable<ColumnDef> sampleColumns = ColumnSettingExtension.GetSampleColumns(plateViewModel.PlateViewModel.Experiment.ColumnSetting);
            foreach (string item in MoreSampleInfo)
            {
                ColumnDef columnDef = sampleColumns.FirstOrDefault(c => c.Name == item);
                if (columnDef != null)
                {
                    DataGridTextColumn column = CreateTextColumn(columnDef);
                    dgwellInfo.Columns.Add(column);
                }
            }
        }

        /// <summary>
        /// The binding path is "Well." plus the column's Name, so the name must be a property
        /// reachable from WellInfoViewModel.Well; the localized name becomes the header.
        /// </summary>
        private DataGridTextColumn CreateTextColumn(ColumnDef sc)
        {
            DataGridTextColumn column = new DataGridTextColumn();
            column.MinWidth = 80d;
            column.Width = 100d;
            Binding binding = new Binding();
            binding.Path = new PropertyPath("Well." + sc.Name);
            column.Binding = binding;
            column.Header = sc.GetLocalizedName();
            return column;
        }

        private void createWellTables()
        {
            try
            {
                // Blocks WellInfo2WellTableSelect while rows are cleared and re-added, so the
                // emptying of dgwellInfo does not wipe the plate selection.
                isWellInfoCreating = true;
                WellInfos.Clear();
                if (WellViewModelList == null)
                {
                    return;
                }
                WellInfoViewModel wellInfo = null;
                AnalysisResultWellViewModel[] awvms = AnalysisWellViewModelList.ToArray();
                foreach (AnalysisResultWellViewModel avm in awvms)
                {
                    // In analysis mode each AnalysisResultWellViewModel keeps its own
                    // WellInfoViewModelList, created on first use.
                    if (IsForAnalysis)
                    {
                        if (avm.WellInfoViewModelList == null)
                        {
                            avm.WellInfoViewModelList = new List<WellInfoViewModel>();
                        }
                    }
                    if (avm.WellViewModel.Targets.Count() > 0)
                    {
                        foreach (TargetSelectViewModel target in avm.WellViewModel.Targets)
                        {
                            wellInfo = createWellInfoWithAnalyasisReslut(avm.WellViewModel, target);
                            WellInfos.Add(wellInfo);
                            // Right after an analysis finishes, rows already in the well's own
                            // list are updated in place with the new Ct and concentration values,
                            // matched by target DisplayName; at other times in analysis mode the
                            // new row is appended to that list instead.
                            if (AppHelper.IsAnalysisFinsh)
                            {
                                if (IsForAnalysis && avm.WellInfoViewModelList != null)
                                {
                                    foreach (WellInfoViewModel info in avm.WellInfoViewModelList)
                                    {
                                        if (info.Target != null && info.Target.DisplayName == target.DisplayName)
                                        {
                                            info.ConcentrationMean = wellInfo.ConcentrationMean;
                                            info.ConcentrationSD = wellInfo.ConcentrationSD;
                                            info.CtMean = wellInfo.CtMean;
                                            info.CtSD = wellInfo.CtSD;
                                            info.CtValue = wellInfo.CtValue;
                                            info.Quantity = wellInfo.Quantity;
                                            info.QuantityAnalysis = wellInfo.QuantityAnalysis;
                                        }
                                    }
                                }
                            }
                            else if (IsForAnalysis)
                            {
                                avm.WellInfoViewModelList.Add(wellInfo);
                            }
                        }
                    }
                    else
                    {
                        // A well without targets still gets one row with a null target, so it
                        // appears in the table and can be selected.
                        WellInfoViewModel emptyInfo = new WellInfoViewModel(avm.WellViewModel, null);
                        WellInfos.Add(emptyInfo);
                        if (IsForAnalysis)
                        {
                            avm.WellInfoViewModelList.Add(emptyInfo);
                        }
                    }
                }
                // The finish flag is cleared after one rebuild, so only the first rebuild after an
                // analysis updates the per-well lists in place.
                AppHelper.IsAnalysisFinsh = false;
                // WellInfos was emptied, so the selection is restored from the plate.
                WellTable2WellInfoSelect();
            }
            finally
            {
                isWellInfoCreating = false;
            }
        }

        private WellInfoViewModel createWellInfoWithAnalyasisReslut(WellViewModel item, TargetSelectViewModel target)
        {
            WellInfoViewModel wellInfo = new WellInfoViewModel(item, target);
            // Without a result or outside analysis mode the row carries only the well and target.
            if (AnalysisResult != null && IsForAnalysis)
            {
                // target.Channel is 1-based and the result lookup 0-based, hence the - 1.
                CtWcResult wcResult = AnalysisResult.GetWcResult(item.WellIndex, target.Channel - 1);
                CtScResult scResult = Experiment.GetCtScResult(wcResult);
                if (scResult != null)
                {
                    // Group mean and SD are copied only when this well has a positive Ct or
                    // concentration, so wells without a value show no group statistics.
                    if (wcResult.Ct > 0d)
                    {
                        wellInfo.CtMean = scResult.CtMean;
                        wellInfo.CtSD = scResult.CtSD;
                    }
                    if (wcResult.Concentration > 0d)
                    {
                        wellInfo.ConcentrationSD = scResult.ConcentrationSD;
                        wellInfo.ConcentrationMean = scResult.ConcentrationMean;
                    }
                }
                if (wcResult.Ct > 0d)
                {
                    // Ct is shown rounded to two decimals, e.g. 23.456 becomes "23.46"; a Ct of
                    // zero or less leaves CtValue unset.
                    wellInfo.CtValue = Math.Round(wcResult.Ct, 2).ToString();
                }
                string quantity = "";
                // A zero concentration gives an empty QuantityAnalysis instead of a formatted
                // zero.
                if (wcResult.Concentration != 0d)
                {
                    quantity = ConcentrationHelper.Format(wcResult.Concentration);
                }
                wellInfo.QuantityAnalysis = quantity;
                // Melt analysis also fills the row's temperature and derivative lists from the
                // melt result.
                if (IsForMelt)
                {
                    setMeltResultcreateWellInfoWithAnalyasisReslut(wellInfo, item, target);
                }
            }
            return wellInfo;
        }

        private void CreateTable(int width, int height)
        {
            // One template column per plate column, headed 1 to width; each cell is a WellNew
            // bound to RowWells[i] of its row item, so every row object needs width entries in
            // RowWells.
            dgPlate.Columns.Clear();
            for (int i = 0; i < width; i++)
            {
                DataGridTemplateColumn column = new DataGridTemplateColumn();
                column.Header = (i + 1).ToString();
                Style headerStyle = (Style)FindResource("CenterAlignedColumnHeaderStyle");
                column.HeaderStyle = headerStyle;
                // The sort member "tt" is never sorted on; wellCtrlTable_Sorting marks the sort
                // handled and selects the whole column instead.
                column.SortMemberPath = "tt";
                DataTemplate template = new DataTemplate();
                FrameworkElementFactory factory = new FrameworkElementFactory(typeof(WellNew));
                Binding binding = new Binding();
                binding.Path = new PropertyPath("RowWells[" + i.ToString() + "]");
                factory.SetBinding(WellNew.WellDependency, binding);
                template.VisualTree = factory;
                column.CellTemplate = template;
                dgPlate.Columns.Add(column);
            }
        }

        private void WellInfos_OnTargetAddedOrDelete(object sender, EventArgs e)
        {
            // Makes dgwellInfo_SelectedCellsChanged ignore the next selection change.
            IsTargetAddedOrDeleted = true;
        }

        private void Sample_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            isTargetSelectChanged = true;
        }

        private void dgwellInfo_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Acts only when tc is at index 1.
            if (tc.SelectedIndex != 1)
                return;
            if (IsTargetAddedOrDeleted)
            {
                IsTargetAddedOrDeleted = false;
                return;
            }
            if (!_isWellCtrlTableSelectedCellsChangedEnabled)
                return;
            // The plate handler is disabled while the plate selection is rewritten, so the shared
            // reaction runs once, explicitly, instead of again from dgPlate's own event.
            _isWellCtrlTableSelectedCellsChangedEnabled = false;
            try
            {
                WellInfo2WellTableSelect();
                ExecuteWellCtrlTableSelectedCellsChanged();
            }
            finally
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = true;
            }
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When a well's Sample is replaced, Sample_PropertyChanged is first removed and then
            // added on the well so it is attached only once, and WellInfos is marked stale.
            if (e.PropertyName == "Sample")
            {
                WellViewModel well = sender as WellViewModel;
                if (well != null)
                {
                    well.PropertyChanged -= Sample_PropertyChanged;
                    well.PropertyChanged += Sample_PropertyChanged;
                }
                isTargetSelectChanged = true;
            }
        }

        private void target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            isTargetSelectChanged = true;
        }

        private void Targets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            isTargetSelectChanged = true;
        }

        private void wellCtrlTable_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Returns while other code is rewriting the plate selection and will run the shared
            // reaction itself.
            if (!_isWellCtrlTableSelectedCellsChangedEnabled)
                return;
            ExecuteWellCtrlTableSelectedCellsChanged();
        }

        private void tc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            // Events where the index is -1 or equal to the last handled index are ignored, so a
            // SelectionChanged that leaves tc's index unchanged does nothing.
            if (tabControl.SelectedIndex == -1 || tabControl.SelectedIndex == lastTcSelctetIdx)
                return;
            // WellInfos raises its events only while tc is at index 1 and EventActive is true.
            if (WellInfos != null)
            {
                if (tabControl.SelectedIndex == 1 && EventActive)
                    WellInfos.EventActive = true;
                else
                    WellInfos.EventActive = false;
            }
            lastTcSelctetIdx = tabControl.SelectedIndex;
            if (tabControl.SelectedIndex == 1)
            {
                // WellInfos is rebuilt only when an edit marked it stale or it is missing or
                // empty, then the first selected row is scrolled into view.
                if (isTargetSelectChanged || WellInfos == null || WellInfos.Count == 0)
                {
                    createWellTables();
                }
                if (dgwellInfo.SelectedItems.Count > 0)
                {
                    dgwellInfo.ScrollIntoView(dgwellInfo.SelectedItems[0]);
                }
            }
            isTargetSelectChanged = false;
            if (OnTabChanged != null)
            {
                OnTabChanged(tabControl, EventArgs.Empty);
            }
        }

        private void wellCtrlTable_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // A header click never sorts; it selects every cell of that column, added to the
            // current selection when left Ctrl is held. Clicking column "3" on an 8 row plate adds
            // 8 cells, and the shared reaction runs once at the end.
            e.Handled = true;
            try
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = false;
                if (!Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    dgPlate.SelectedCells.Clear();
                }
                for (int row = 0; row < rowcount; row++)
                {
                    DataGridCellInfo cellInfo = new DataGridCellInfo(getCell(row, e.Column.DisplayIndex));
                    if (!dgPlate.SelectedCells.Contains(cellInfo))
                    {
                        dgPlate.SelectedCells.Add(cellInfo);
                    }
                }
            }
            finally
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = true;
            }
            ExecuteWellCtrlTableSelectedCellsChanged();
        }

        private void This_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isFirstLoad)
                return;
            // Flips the flag so the setup below runs only for the first Loaded event.
            _isFirstLoad = !_isFirstLoad;
            // Columns first take MinColumnWidth, then each cell found gets dg_SizeChanged, and
            // dgPlate's own size changes drive setGridSize.
            foreach (DataGridColumn column in dgPlate.Columns)
            {
                column.Width = new DataGridLength(MinColumnWidth);
            }
            if (plateViewModel != null)
            {
                for (int col = 0; col < colcount; col++)
                {
                    for (int row = 0; row < rowcount; row++)
                    {
                        DataGridCell cell = getCell(row, col);
                        if (cell != null)
                        {
                            cell.SizeChanged += dg_SizeChanged;
                        }
                    }
                }
            }
            dgPlate.SizeChanged += wellCtrlTable_SizeChanged;
            setGridSize(dgPlate.RenderSize);
            if (ExperimentViewModel != null)
            {
                // Column visibility needs IsSNP, which reads Experiment, so it is skipped before
                // InitDataBind.
                setColumnsVisbiltiy();
            }
        }

        public void SetPlateSizeChanged()
        {
            // Subscribes dg_SizeChanged on each plate cell that getCell finds; does nothing before
            // InitDataBind.
            if (plateViewModel == null)
                return;
            for (int col = 0; col < colcount; col++)
            {
                for (int row = 0; row < rowcount; row++)
                {
                    DataGridCell cell = getCell(row, col);
                    if (cell != null)
                    {
                        cell.SizeChanged += dg_SizeChanged;
                    }
                }
            }
        }

        private void wellCtrlTable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Gives the plate keyboard focus after a click; also hooked to the adorner's MouseUp.
            dgPlate.Focus();
        }

        private void dgwellInfo_Sorting(object sender, DataGridSortingEventArgs e)
        {
            SortDescriptionCollection sortDescriptions = view.SortDescriptions;
            // Column 1 toggles between two orders. With sort descriptions present, WellInfos
            // itself is sorted by the text after the first character of WellName, then by that
            // first character, then by channel, and the view's sorts are cleared; without them,
            // well number then channel is restored on the view.
            if (e.Column.DisplayIndex == 1)
            {
                if (sortDescriptions.Count() != 0)
                {
                    WellInfos wellInfos = dgwellInfo.ItemsSource as WellInfos;
                    wellInfos.Sort((x, y) =>
                    {
                        // The number part is compared as a string, so A2, B1 and A10 sort as B1,
                        // A10, A2, since "1" < "10" < "2".
                        string xNumber = x.Well.WellName.Substring(1);
                        string yNumber = y.Well.WellName.Substring(1);
                        if (xNumber.CompareTo(yNumber) != 0)
                            return xNumber.CompareTo(yNumber);
                        if (x.Well.WellName[0].CompareTo(y.Well.WellName[0]) != 0)
                            return x.Well.WellName[0].CompareTo(y.Well.WellName[0]);
                        if (x.Target != null && y.Target != null)
                            return x.Target.Channel.CompareTo(y.Target.Channel);
                        return x.Well.WellName[0].CompareTo(y.Well.WellName[0]);
                    });
                    dgwellInfo.ItemsSource = wellInfos;
                    view.SortDescriptions.Clear();
                    e.Handled = true;
                }
                else
                {
                    sortDescriptions.Clear();
                    sortDescriptions.Add(new SortDescription(SortMemberWellNum, ListSortDirection.Ascending));
                    sortDescriptions.Add(new SortDescription(SortMemberChannel, ListSortDirection.Ascending));
                    e.Handled = true;
                }
            }
            else
            {
                // Other columns go through DGTSSH, which cycles that column ascending, descending
                // and off with well number and channel as tie-breakers; e.Handled stops the grid's
                // own sort.
                sortDescriptions.Clear();
                List<SortDescription> descriptions = DGTSSH.GetSortDescriptions(e.Column.SortMemberPath);
                foreach (SortDescription description in descriptions)
                {
                    sortDescriptions.Add(description);
                }
                e.Handled = true;
            }
        }

        private void setColumnsVisbiltiy()
        {
            // Melt only shows peak count here. Analysis shows Ct, Ct mean and Ct SD, plus the
            // calculated concentration columns unless SNP, and always hides standard
            // concentration. Setup mode hides the Ct and mean and SD columns and shows standard
            // and calculated concentration unless SNP.
            if (IsForMelt)
            {
                setWellInfoShowHidden(ColIdxPeakCount, true);
            }
            else if (IsForAnalysis)
            {
                dgwellInfo.Columns[ColIdxCt].Visibility = Visibility.Visible;
                dgwellInfo.Columns[ColIdxCtMean].Visibility = Visibility.Visible;
                dgwellInfo.Columns[ColIdxCtSD].Visibility = Visibility.Visible;
                if (IsSNP)
                {
                    dgwellInfo.Columns[ColIdxCalCon].Visibility = Visibility.Collapsed;
                    dgwellInfo.Columns[ColIdxStdCon].Visibility = Visibility.Collapsed;
                    dgwellInfo.Columns[ColIdxCalConMean].Visibility = Visibility.Collapsed;
                    dgwellInfo.Columns[ColIdxCalConSD].Visibility = Visibility.Collapsed;
                }
                else
                {
                    dgwellInfo.Columns[ColIdxCalCon].Visibility = Visibility.Visible;
                    dgwellInfo.Columns[ColIdxStdCon].Visibility = Visibility.Collapsed;
                    dgwellInfo.Columns[ColIdxCalConMean].Visibility = Visibility.Visible;
                    dgwellInfo.Columns[ColIdxCalConSD].Visibility = Visibility.Visible;
                }
            }
            else
            {
                dgwellInfo.Columns[ColIdxCt].Visibility = Visibility.Collapsed;
                if (IsSNP)
                {
                    dgwellInfo.Columns[ColIdxStdCon].Visibility = Visibility.Collapsed;
                    dgwellInfo.Columns[ColIdxCalCon].Visibility = Visibility.Collapsed;
                }
                else
                {
                    dgwellInfo.Columns[ColIdxStdCon].Visibility = Visibility.Visible;
                    dgwellInfo.Columns[ColIdxCalCon].Visibility = Visibility.Visible;
                }
                dgwellInfo.Columns[ColIdxCt].Visibility = Visibility.Collapsed;
                dgwellInfo.Columns[ColIdxCalConMean].Visibility = Visibility.Collapsed;
                dgwellInfo.Columns[ColIdxCtSD].Visibility = Visibility.Collapsed;
                dgwellInfo.Columns[ColIdxCalConSD].Visibility = Visibility.Collapsed;
            }
        }

        public void Dispose()
        {
            // Selection handling is switched off first so clearing the rows raises no selection
            // work; rows are detached from their wells before the collection is emptied.
            _isWellCtrlTableSelectedCellsChangedEnabled = false;
            dgPlate.ItemsSource = null;
            if (plateViewModel != null)
            {
                foreach (MyRowWellViewModel row in plateViewModel)
                {
                    row.RowWellViewModel = null;
                    row.RowWells.Clear();
                }
                plateViewModel.Clear();
                plateViewModel = null;
            }
            gridPlate.Children.Clear();
            _selectWellsHelper = null;
        }

        public void SelectFirstCell()
        {
            // Focuses the plate, makes the first cell current, scrolls it in, selects it and
            // starts editing; Items[0] throws when the grid has no rows.
            DataGrid grid = dgPlate;
            grid.Focus();
            object firstItem = grid.Items[0];
            DataGridCellInfo cellInfo = new DataGridCellInfo(firstItem, grid.Columns[0]);
            grid.CurrentCell = cellInfo;
            grid.ScrollIntoView(firstItem);
            grid.SelectedCells.Add(cellInfo);
            grid.BeginEdit();
        }

        private AdornerLayer dataGridAdornerLayer
        {
            get
            {
                // Found once from the ScrollContentPresenter inside dgPlate and cached; while no
                // presenter is found it stays null and each read tries again.
                if (_dataGridAdornerLayer == null)
                {
                    ScrollContentPresenter presenter = Helpers.GetVisualChild<ScrollContentPresenter>(dgPlate);
                    if (presenter != null)
                    {
                        _dataGridAdornerLayer = presenter.AdornerLayer;
                    }
                }
                return _dataGridAdornerLayer;
            }
        }

        private void removwAdorner()
        {
            AdornerLayer layer = dataGridAdornerLayer;
            // Does nothing when there is no adorner layer yet or no adorner has been drawn.
            if (layer != null && _adorner != null)
            {
                layer.Remove(_adorner);
            }
        }

        private void LayAdornerOnSelectWell()
        {
            // Only drawn in edit mode and when something is selected.
            if (!IsWellEditable)
                return;
            if (dgPlate.SelectedCells.Count <= 0)
                return;
            List<int> cols = new List<int>();
            List<int> rows = new List<int>();
            foreach (DataGridCellInfo cellInfo in dgPlate.SelectedCells)
            {
                cols.Add(cellInfo.Column.DisplayIndex);
                rows.Add(((MyRowWellViewModel)cellInfo.Item).RowWellViewModel.RowNumber);
            }
            // The adorner covers the bounding rectangle of the selection: cells in rows 1 to 2 and
            // columns 3 to 5 give rowSpan 2 and colSpan 3 anchored at row 1, column 3, so a
            // selection that is not rectangular is covered as if it were.
            int colSpan = cols.Max() - cols.Min() + 1;
            int rowSpan = rows.Max() - rows.Min() + 1;
            AdornerLayer layer = dataGridAdornerLayer;
            // The previous adorner is removed before a new one is built, so only one is ever on
            // the layer.
            if (_adorner != null)
            {
                _adorner.MouseDown -= _adorner_MouseDown;
                _adorner.MouseUp += wellCtrlTable_MouseLeftButtonUp;
                layer.Remove(_adorner);
            }
            // The anchor cell is looked up directly rather than through getCell; when it cannot be
            // found no adorner is drawn.
            DataGridCell firstCell = DataGridHelper.GetCell(dgPlate, rows.Min(), cols.Min());
            if (firstCell == null)
                return;
            DataGridRow firstRow = DataGridHelper.GetRow(dgPlate, rows.Min());
            _adorner = new DragAdorner(firstRow, firstCell, rows.Min(), cols.Min(), rowSpan, colSpan);
            _adorner.MouseDown += _adorner_MouseDown;
            _adorner.MouseUp += wellCtrlTable_MouseLeftButtonUp;
            layer.Add(_adorner);
        }

        private void wellCtrlTable_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (_adorner == null || !_isDown)
                return;
            // Turns mouse travel into whole-cell adorner steps. _moveX is start minus current
            // position plus what has already been stepped; once it passes half a column width the
            // adorner moves one column and _distanceX shifts by one width, so the next step needs
            // another full width. With width 40, moving 25 px right gives -25 < -20, a right step,
            // _distanceX 40, and _moveX becomes 15.
            Point position = e.GetPosition(dgPlate);
            _moveX = _startPoint.X - position.X + _distanceX;
            _moveY = _startPoint.Y - position.Y + _distanceY;
            double columnWidth = dgPlate.Columns.First().Width.DisplayValue;
            if (_moveX > columnWidth / 2d)
            {
                _adorner.SetLeftMove();
                _distanceX -= columnWidth;
            }
            else if (_moveX < -columnWidth / 2d)
            {
                _adorner.SetRightMove();
                _distanceX += columnWidth;
            }
            // Rows use the same rule with dgPlate.RowHeight in place of the column width.
            if (_moveY > dgPlate.RowHeight / 2d)
            {
                _adorner.SetTopMove();
                _distanceY -= dgPlate.RowHeight;
            }
            else if (_moveY < -dgPlate.RowHeight / 2d)
            {
                _adorner.SetBottomMove();
                _distanceY += dgPlate.RowHeight;
            }
        }

        private void wellCtrlTable_Drop(object sender, DragEventArgs e)
        {
            // Each selected well is cloned at (row + RowChange) * columns + col + ColChange, keyed
            // to its new row; on 12 columns, row 1 column 2 moved one row down and one column left
            // becomes (1 + 1) * 12 + 2 - 1 = 25.
            _dropWell = new Dictionary<WellViewModel, int>();
            foreach (WellViewModel well in SelectCell)
            {
                int newIndex = (well.RowCount + _adorner.RowChange) * well.Well.Plate.PlateType.ColumnCount + well.ColCount + _adorner.ColChange;
                _dropWell.Add(well.Clone(newIndex), well.RowCount + _adorner.RowChange);
            }
            // When every new index is already in the selection, nothing moved and the drop ends
            // without changes.
            if (SelectCell.Count == _dropWell.Count)
            {
                bool moved = false;
                foreach (KeyValuePair<WellViewModel, int> item in _dropWell)
                {
                    if (!SelectCell.Any(c => c.WellIndex == item.Key.WellIndex))
                    {
                        moved = true;
                        break;
                    }
                }
                if (!moved)
                    return;
            }
            // If any destination well already has a target or sample the user is asked to replace
            // it; answering No leaves the plate unchanged and clears _isClone so
            // _adorner_MouseDown restores the old selection.
            if (!IsExistAreaWell(_dropWell))
            {
                if (MsgBox.ShowYesNo(I18nHelper.GetMessage("SetupView.SetupPlate.ReplaceOldValues")) == MsgBoxResult.No)
                {
                    _isClone = false;
                    return;
                }
            }
            // Sources are cleared before the destinations are written, so wells that are both
            // source and destination end up with the moved content.
            foreach (WellViewModel well in SelectCell)
            {
                well.Clear();
            }
            foreach (KeyValuePair<WellViewModel, int> drop in _dropWell)
            {
                foreach (MyRowWellViewModel row in plateViewModel)
                {
                    if (row.RowWellViewModel.RowNumber == drop.Value)
                    {
                        // The destination is found by the new row number and the clone's column;
                        // it receives the clone's targets and sample.
                        WellViewModel targetWell = row.RowWells[drop.Key.ColCount].WellViewModel;
                        targetWell.Targets.Clear();
                        foreach (TargetSelectViewModel target in drop.Key.Targets)
                            targetWell.Targets.Add(target);
                        targetWell.Sample = drop.Key.Sample;
                    }
                }
            }
            _isDown = false;
        }

        private bool IsExistAreaWell(Dictionary<WellViewModel, int> WellArea)
        {
            // Returns false as soon as one destination cell, found by the dictionary's row number
            // and the clone's ColCount, has a target or sample, and true when all are empty.
            // Destinations that overlap the dragged wells still hold their content at this point
            // and count as filled; First throws when no row has that number.
            foreach (KeyValuePair<WellViewModel, int> cell in WellArea)
            {
                MyRowWellViewModel row = plateViewModel.First(x => x.RowWellViewModel.RowNumber == cell.Value);
                for (int col = 0; col < colcount; col++)
                {
                    if (cell.Key.ColCount == col)
                    {
                        if (row.RowWells[col].WellViewModel.Targets.Count() > 0 || row.RowWells[col].WellViewModel.Sample != null)
                            return false;
                    }
                }
            }
            return true;
        }

        private bool isWellEmpty(WellViewModel wvm)
        {
            // Empty means no targets and no sample; such wells are skipped when pasting.
            return wvm.Targets.Count() <= 0 && wvm.Sample == null;
        }

        private void _adorner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Offsets are reset for a new drag, then DoDragDrop blocks until the drop ends, with
            // the selected wells as the drag data.
            _distanceX = 0d;
            _moveX = 0d;
            _distanceY = 0d;
            _moveY = 0d;
            _isDown = true;
            _startPoint = e.GetPosition(dgPlate);
            if (DragDrop.DoDragDrop(dgPlate, SelectCell, DragDropEffects.Move) != DragDropEffects.None)
            {
                // After an accepted drop the selection moves to the cells the wells were dropped
                // on; after a declined replace the flag is reset and the adorner redrawn over the
                // unchanged selection.
                if (_isClone)
                {
                    dgPlate.SelectedCells.Clear();
                    foreach (KeyValuePair<WellViewModel, int> drop in _dropWell)
                    {
                        dgPlate.SelectedCells.Add(new DataGridCellInfo(DataGridHelper.GetCell(dgPlate, drop.Value, drop.Key.ColCount)));
                    }
                }
                else
                {
                    _isClone = true;
                    LayAdornerOnSelectWell();
                }
            }
        }

        public static void SetIsColumnTemp(DependencyObject element, bool value)
        {
            element.SetValue(IsColumnTempProperty, value);
        }

        public static bool GetIsColumnTemp(DependencyObject element)
        {
            return (bool)element.GetValue(IsColumnTempProperty);
        }

        public static void SetIsColumnDerivative(DependencyObject element, bool value)
        {
            element.SetValue(IsColumnDerivativeProperty, value);
        }

        public static bool GetIsColumnDerivative(DependencyObject element)
        {
            return (bool)element.GetValue(IsColumnDerivativeProperty);
        }

        /// <summary>
        /// The header comes from the TmA message with the 1-based index; the column stays collapsed
        /// until resetMeltTableColumns shows it.
        /// </summary>
        private DataGridTextColumn CreateTempColumn(int idx)
        {
            DataGridTextColumn column = new DataGridTextColumn();
            column.Width = new DataGridLength(1d, DataGridLengthUnitType.Auto);
            Binding binding = new Binding();
            binding.Path = new PropertyPath("TemperatureList[" + idx.ToString() + "]");
            column.Binding = binding;
            column.Header = I18nHelper.GetMessage("SetupView.SetupPlate.TmA", idx + 1);
            column.Visibility = Visibility.Collapsed;
            return column;
        }

        private DataGridTextColumn CreateDerivativeListColumn(int idx)
        {
            DataGridTextColumn column = new DataGridTextColumn();
            column.Width = new DataGridLength(1d, DataGridLengthUnitType.Auto);
            Binding binding = new Binding();
            binding.Path = new PropertyPath("DerivativeList[" + idx.ToString() + "]");
            column.Binding = binding;
            column.Header = I18nHelper.GetMessage("SetupView.SetupPlate.Derivative") + (idx + 1).ToString();
            column.Visibility = Visibility.Collapsed;
            return column;
        }

        private void initMeltTableColumns()
        {
            if (meltColInited)
                return;
            createMeltTableColumns();
            meltColInited = true;
        }

        private void resetMeltTableColumns()
        {
            // Both counts are the largest ValidPeakCount over WellInfos; Max throws when WellInfos
            // is empty.
            int tempCount = WellInfos.Max(wi => wi.ValidPeakCount);
            int derivativeCount = WellInfos.Max(wi => wi.ValidPeakCount);
            // The first N temperature and first N derivative columns, in column order, are shown
            // and the rest collapsed; a maximum of 3 peaks shows Tm 1 to 3 and derivative 1 to 3.
            for (int i = 0; i < dgwellInfo.Columns.Count; i++)
            {
                DataGridColumn column = dgwellInfo.Columns[i];
                if (GetIsColumnTemp(column))
                {
                    if (tempCount == 0)
                    {
                        column.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        column.Visibility = Visibility.Visible;
                        tempCount--;
                    }
                }
                if (GetIsColumnDerivative(column))
                {
                    if (derivativeCount == 0)
                    {
                        column.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        column.Visibility = Visibility.Visible;
                        derivativeCount--;
                    }
                }
            }
        }

        private void createMeltTableColumns()
        {
            for (int i = 0; i < MaxColumnCount; i++)
            {
                DataGridTextColumn tempColumn = CreateTempColumn(i);
                SetIsColumnTemp(tempColumn, true);
                dgwellInfo.Columns.Add(tempColumn);
                DataGridTextColumn derivativeColumn = CreateDerivativeListColumn(i);
                SetIsColumnDerivative(derivativeColumn, true);
                dgwellInfo.Columns.Add(derivativeColumn);
            }
        }

        public void UpdateTempColumns()
        {
            // Refills every row's peak lists from AnalysisResult.MeltResult, so AnalysisResult
            // must carry a melt result before this is called.
            initMeltTableColumns();
            foreach (WellInfoViewModel item in WellInfos)
            {
                item.TemperatureList.Clear();
                item.DerivativeList.Clear();
                // Rows without a target keep empty lists.
                if (item.Target == null)
                    continue;
                string targetName = item.Target.TargetName;
                int channelIdx = item.Target.DetectorViewModel.Assay.ChannelIndex;
                // The assay result is matched by channel index and detector name, then the well
                // result by channel and well index; when either is missing the row's lists stay
                // empty.
                MeltAssayResult assayResult = AnalysisResult.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == channelIdx && r.DetectorName == targetName);
                if (assayResult != null)
                {
                    MeltWcResult wcResult = assayResult.WcResults.FirstOrDefault(w => w.ChannelIndex == channelIdx && w.WellIndex == item.Well.WellIndex);
                    if (wcResult != null)
                    {
                        for (int i = 0; i < wcResult.ValidPeakCount; i++)
                        {
                            MeltPeakInfo peak = wcResult.Peaks[i];
                            // Peaks are formatted with "0.##", so 85.456 becomes "85.46" and 85.0
                            // becomes "85".
                            item.TemperatureList.Add(peak.Temp.ToString("0.##"));
                            item.DerivativeList.Add(peak.Derivative.ToString("0.##"));
                        }
                    }
                }
                // Tells the row its peak count changed before the column visibility is recomputed
                // for the new maximum.
                item.FireValidPeakCountChanged();
            }
            resetMeltTableColumns();
        }

        private void setMeltResultcreateWellInfoWithAnalyasisReslut(WellInfoViewModel wtvm, WellViewModel item, TargetSelectViewModel target)
        {
            // Same lookup as UpdateTempColumns for one row during createWellTables; when no
            // matching result exists the row's lists are left untouched.
            MeltAssayResult assayResult = AnalysisResult.MeltResult.AssayResults.FirstOrDefault(r => r.ChannelIndex == target.DetectorViewModel.Assay.ChannelIndex && r.DetectorName == target.TargetName);
            if (assayResult == null)
                return;
            MeltWcResult wcResult = assayResult.WcResults.FirstOrDefault(w => w.ChannelIndex == target.DetectorViewModel.Assay.ChannelIndex && w.WellIndex == item.WellIndex);
            if (wcResult == null)
                return;
            wtvm.TemperatureList.Clear();
            wtvm.DerivativeList.Clear();
            for (int i = 0; i < wcResult.ValidPeakCount; i++)
            {
                MeltPeakInfo peak = wcResult.Peaks[i];
                wtvm.TemperatureList.Add(peak.Temp.ToString("0.##"));
                wtvm.DerivativeList.Add(peak.Derivative.ToString("0.##"));
            }
        }

        /// <summary>
        /// Every plate cell is subscribed here, so one resize of the grid raises this once per
        /// cell. Only the first call of each round does the work. sizeChangedCallCount counts the rest and goes
        /// back to zero after rowcount * colcount calls, e.g. after 96 calls on an 8 x 12 plate.
        /// </summary>
        public void dg_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sizeChangedCallCount++ != 0)
            {
                if (sizeChangedCallCount == rowcount * colcount)
                {
                    sizeChangedCallCount = 0;
                }
                return;
            }
            if (e.WidthChanged)
            {
                // Every column takes the reporting cell's width, and the row height becomes that
                // cell's height plus 1.
                DataGridLength width = new DataGridLength(e.NewSize.Width);
                foreach (DataGridColumn column in dgPlate.Columns)
                {
                    if (column.Width != width)
                        column.Width = width;
                }
            }
            if (e.HeightChanged)
            {
                dgPlate.RowHeight = e.NewSize.Height + 1d;
            }
            // The adorner is rebuilt so it matches the new cell sizes.
            LayAdornerOnSelectWell();
        }

        private void wellCtrlTable_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            setGridSize(e.NewSize);
        }

        private double tryGetMinColumnWidth(Size size)
        {
            // Width left after the row header offset, split over the columns, minus 1.5; 500 px
            // with a 20 px offset on 12 columns gives 480 / 12 - 1.5 = 38.5.
            double width = (size.Width - dgPlate.CellsPanelHorizontalOffset) / colcount;
            width -= 1.5;
            return width;
        }

        private void setGridSize(Size size)
        {
            MinColumnWidth = tryGetMinColumnWidth(size);
            // Height below the column header split over the rows, minus 1; 300 px with a 28 px
            // header on 8 rows gives 272 / 8 - 1 = 33. Both values are then raised to at least 25.
            MinRowHeight = (size.Height - dgPlate.ColumnHeaderHeight) / rowcount;
            MinRowHeight -= 1d;
            if (MinColumnWidth < _minColumnOrRowValue)
                MinColumnWidth = _minColumnOrRowValue;
            if (MinRowHeight < _minColumnOrRowValue)
                MinRowHeight = _minColumnOrRowValue;
            // Sizes are applied only while in fit mode; after zooming, only the minimums change.
            if (_fitSize)
            {
                dgPlate.RowHeight = MinRowHeight;
                foreach (DataGridColumn column in dgPlate.Columns)
                {
                    column.Width = new DataGridLength(MinColumnWidth);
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
            VisScrollBar = true;
            // An unset row height reads as NaN, so MinRowHeight is used as the base; rows and
            // columns grow by 10 and fit mode is left with scroll bars shown.
            dgPlate.RowHeight = (double.IsNaN(dgPlate.RowHeight) ? MinRowHeight : dgPlate.RowHeight) + _changeRange;
            double width = dgPlate.Columns.First().Width.DisplayValue + _changeRange;
            foreach (DataGridColumn column in dgPlate.Columns)
            {
                column.Width = new DataGridLength(width);
            }
            _fitSize = false;
        }

        private void btnSmall_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens in fit mode, since cells are already at their minimum.
            if (_fitSize)
                return;
            double rowHeight = dgPlate.RowHeight;
            // A row is shrunk by 10 only if that stays at or above MinRowHeight; columns shrink by
            // 10 but never below MinColumnWidth.
            dgPlate.RowHeight = rowHeight - _changeRange < MinRowHeight ? rowHeight : rowHeight - _changeRange;
            foreach (DataGridColumn column in dgPlate.Columns)
            {
                double width = column.ActualWidth - _changeRange < MinColumnWidth ? MinColumnWidth : column.ActualWidth - _changeRange;
                column.Width = new DataGridLength(width);
            }
            // Fit mode returns only when both sizes equal their minimums exactly, e.g. rows 53
            // then 43 then 33 with a minimum of 33.
            if (dgPlate.RowHeight == MinRowHeight && dgPlate.Columns.First().Width.DisplayValue == MinColumnWidth)
            {
                VisScrollBar = false;
                _fitSize = true;
            }
        }

        private void btnRevert_Click(object sender, RoutedEventArgs e)
        {
            // Drops any zoom: scroll bars off, minimum sizes back, fit mode on.
            VisScrollBar = false;
            dgPlate.RowHeight = MinRowHeight;
            foreach (DataGridColumn column in dgPlate.Columns)
            {
                column.Width = new DataGridLength(MinColumnWidth);
            }
            _fitSize = true;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool VisScrollBar
        {
            get
            {
                return _visScrollBar;
            }
            set
            {
                _visScrollBar = value;
                // Raised so bindings on VisScrollBar update their scroll bar state.
                OnPropertyChanged("VisScrollBar");
            }
        }

        public void SetScrollBar()
        {
            // Same reset as btnRevert_Click, callable from outside.
            VisScrollBar = false;
            dgPlate.RowHeight = MinRowHeight;
            foreach (DataGridColumn column in dgPlate.Columns)
            {
                column.Width = new DataGridLength(MinColumnWidth);
            }
            _fitSize = true;
        }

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
            SampleSetupWindow window = new SampleSetupWindow();
            window.DisplayColumn = DisplayColumn;
            window.ExperimentViewModel = ExperimentViewModel;
            window.Owner = Application.Current.MainWindow;
            if (window.ShowDialog() == true)
            {
                // On OK the chosen sample ids are placed into the selected wells.
                autoSetSample(window.SampleSetupContext);
            }
        }

        private void autoSetSample(SampleArrangeResult ssc)
        {
            // Ids go to the selected wells in order: the first to the lowest well index, then each
            // next well from getNextSelectedItem, stopping when ids or wells run out. With 12
            // columns, wells 0, 1, 12, 13 and ids S1 to S4 get S1, S2, S3, S4 horizontally and
            // 0:S1, 12:S2, 1:S3, 13:S4 vertically. First throws if an id is not in SampleList.
            IOrderedEnumerable<WellViewModel> orderedWells = SelectCell.OrderBy(s => s.WellIndex);
            if (orderedWells.Count() == 0 || SampleList == null || SampleList.Count == 0)
                return;
            List<string> sampleIds = ssc.SampleList;
            WellViewModel current = orderedWells.ElementAt(0);
            int sampleIdx = 0;
            string sampleId = sampleIds[sampleIdx++];
            current.Sample = SampleList.First(s => s.SampleId == sampleId);
            int remain = SelectCell.Count - 1;
            while ((current = getNextSelectedItem(ssc, SelectCell, current)) != null && --remain >= 0)
            {
                if (sampleIdx >= sampleIds.Count)
                    return;
                sampleId = sampleIds[sampleIdx++];
                current.Sample = SampleList.First(s => s.SampleId == sampleId);
            }
        }

        private WellViewModel getNextSelectedItem(SampleArrangeResult ssc, IList<WellViewModel> selectedWem, WellViewModel currentWvm)
        {
            // Horizontal order scans increasing well indexes; vertical order walks down within the
            // selection's row span and then to the top of the next column. Unselected indexes are
            // skipped, and null is returned once the index passes the highest selected one.
            int colCount = currentWvm.Well.Plate.PlateType.ColumnCount;
            int currentRow = currentWvm.RowCount;
            int currentCol = currentWvm.ColCount;
            int currentIdx = currentWvm.WellIndex;
            int maxIdx = selectedWem.Max(w => w.WellIndex);
            int nextIdx;
            if (ssc.ArrangeType == ArrangeType.Horizontal)
            {
                nextIdx = currentIdx;
                while (nextIdx <= maxIdx)
                {
                    nextIdx++;
                    if (isWellSelected(selectedWem, nextIdx))
                        return selectedWem.First(s => s.WellIndex == nextIdx);
                }
                return null;
            }
            while ((nextIdx = getNextIndexVer(selectedWem, colCount, ref currentRow, ref currentCol)) <= maxIdx)
            {
                if (isWellSelected(selectedWem, nextIdx))
                    return selectedWem.First(s => s.WellIndex == nextIdx);
            }
            return null;
        }

        private int getNextIndexVer(IList<WellViewModel> selectedWem, int colCount, ref int currentRow, ref int currentCol)
        {
            // The row span comes from the lowest and highest selected RowCount; past the bottom
            // row the walk wraps to the top row of the next column. On 12 columns with rows 2 to
            // 4, row 4 column 5 is followed by row 2 column 6, index 2 * 12 + 6 = 30.
            int minRow = selectedWem.Min(w => w.RowCount);
            int maxRow = selectedWem.Max(w => w.RowCount);
            int nextRow = currentRow + 1;
            int nextCol = currentCol;
            if (nextRow > maxRow)
            {
                nextRow = minRow;
                nextCol = currentCol + 1;
            }
            currentCol = nextCol;
            currentRow = nextRow;
            return nextRow * colCount + nextCol;
        }

        private bool isWellSelected(IList<WellViewModel> selectedWem, int idx)
        {
            return selectedWem.Any(w => w.WellIndex == idx);
        }

        public bool IsSNP
        {
            get
            {
                return Experiment.Properties.ExperimentType == ExperimentType.SNP;
            }
        }

        public bool IsSnpAnalysisDisplayPanel
        {
            get
            {
                return _IsSnpAnalysisDisplayPanel;
            }
            set
            {
                _IsSnpAnalysisDisplayPanel = value;
            }
        }

        private bool isAnalyaisCt
        {
            get
            {
                // Reads only the first detector setting, and needs AnalysisInfo set by
                // SetSnpAnalysisResult or UpdateSnpAnalysisResult.
                return AnalysisInfo.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.Ct;
            }
        }

        private bool isAnalyaisFluorescence
        {
            get
            {
                return AnalysisInfo.Setting.SnpSetting.DetectorSettings[0].DataKind == SnpAnalysisDataKind.Fluorescence;
            }
        }

        public void SetSnpAnalysisResult(Qualero.LineGene.Models.AnalysisInfo analysisInfo)
        {
            // Stores the analysis info, switches to the SNP table when the experiment is SNP, and
            // rebuilds its rows.
            AnalysisInfo = analysisInfo;
            setInfoPanelVisibility();
            setSnpWellInfoItemsSource();
        }

        public void UpdateSnpAnalysisResult(Qualero.LineGene.Models.AnalysisInfo analysisInfo)
        {
            AnalysisInfo = analysisInfo;
            // Refreshes existing SNP rows in place without rebuilding them or changing their
            // selection.
            foreach (SNPWellInfoViewModel info in SNPWellInfoList)
            {
                info.UpdateAnalysisInfo(AnalysisInfo);
            }
        }

        private void setInfoPanelVisibility()
        {
            // SNP experiments show dgSnpWellInfo in place of dgwellInfo.
            if (IsSNP)
            {
                dgwellInfo.Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Visibility = Visibility.Visible;
            }
            // The Ct data kind shows columns 9 and 11 and hides 10 and 12, fluorescence does the
            // reverse, and any other kind leaves them as they were.
            if (isAnalyaisCt)
            {
                dgSnpWellInfo.Columns[9].Visibility = Visibility.Visible;
                dgSnpWellInfo.Columns[11].Visibility = Visibility.Visible;
                dgSnpWellInfo.Columns[10].Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Columns[12].Visibility = Visibility.Collapsed;
            }
            else if (isAnalyaisFluorescence)
            {
                dgSnpWellInfo.Columns[9].Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Columns[11].Visibility = Visibility.Collapsed;
                dgSnpWellInfo.Columns[10].Visibility = Visibility.Visible;
                dgSnpWellInfo.Columns[12].Visibility = Visibility.Visible;
            }
        }

        private void setSnpWellInfoItemsSource()
        {
            // One SNPWellInfoViewModel per plate well, in AnalysisWellViewModelList order, then
            // the selection and tc handlers are attached.
            SNPWellInfoList.Clear();
            foreach (AnalysisResultWellViewModel avm in AnalysisWellViewModelList)
            {
                SNPWellInfoViewModel info = new SNPWellInfoViewModel(avm.WellViewModel, AnalysisInfo);
                SNPWellInfoList.Add(info);
            }
            dgSnpWellInfo.ItemsSource = SNPWellInfoList;
            dgSnpWellInfo.SelectionChanged += dgSnpWellInfo_SelectionChanged;
            tc.SelectionChanged += tc_SelectionChanged_SNP;
        }

        private void tc_SelectionChanged_SNP(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from inner selectors, so only tc's own changes are
            // handled, and only for SNP experiments.
            if (e.Source != tc)
                return;
            if (!IsSNP)
                return;
            selectSnpWellInfo();
        }

        private void selectSnpWellInfo()
        {
            try
            {
                isWellTable2WellInfoSelectChanging = true;
                // Mirrors the plate selection into the SNP table by WellIndex; an empty plate
                // selection leaves the SNP selection as it was, and First throws when a well has
                // no SNP row.
                if (SelectCell.Count > 0)
                {
                    dgSnpWellInfo.SelectedItems.Clear();
                    foreach (WellViewModel item in SelectCell)
                    {
                        SNPWellInfoViewModel info = SNPWellInfoList.First(w => w.WellViewModel.WellIndex == item.WellIndex);
                        dgSnpWellInfo.SelectedItems.Add(info);
                    }
                }
            }
            finally
            {
                isWellTable2WellInfoSelectChanging = false;
            }
        }

        private void dgSnpWellInfo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Ignored while selectSnpWellInfo is writing this selection; otherwise the plate
                // selection is rebuilt and the shared reaction run once with the plate handler
                // disabled.
                if (isWellTable2WellInfoSelectChanging)
                    return;
                _isWellCtrlTableSelectedCellsChangedEnabled = false;
                snpWellInfoSelect2WellTableSelecte();
                ExecuteWellCtrlTableSelectedCellsChanged();
            }
            finally
            {
                _isWellCtrlTableSelectedCellsChangedEnabled = true;
            }
        }

        private void snpWellInfoSelect2WellTableSelecte()
        {
            // Wells whose cell cannot be found are skipped, and a cell is added only once.
            dgPlate.SelectedCells.Clear();
            foreach (object item in dgSnpWellInfo.SelectedItems)
            {
                SNPWellInfoViewModel info = item as SNPWellInfoViewModel;
                DataGridCell cell = getCell(info.WellViewModel.RowCount, info.WellViewModel.ColCount);
                if (cell == null)
                    continue;
                DataGridCellInfo cellInfo = new DataGridCellInfo(cell);
                if (!dgPlate.SelectedCells.Contains(cellInfo))
                {
                    dgPlate.SelectedCells.Add(cellInfo);
                }
            }
        }

        private void SetWellInfoSelectedWhenSNP(List<WellViewModel> wellList)
        {
            if (!IsSNP || tc.SelectedIndex != 1)
                return;
            // Rows are matched by the WellViewModel object itself rather than by WellIndex, and
            // only for SNP experiments with tc at index 1.
            dgSnpWellInfo.SelectedItems.Clear();
            foreach (WellViewModel item in wellList)
            {
                SNPWellInfoViewModel info = SNPWellInfoList.First(w => w.WellViewModel == item);
                dgSnpWellInfo.SelectedItems.Add(info);
            }
        }

        public void SelectAllImportedCurveItems()
        {
            dgStdInfo.SelectAll();
        }

        public bool HasImportedStdCurve
        {
            get
            {
                // True only when the analysis setting uses an imported standard curve that has at
                // least one sampling cycle.
                return StandardCurveSetting != null && StandardCurveSetting.IsUsedImportedSetting && StandardCurveSetting.ImportedSetting.GetSamplingCycleCount() > 0;
            }
        }

        private Qualero.LineGene.Models.StandardCurveSetting StandardCurveSetting
        {
            get
            {
                // Null when the experiment has no analysis setting yet.
                if (Experiment.Analysis.Setting == null)
                    return null;
                return Experiment.Analysis.Setting.StdCurveSetting;
            }
        }

        private void setStdItemVisibility()
        {
            // The imported curve tab is shown only in analysis mode, for non-SNP experiments with
            // an imported curve; if it is hidden while selected, tc moves to index 0.
            if (IsForAnalysis && !IsSNP && HasImportedStdCurve)
            {
                tiImportedStdCurve.Visibility = Visibility.Visible;
            }
            else
            {
                tiImportedStdCurve.Visibility = Visibility.Collapsed;
                if (tc.SelectedItem == tiImportedStdCurve)
                {
                    tc.SelectedIndex = 0;
                }
            }
        }

        private void setStdDataSource()
        {
            // Without an imported setting the table is emptied.
            if (StandardCurveSetting == null || !StandardCurveSetting.IsUsedImportedSetting)
            {
                dgStdInfo.ItemsSource = null;
                return;
            }
            List<Assay> assays = Experiment.Detectors.SelectMany(d => d.Assays).ToList();
            int index = 0;
            StdInfoSourceList.Clear();
            foreach (ImportedStdCurveUsedAssay usedAssay in StandardCurveSetting.ImportedSetting.UsedAssays)
            {
                // Used assays with a negative ImportedAssayId, or with no experiment assay
                // matching detector name, channel and assay name, are skipped.
                if (usedAssay.ImportedAssayId < 0)
                    continue;
                Assay assay = assays.FirstOrDefault(x => x.Detector.Name == usedAssay.DetectorName && x.ChannelIndex == usedAssay.ChannelIndex && x.Name == usedAssay.AssayName);
                if (assay == null)
                    continue;
                ImportedStdCurveAssay importedAssay = StandardCurveSetting.ImportedSetting.GetImportedAssay(usedAssay);
                foreach (ImportedStdCurveItem curve in importedAssay.Curves)
                {
                    // Standard wells are indexed after the plate wells: the extra index plus the
                    // plate's well count, so on 96 wells extra index 2 becomes 98, and that index
                    // is looked up in ExWcResults.
                    int stdWellIndex = StandardCurveSetting.ImportedSetting.GetExWellIndex(usedAssay, curve) + Experiment.GetWellCount();
                    CtWcResult wcResult = Experiment.Analysis.Result.ExWcResults.FirstOrDefault(x => x.WellIndex == stdWellIndex);
                    CtScResult scResult = Experiment.GetStandardCtScResult(assay, curve.Concentration);
                    StdWellInfoViewModel stdInfo = new StdWellInfoViewModel(curve, usedAssay, assay);
                    stdInfo.WellIndex = stdWellIndex;
                    StdInfoSourceList.Add(stdInfo);
                    if (scResult != null)
                    {
                        // Group values use "0.##" and the concentration SD "0.####"; values stay
                        // unset when no group or well result exists.
                        stdInfo.CtMean = scResult.CtMean.ToString("0.##");
                        stdInfo.CtSD = scResult.CtSD.ToString("0.##");
                        stdInfo.ConcentrationMean = ConcentrationHelper.Format(scResult.ConcentrationMean);
                        stdInfo.ConcentrationSD = scResult.ConcentrationSD.ToString("0.####");
                    }
                    if (wcResult != null)
                    {
                        stdInfo.Ct = wcResult.Ct.ToString("0.##");
                        stdInfo.CalQuantity = ConcentrationHelper.Format(wcResult.Concentration);
                    }
                    // Rows are numbered from "1" across all assays in the order they were added.
                    stdInfo.Index = (index + 1).ToString();
                    index++;
                }
            }
            dgStdInfo.ItemsSource = null;
            dgStdInfo.ItemsSource = StdInfoSourceList;
        }

        private void dgStdInfo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no subscriber nothing is built; otherwise the current selection is passed as a
            // new list.
            if (OnStdItemsSelcted == null)
                return;
            List<StdWellInfoViewModel> selected = new List<StdWellInfoViewModel>();
            foreach (StdWellInfoViewModel item in dgStdInfo.SelectedItems)
            {
                selected.Add(item);
            }
            OnStdItemsSelcted(selected);
        }

        /// <summary>
        /// Builds sort lists for a grid. Clicking the default member toggles its direction,
        /// ascending on the first click since the last direction starts as Descending. Any other
        /// member cycles ascending, descending, off, tracked per member, with the default and
        /// second sorts appended as tie-breakers; clicks on column X give X asc, then X desc, then
        /// only the default sorts, then X asc again.
        /// </summary>
        public class DataGridThreeStatusSortHelper
        {
            public SortDescription DefaultSortDescription { get; set; }

            public SortDescription SecondSortDescription { get; set; }

            private Dictionary<string, ListSortDirection?> sortDic = new Dictionary<string, ListSortDirection?>();

            public ListSortDirection lastDefalutSortDirection = ListSortDirection.Descending;

            public DataGridThreeStatusSortHelper(SortDescription defSortDescription)
            {
                DefaultSortDescription = defSortDescription;
            }

            public DataGridThreeStatusSortHelper(SortDescription defSortDescription, SortDescription secSortDescription)
            {
                DefaultSortDescription = defSortDescription;
                SecondSortDescription = secSortDescription;
            }

            public List<SortDescription> GetSortDescriptions(string sortMember)
            {
                List<SortDescription> list = new List<SortDescription>();
                if (sortMember == DefaultSortDescription.PropertyName)
                {
                    if (lastDefalutSortDirection == ListSortDirection.Descending)
                        lastDefalutSortDirection = ListSortDirection.Ascending;
                    else
                        lastDefalutSortDirection = ListSortDirection.Descending;
                    list.Add(new SortDescription(DefaultSortDescription.PropertyName, lastDefalutSortDirection));
                    addSecondSortDescription(list);
                    return list;
                }
                ListSortDirection? direction = getNextListSortDirection(sortMember);
                if (!direction.HasValue)
                {
                    // When a member's sort is switched off, the default sort is used with its
                    // stored direction, not the last toggled one.
                    list.Add(DefaultSortDescription);
                    addSecondSortDescription(list);
                    return list;
                }
                list.Add(new SortDescription(sortMember, direction.Value));
                list.Add(DefaultSortDescription);
                addSecondSortDescription(list);
                return list;
            }

            private void addSecondSortDescription(List<SortDescription> list)
            {
                list.Add(SecondSortDescription);
            }

            private ListSortDirection? getNextListSortDirection(string sortMember)
            {
                // Per member state: absent or null gives ascending, ascending gives descending,
                // and descending gives null, which means unsorted.
                if (!sortDic.ContainsKey(sortMember))
                {
                    sortDic.Add(sortMember, ListSortDirection.Ascending);
                    return ListSortDirection.Ascending;
                }
                ListSortDirection? current = sortDic[sortMember];
                if (!current.HasValue)
                {
                    sortDic[sortMember] = ListSortDirection.Ascending;
                    return ListSortDirection.Ascending;
                }
                if (current.Value == ListSortDirection.Ascending)
                {
                    sortDic[sortMember] = ListSortDirection.Descending;
                    return ListSortDirection.Descending;
                }
                sortDic[sortMember] = null;
                return null;
            }
        }

    }
}
