/*
 * Shows the experiment's plate as a grid of well cells and lets the user assign, edit or clear
 * sample information on the selected wells. When the page loads, or when the sample info view
 * model raises OnSetupOptionsImported, the plate's Wells are wrapped in a MyPlateViewModel, one
 * template column is built per plate column, and the grid is bound to it. Sample changes go to
 * SourceSample, which the MainPage setter points at the shared SampleInfoViewModel.Samples
 * collection, so MainPage must be set before the page loads. When the checkbox is checked, the
 * mouse and selection handlers share a few flags that turn the grid's clicks into toggle-style
 * multi-selection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Commons;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.UI.Windows;
using Microsoft.Windows.Controls;
using DataGrid = Microsoft.Windows.Controls.DataGrid;
using DataGridCellInfo = Microsoft.Windows.Controls.DataGridCellInfo;
using DataGridTemplateColumn = Microsoft.Windows.Controls.DataGridTemplateColumn;
using SelectedCellsChangedEventArgs = Microsoft.Windows.Controls.SelectedCellsChangedEventArgs;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// PadSetupSampleInfoPage.xaml 的交互逻辑
    /// </summary>
    public partial class PadSetupSampleInfoPage : UserControl, IPcrSubPage, System.IDisposable
    {
        /// <summary>
        /// Row-by-row wrapper around the plate's wells that the grid is bound to; it is rebuilt on
        /// every load and on every options import.
        /// </summary>
        private MyPlateViewModel plateViewModel;
        /// <summary>
        /// Replaced by the view model's Samples collection when MainPage is set, so adds and
        /// removes here change that shared collection; this initial empty collection remains only
        /// if MainPage is never set.
        /// </summary>
        private ObservableCollection<SampleViewModel> SourceSample = new ObservableCollection<SampleViewModel>();//实验孔数据源(剂量组数据)

        /// <summary>
        /// Re-entrancy guard, set while handlers change dgPlate.SelectedCells themselves, so the
        /// SelectedCellsChanged raised by those changes is ignored instead of re-adding cells.
        /// </summary>
        private bool isNeedFinish = false;
        /// <summary>
        /// Set after a sample assignment just before the selection is cleared, so
        /// dgPlate_SelectedCellsChanged lets that clear stand; that handler resets it.
        /// </summary>
        private bool isEditComplete = false;
        /// <summary>
        /// Copy of the selection taken on mouse down, compared on button up to tell whether the
        /// click changed the selection.
        /// </summary>
        private IList<DataGridCellInfo> previewSelecedCells = new List<DataGridCellInfo>();
        /// <summary>
        /// True from a preview mouse down until the next left button up; the button-down handler
        /// does nothing while it is false.
        /// </summary>
        private bool isClickInCell = false;
        public PadSetupSampleInfoPage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 初始化PlateViewModel
        /// </summary>
        private void initMyPlateViewModel(PlateViewModel wells)
        {
            // Removing before adding keeps exactly one subscription, even though this runs on
            // every load and from the handler itself.
            MainPage.BaseDocument.ExperimentViewModel.SampleInfoViewModel.OnSetupOptionsImported -= PadSampleInfoViewModel_OnSetupOptionsImported;
            MainPage.BaseDocument.ExperimentViewModel.SampleInfoViewModel.OnSetupOptionsImported += PadSampleInfoViewModel_OnSetupOptionsImported;
            plateViewModel = new MyPlateViewModel(wells);
        }
        /// <summary>
        /// 试验类型改变事件
        /// </summary>
        private void PadSampleInfoViewModel_OnSetupOptionsImported(object sender, System.EventArgs e)
        {
            if (AppHelper.IsPadSimpleMode)
            {
                chkMultipleSelectCell.Visibility = Visibility.Visible;
            }
            // Same rebuild as on Loaded, so the grid follows a new plate size after setup options
            // are imported.
            var wells = MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            initMyPlateViewModel(wells);
            var width = wells.ColumnCount;
            var height = wells.RowCount;
            CreateTable(width, height);
            dgPlate.ItemsSource = plateViewModel;
            
        }
        /// <summary>
        /// 页面Load事件
        /// </summary>
        private void PadSetupSampleInfoPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The multi-select checkbox is shown only in pad simple mode; it is not hidden again
            // here.
            if (AppHelper.IsPadSimpleMode)
            {
                chkMultipleSelectCell.Visibility = Visibility.Visible;
            }
            var wells = MainPage.BaseDocument.ExperimentViewModel.PlateSettingViewModel.Wells;
            initMyPlateViewModel(wells);
            var width = wells.ColumnCount;
            var height = wells.RowCount;
            CreateTable(width, height);
            dgPlate.ItemsSource = plateViewModel;
        }
        /// <summary>
        /// 在加载View时动态生成Plate表
        /// </summary>
        private void CreateTable(int width, int height)
        {
            //清除表格中的列
            dgPlate.Columns.Clear();
            //生成列的模板显示

            for (int i = 0; i < width; i++)
            {
                // Example: a 12-column plate gives headers "1" to "12", and column i shows a
                // PadWellNew bound to RowWells[i] of the row item, so the cell at (row, i) is the
                // i-th well of that row.
                DataGridTemplateColumn dt = new DataGridTemplateColumn();
                dt.Header = (i + 1).ToString();
                //设置列的对齐方式
                Style myHeaderStyle = (Style)FindResource("CenterAlignedColumnHeaderStyle");
                // FindResource throws if the style key is not found in the resource tree.
                dt.HeaderStyle = myHeaderStyle;
                dt.SortMemberPath = "tt";//这里设值纯粹系统要求，否则有些情况下不触发ItemCheck事件

                DataTemplate dataTemplate = new DataTemplate();
                var well = new FrameworkElementFactory(typeof(PadWellNew));
                var wellBinding = new Binding();
                wellBinding.Path = new PropertyPath("RowWells[" + i + "]");
                well.SetBinding(PadWellNew.WellDependency, wellBinding);
                // A FrameworkElementFactory visual tree makes each cell create its own PadWellNew
                // with its own binding.
                dataTemplate.VisualTree = well;

                dt.CellTemplate = dataTemplate;
                dgPlate.Columns.Add(dt);
            }
        }
        public IPcrMainPage MainPage
        {
            get
            {
                return this._MainPage;
            }
            set
            {
                // A null page leaves the previous SourceSample in place; otherwise SourceSample is
                // pointed at the shared Samples collection.
                this._MainPage = value;
                if (_MainPage == null)
                {
                    return;
                }
                var sampleinfoViewModel = MainPage.BaseDocument.ExperimentViewModel.SampleInfoViewModel;
                this.SourceSample = sampleinfoViewModel.Samples;
            }
        }


        public void PageNavigated()
        {

        }
        //IPcrSubPage 成员

        public bool RequireNavigateOut()
        {
            // Raises the experiment's content-changed notification on each navigation away, and
            // leaving is always allowed.
            MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();
            return true;
        }

        public bool RequireNavigateIn()
        {
            return true;
        }
        #region IPcrSubPage 成员

        public object Data_Context
        {
            get
            {
                // Pass-through so the main page can set the page's WPF DataContext through the
                // interface.
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }
        #endregion
        #region IDisposable 成员

        public void Dispose()
        {
        }

        #endregion

        private IPcrMainPage _MainPage;
        /// <summary>
        /// 获取选中的孔的集合
        /// </summary>
        public IList<WellViewModel> SelectCell
        {
            get
            {
                int count = dgPlate.SelectedCells.Count();
                if (count < 0)
                    return null;
                // A new list is built on each read, so every use of SelectCell below re-reads the
                // current selection.
                return GetSelectCell();
            }
        }
        /// <summary>
        /// 获取选中的孔的集合
        /// </summary>
        /// <returns></returns>
        private IList<WellViewModel> GetSelectCell()
        {
            IList<WellViewModel> wellList = new List<WellViewModel>();
            foreach (var cell in dgPlate.SelectedCells)
            {
                // The well is found by the column's DisplayIndex in the row's RowWells, which
                // matches the RowWells[i] binding from CreateTable while the column order is
                // unchanged.
                var columnIndex = cell.Column.DisplayIndex;
                var rowsize = ((MyRowWellViewModel)cell.Item).RowWellViewModel.RowNumber;
                var newCell = ((MyRowWellViewModel)cell.Item).RowWellViewModel.RowWells[columnIndex];
                wellList.Add(newCell);
            }
            return wellList;
        }
        #region 按钮事件

        /// <summary>
        /// 按选中的孔分配样品信息
        /// </summary>
        private void btnAddRange_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is built before the selection is checked; with nothing selected it is
            // never shown and nothing changes.
            PadSampleInfoWindow sampleInfoWin = new PadSampleInfoWindow(SelectCell, MainPage.BaseDocument.Experiment);
            if (SelectCell.Count > 0)
            {
                if (sampleInfoWin.ShowDialog() == true)
                {
                    // properites maps column names to the values entered in the dialog; its
                    // SampleId entry decides which sample the wells end up on.
                    var properites = sampleInfoWin.SetPadSampleProperties(MainPage.BaseDocument.Experiment);
                    
                    if (properites != null)
                    {
                        SampleViewModel targetSample = null;
                        var isSameSampleId = false;

                        if (SourceSample!=null && SourceSample.Count > 0)
                        {
                            // isSameSampleId becomes true when the entered SampleId already exists
                            // in SourceSample, then false again if any selected well's SampleId
                            // differs from the first sample in SourceSample.
                            string previewSampleId = SourceSample[0].SampleId;
                            foreach (var item in SourceSample)
                            {
                                if (item.SampleId == properites.FirstOrDefault(x => x.Key == KnownColumns.SampleId).Value)
                                    isSameSampleId = true;
                            }
                            foreach (var item in SelectCell)
                            {
                                if (item.SampleId != previewSampleId) {
                                    isSameSampleId = false;
                                }
                            }

                        }

                        //指定数据不存在于SourceSample
                        if ((SelectCell.FirstOrDefault(s => s.Sample == null) != null || SelectCell.FirstOrDefault(s => s.SampleId != SelectCell[0].SampleId) != null) && !isSameSampleId)
                        {
                            // This branch runs when a selected well has no sample or the selected
                            // wells carry different SampleIds, and isSameSampleId is false; the
                            // wells get a new sample. Example: three empty wells with an empty
                            // SourceSample skip the block above and land here.
                            if (SourceSample != null && SourceSample.Count > 0)
                            {
                                //先将可能需要移除的先移除以保证Dilutions里是最新的
                                SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == properites.FirstOrDefault(x => x.Key == KnownColumns.SampleId).Value));
                                // A sample is also dropped when every plate well carrying its id
                                // is in the selection, since all those wells are about to be
                                // reassigned. Example: S1 is on 2 wells and both are selected, so
                                // the counts are 2 == 2 and S1 is removed; with only one selected,
                                // 1 != 2 and S1 stays.
                                foreach (Well well in MainPage.BaseDocument.Experiment.Plate.Wells)
                                {
                                    if (well.SampleId != null)
                                    {
                                        if (SelectCell.Where(x => x.SampleId == well.SampleId).Count() == MainPage.BaseDocument.Experiment.Plate.Wells.Where(x => x.SampleId == well.SampleId).Count())
                                        {
                                            SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == well.SampleId));
                                        }
                                    }   
                                }
                            }
                            //进行编辑
                            Sample sample = ExperimentEditor.CreateSample(MainPage.BaseDocument.Experiment, properites);
                            // The new view model goes into SourceSample and onto every selected
                            // well, so they all share one sample.
                            targetSample = new SampleViewModel(sample);
                            //添加到源数据
                            SourceSample.Add(targetSample);

                            foreach (WellViewModel cell in SelectCell)
                            {
                                cell.Sample = targetSample;
                            }
                        }
                        else
                        {
                            // Otherwise, when the first selected well has a sample, that existing
                            // Sample object is edited in place.
                            if (SelectCell[0].Sample != null && SelectCell[0].Sample.Sample != null)
                            {
                                //进行编辑
                                Sample eesample = SelectCell[0].Sample.Sample;
                                // Every column present in properites is copied except SampleId, so
                                // the sample keeps its id.
                                foreach (ColumnDef columnDef in MainPage.BaseDocument.Experiment.ColumnSetting.Columns)
                                {
                                    if (properites.ContainsKey(columnDef.Name) && columnDef.Name != KnownColumns.SampleId)
                                        eesample.Set(columnDef.Name, properites[columnDef.Name]);
                                }
                                // Replacing the entry with a fresh SampleViewModel makes the
                                // collection raise remove and add notifications for the edited
                                // sample; the selected wells are not reassigned in this branch.
                                targetSample = new SampleViewModel(eesample);
                                SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == SelectCell[0].SampleId));
                                //添加到源数据
                                SourceSample.Add(targetSample);

                            }
                            else
                            {
                                //当选中文件移除后在第二次添加时Well中SampleId有值但是Well中的Sampler值为null
                                foreach (var sample in SourceSample)
                                {
                                    // When the first selected well has no Sample object, the
                                    // existing sample with the entered SampleId is edited and then
                                    // assigned to all selected wells.
                                    if (sample.SampleId == properites.FirstOrDefault(x => x.Key == KnownColumns.SampleId).Value)
                                    {
                                        //进行编辑
                                        Sample ssq = sample.Sample;
                                        foreach (ColumnDef  columnDef in MainPage.BaseDocument.Experiment.ColumnSetting.Columns)
                                        {
                                            if (properites.ContainsKey(columnDef.Name) && columnDef.Name != KnownColumns.SampleId)
                                                ssq.Set(columnDef.Name, properites[columnDef.Name]);
                                        }
                                        targetSample = new SampleViewModel(ssq);
                                        SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == sample.Sample.SampleId));
                                        //添加到源数据
                                        SourceSample.Add(targetSample);
                                        //将相关的孔都添加为同一样品
                                        foreach (WellViewModel cell in SelectCell)
                                        {
                                            cell.Sample = targetSample;
                                        }
                                        // Returning right after the Remove and Add stops the
                                        // foreach over SourceSample from continuing; it also skips
                                        // setting isEditComplete and clearing the selection below.
                                        return;
                                    }
                                }

                            }
                        }
                    }
                    // The flag is set before the clear because the clear raises
                    // SelectedCellsChanged, and the flag keeps the multi-select handler from
                    // putting cells back.
                    isEditComplete = true;
                    this.dgPlate.SelectedCells.Clear();
                }
            }
        }
        /// <summary>
        /// 移除所选孔
        /// </summary>
        private void btnDelSelected_Click(object sender, RoutedEventArgs e)
        {
            // Each selected well loses its sample, and the sample is dropped from SourceSample
            // only when no Well in the experiment's plate reports that SampleId. Example: S1 is on
            // three wells and one is cleared; if two wells still report S1, it stays.
            foreach (WellViewModel cell in SelectCell)
            {
                // For a well without a sample, sampleID stays null, and the count below is of
                // wells with no SampleId.
                string sampleID = null;
                if (cell.Sample != null)
                {
                    sampleID = cell.SampleId;
                    cell.Sample = null;
                }
                // 此处应该判断此样本是否已经没有任何孔指派
                int hasSameSampleIDWellCount = 0;
                foreach (Well well in MainPage.BaseDocument.Experiment.Plate.Wells)
                {
                    if (well.SampleId == sampleID)
                        hasSameSampleIDWellCount++;
                }
                if (hasSameSampleIDWellCount == 0)
                {
                    SourceSample.Remove(SourceSample.FirstOrDefault(s => s.SampleId == sampleID));
                }
            }
        }
        #endregion
        #region DateGride事件

        /// <summary>
        /// 选中过程中，移除所有要移除的孔后，剩余新增孔，采用反向选中原理，以确保选中过程的逻辑性
        /// </summary>
        private void dgPlate_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Skips events raised by this page's own changes to SelectedCells.
            if (isNeedFinish)
                return;
            if (chkMultipleSelectCell.IsChecked == true)
            {
                if (dgPlate.SelectedCells != null && !isEditComplete)
                {
                    isNeedFinish = true;
                    // In multi-select mode a plain click would replace the selection; putting the
                    // removed cells back makes the click add to it instead. When the change only
                    // removed cells, the selection is cleared first and then set to exactly those
                    // removed cells.
                    if (e.AddedCells.Count == 0)
                    {
                        dgPlate.SelectedCells.Clear();
                    }
                    foreach (DataGridCellInfo cell in e.RemovedCells)
                    {
                        dgPlate.SelectedCells.Add(cell);
                    }


                    isNeedFinish = false;
                }
            }

            // Reset on every event, so the isEditComplete exemption covers only the first change
            // after an assignment.
            isEditComplete = false;

        }
        /// <summary>
        /// 处理鼠标左键按下的事件，
        /// 单选状态下只保留当前孔的选中，
        /// 多选状态下将当前孔从选中孔中移除。
        /// </summary>
        private void dgPlate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            if (!(dgPlate.SelectedCells == null || dgPlate.CurrentColumn == null) && dgPlate.CurrentItem != null)
            {
                // Only clicks flagged by mainGrid_PreviewMouseDown are handled.
                if (isClickInCell == false)
                {
                    return;
                }
                if (chkMultipleSelectCell.IsChecked == false)
                {
                    // In single-select mode, a click on an already selected cell keeps just that
                    // cell selected.
                    if (dgPlate.SelectedCells.Contains(dgPlate.CurrentCell))
                    {
                        var dd = dgPlate.CurrentCell;
                        dgPlate.SelectedCells.Clear();
                        dgPlate.SelectedCells.Add(dd);
                    }
                }
                else
                {
                    // In multi-select mode, the clicked cell is taken out under the guard so
                    // SelectedCellsChanged does not put it back.
                    isNeedFinish = true;
                    dgPlate.SelectedCells.Remove(dgPlate.CurrentCell);
                    isNeedFinish = false;
                }
            }
        }
        /// <summary>
        /// 处理鼠标左键抬起后的事件下，
        /// 保证已选中孔被正常移除，
        /// 否则，在DataGride中无法获取SelectedCells是集合属性，无法找到抬起后状态的成员以外，HSelectedCells都无法设置。
        /// </summary>
        private void dgPlate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (chkMultipleSelectCell.IsChecked != false && !(dgPlate.SelectedCells == null || dgPlate.CurrentColumn == null) && dgPlate.CurrentItem != null)
                {
                    DataGrid dataGrid = (DataGrid)sender;
                    bool isContain = false;
                    // If the selection after the click has the same count and members as the
                    // snapshot from mouse down, the click did not change it, so the current cell
                    // is removed, which gives click-to-deselect. Example: with A and B selected, a
                    // click on B finds snapshot {A,B} equal to the selection {A,B}, so B is
                    // removed.
                    if (previewSelecedCells != null && previewSelecedCells.Count == dataGrid.SelectedCells.Count)
                    {
                        isContain = true;

                        foreach (DataGridCellInfo cell in previewSelecedCells)
                        {
                            if (!dataGrid.SelectedCells.Contains(cell))
                            {
                                isContain = false;
                                break;
                            }
                        }
                    }
                    if (isContain == true)
                    {
                        isNeedFinish = true;
                        dgPlate.SelectedCells.Remove(dgPlate.CurrentCell);
                        isNeedFinish = false;
                    }
                }
            }
            finally
            {
                // Reset even if the body throws, so the next button down needs a new preview mouse
                // down.
                isClickInCell = false;
            }
        }
        private void mainGrid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marks the click for the button-down handler; in multi-select mode it also snapshots
            // the current selection for dgPlate_MouseLeftButtonUp.
            isClickInCell = true;
            if (chkMultipleSelectCell.IsChecked != false && !(dgPlate.SelectedCells == null || dgPlate.CurrentColumn == null) && dgPlate.CurrentItem != null)
            {

                previewSelecedCells.Clear();
                foreach (var dd in dgPlate.SelectedCells)
                {
                    previewSelecedCells.Add(dd);
                }
            }
        }
        #endregion
    }
}
