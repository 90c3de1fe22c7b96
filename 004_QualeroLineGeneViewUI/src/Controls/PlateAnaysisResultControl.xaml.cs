/*
 * Shows a plate's per-well analysis results as a grid with one row per plate row and one templated
 * column per plate column. Setting ExperimentViewModel runs DisplayResult, which builds the
 * columns, turns each well into a cell view model carrying either Ct results or melt peaks, and
 * then rebinds the grid to the shared sourceList. DisplayedTaskType and DisplayedDyes push display
 * filters into the cell view models already in sourceList. IsShowMeltSummary must be set before
 * the control loads, because it decides which kind of result the cells receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.Commons.Util;
using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary> 
    /// PlateAnaysisResultControl.xaml 的交互逻辑
    /// </summary>
    public partial class PlateAnaysisResultControl : UserControl, IDisposable
    {
        #region ==    属性  ==

        /// <summary>
        /// Reused by every DisplayResult call: it is cleared and refilled, not replaced, so
        /// bindings and filters all see the same instance.
        /// </summary>
        List<AnalysisResultItemModel> sourceList = new List<AnalysisResultItemModel>();
        IList<AssayTaskType> _displayedTaskType;
        IList<String> _displayedDye;

        public PlateAnaysisResultControl()
        {
            InitializeComponent();
        }

        public IList<AssayTaskType> DisplayedTaskType
        {
            get { return _displayedTaskType; }
            // Only wells already built get this value; wells created by a later DisplayResult do
            // not receive it here.
            set
            {
                _displayedTaskType = value;
                foreach (AnalysisResultItemModel arim in sourceList)
                {
                    foreach (AnalysisWellCellDspViewModel awcdv in arim.Wells)
                    {
                        awcdv.DisplayedTaskType = value;
                    }
                }
            }
        }

        public IList<String> DisplayedDyes
        {
            get { return _displayedDye; }
            // As with DisplayedTaskType, the filter is copied into each existing well cell and is
            // not reapplied when the list is rebuilt.
            set
            {
                _displayedDye = value;
                foreach (AnalysisResultItemModel arim in sourceList)
                {
                    foreach (AnalysisWellCellDspViewModel awcdv in arim.Wells)
                    {
                        awcdv.DisplayedDyes = value;
                    }
                }
            }
        }

        ExperimentViewModel _ExperimentViewModel;
        public ExperimentViewModel ExperimentViewModel
        {
            get { return _ExperimentViewModel; }
            // Assigning triggers a full redisplay, so the view model must already expose an
            // Experiment with a Plate and an Analysis.Result.
            set
            {
                _ExperimentViewModel = value;
                DisplayResult();
            }
        }

        Experiment Experiment
        {
            get { return ExperimentViewModel.Experiment; }
        }

        AnalysisResult AnalysisResult
        {
            get
            {
                return Experiment.Analysis.Result;
            }
        }

        private PlateViewModel wellsViewModel
        {
            get { return ExperimentViewModel.PlateSettingViewModel.Wells; }
        }

        List<WellViewModel> cachedWellViewModelList = null;

        /// <summary>
        /// Flattens the plate's row view models into one list on first read and keeps it, so later
        /// changes to the rows are not reflected.
        /// </summary>
        List<WellViewModel> wellViewModelList
        {
            get
            {
                if (wellsViewModel != null && cachedWellViewModelList == null)
                {
                    cachedWellViewModelList = new List<WellViewModel>();
                    foreach (RowWellViewModel row in wellsViewModel)
                    {
                        foreach (WellViewModel wvm in row.RowWells)
                        {
                            cachedWellViewModelList.Add(wvm);
                        }
                    }
                }
                return cachedWellViewModelList;
            }
        }
        #endregion

        #region ==    显示结果  ==
        /// <summary>
        /// Order matters: the columns must exist and the list must be filled before the grid is
        /// rebound to it.
        /// </summary>
        public void DisplayResult()
        {
            int colCount = Experiment.Plate.PlateType.ColumnCount;
            int rowCount = Experiment.Plate.PlateType.RowCount;
            createTable(colCount, rowCount);
            setAnalysisReslut();
			initDataSource();
            setAsRenderSize();
        }

        public void setAnalysisReslut()
        {
            sourceList.Clear();
            int colCount = Experiment.Plate.PlateType.ColumnCount;
            int rowCount = Experiment.Plate.PlateType.RowCount;
            for (int rowi = 0; rowi < rowCount; rowi++)
            {
                AnalysisResultItemModel arim = new AnalysisResultItemModel();
                arim.RowNumber = rowi;
                for (int coli = 0; coli < colCount; coli++)
                {
                    // Wells are stored row-major; with 12 columns, row 1 and column 3 give index
                    // 1*12+3 = 15.
                    int index = rowi * colCount + coli;
                    Well well = Experiment.Plate.Wells[index];
                    AnalysisWellCellDspViewModel dataSource = new AnalysisWellCellDspViewModel(well);
                    dataSource.Experiment = this.Experiment;
                    foreach (DetectorTask task in well.Tasks)
                    {
                        // Display order restarts at 10 for each detector task and steps by 10, so
                        // three assays give 10, 20 and 30.
                        int itemIndex = 10;
                        foreach (AssayTask at in task.AssayTasks)
                        {
                            AnalysisWellCellRowDspViewModel wellCell;
                            wellCell = new AnalysisWellCellRowDspViewModel(dataSource);
                            wellCell.Assay = at.Assay;
                            // Only one kind of result is filled per cell: melt peaks in
                            // melt-summary mode, otherwise the Ct result for the well and channel.
                            if (IsShowMeltSummary)
                            {
                                wellCell.MeltPeaks = getMeltReslut(index,at.ChannelIndex);
                            }
                            else
                                wellCell.AnalysisResult = getReslut(index, at.ChannelIndex);
                            wellCell.DisplayIndex = itemIndex;
                            itemIndex += 10;
                            dataSource.Add(wellCell);
                        }
                    }
                    arim.Wells.Add(dataSource);
                }
                sourceList.Add(arim);
            }
        }

        MeltPeakInfo[] getMeltReslut(int wellIndex,int channelIndex)
        {
            // Throws if no task in the well has an assay on this channel. A well with no melt
            // result gives an empty array.
            DetectorTask dt = Experiment.Plate.Wells[wellIndex].Tasks.First(x => x.Assays.Any(y=>y.ChannelIndex==channelIndex));
            // FirstOrDefault gives null when the channel's results have no entry for this well,
            // which the next line turns into an empty array.
            MeltWcResult result = Experiment.Analysis.Result.MeltResult.AssayResults.Find(dt.DetectorName, channelIndex).WcResults.FirstOrDefault(x => x.WellIndex == wellIndex);
            if(result == null || result.ValidPeakCount==0)return new MeltPeakInfo[0];
            // Only the first ValidPeakCount peaks are kept; with 4 stored peaks and a count of 2,
            // the result holds the first two.
            return result.Peaks.Take((int)result.ValidPeakCount).ToArray();
        }

        private CtWcResult getReslut(int wellIndex,int channelIdx)
        {
            CtWcResult r = AnalysisResult.GetWcResult(wellIndex, channelIdx);
            return r;
        }

        /// <summary>
        /// 设置DataGrid Table的数据源
        /// </summary>
        private void initDataSource()
        {
            // Clearing first makes the grid regenerate its rows, since reassigning the same
            // sourceList instance alone would not refresh it.
            dgPlate.ItemsSource = null;
            dgPlate.ItemsSource = this.sourceList;
        }

        /// <summary>
        /// 创建表格的列
        /// </summary>
        /// <param name="width">表格列数</param>
        /// <param name="height">表格行数</param>
        private void createTable(int width, int height)
        {
            // Columns are built once per control, so the column count comes from the plate shown
            // first.
            if (dgPlate.Columns.Count > 0)
            {
                return;
            }
            for (int i = 0; i < width; i++)
            {
                Microsoft.Windows.Controls.DataGridTemplateColumn column = new Microsoft.Windows.Controls.DataGridTemplateColumn();

                column.Header = (i + 1).ToString();
                Style headerStyle = (Style)this.FindResource("CenterAlignedColumnHeaderStyle");
                column.HeaderStyle = headerStyle;

                column.SortMemberPath = "tt";

                DataTemplate template = new DataTemplate();
                FrameworkElementFactory factory = new FrameworkElementFactory(typeof(AnalysisWell));
                Binding binding = new Binding();
                // Each column's cell binds to the well at its own position in the row item's Wells
                // list, so column i shows Wells[i].
                binding.Path = new PropertyPath("Wells[" + i + "]");
                factory.SetBinding(AnalysisWell.WellDetailDependency, binding);
                template.VisualTree = factory;
                column.CellTemplate = template;
                dgPlate.Columns.Add(column);
            }
        }

        /// <summary>
        /// 数据表的加载事件
        /// </summary>
        /// <param name="sender">事发对象</param>
        /// <param name="e">事件参数</param>
        private void dgPlate_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        void setAsRenderSize()
        {
        }

        private void resetSize(Size size)
        {
            int colCount = Experiment.Plate.PlateType.ColumnCount;
            int rowCount = Experiment.Plate.PlateType.RowCount;
            // Width 600 with a 30 offset and 12 columns gives 47.5, less 1.5 for 46; height 400
            // with a 40 header and 8 rows gives 45, less 1 for 44.
            double colWidth = (size.Width - dgPlate.CellsPanelHorizontalOffset) / colCount;
            colWidth -= 1.5;
            double rowHeight = (size.Height - dgPlate.ColumnHeaderHeight) / rowCount;
            rowHeight -= 1;
            // A negative size means the area is too small, so the current sizes are kept.
            if (colWidth < 0 || rowHeight < 0)
                return;
            dgPlate.RowHeight = rowHeight;
            foreach (Microsoft.Windows.Controls.DataGridColumn column in dgPlate.Columns)
            {
                column.Width = new Microsoft.Windows.Controls.DataGridLength(colWidth);
            }
        }
        #endregion

        /// <summary>
        /// Sorting
        /// </summary>
        private void dgPlate_Sorting(object sender, Microsoft.Windows.Controls.DataGridSortingEventArgs e)
        {
            // Marking the event handled cancels the grid's built-in sort, keeping the rows in
            // plate order.
            e.Handled = true;
        }

        #region IDisposable 成员

        public void Dispose()
        {
            // Detaches the wells from each row item, drops the list and empties the main grid;
            // after this the control cannot display again.
            foreach (AnalysisResultItemModel x in sourceList)
            {
                x.Wells = null;
            }
            sourceList = null;
            gridMain.Children.Clear();
        }

        #endregion

        bool _isShowMeltSummary = false;

        public bool IsShowMeltSummary
        {
            get { return _isShowMeltSummary; }
            set
            {
                // Once loaded the cells already hold one kind of result, so switching modes is
                // refused by throwing.
                if (this.IsLoaded)

                    throw new Exception("Set IsShowMeltSummary before load.");

                _isShowMeltSummary = value;
            }
        }

        private void MenuItemSaveControlAsImage_Click(object sender, RoutedEventArgs e)
        {
            // gridMain is wrapped in a Viewbox for the capture, and DoEvents lets layout run
            // before the PNG is saved.
            Viewbox vbox = new Viewbox();
            this.Content = vbox;
            vbox.Child = gridMain;

            DispatcherHelper.DoEvents();
            try
            {
                dgPlate.SaveAsPng();
            }
            finally
            {
                // The Viewbox must release gridMain before it becomes Content again, since a WPF
                // element can have only one parent; the finally block restores the layout even if
                // saving throws.
                vbox.Child = null;
                this.Content = gridMain;
            }
        }
    }
}
