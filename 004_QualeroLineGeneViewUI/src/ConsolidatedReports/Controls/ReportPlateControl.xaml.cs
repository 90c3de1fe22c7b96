/*
 * Draws a plate layout as a grid whose columns are created in code, one per plate column, with
 * each cell showing a WellNew element bound to the matching well of its row. Setting
 * ExperimentViewModel or calling UpdateView rebuilds the rows from the experiment's plate wells
 * and the columns from the plate size. UpdateView also sets automatic column widths and a row
 * height that grows with the largest target count in any well. SetPlateAsRenderSize instead
 * divides the grid's rendered size evenly among columns and rows, with a lower limit of 25 for
 * each.
 */
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// ReportPlateControl.xaml 的交互逻辑
    /// </summary>
    public partial class ReportPlateControl : UserControl
    {
        //验证板设定
        private int colcount;
        private int rowcount;
        private ExperimentViewModel _experimentViewModel;
        private MyPlateViewModel plateViewModel;

        public ExperimentViewModel ExperimentViewModel
        {
            get { return _experimentViewModel; }
            set
            {
                _experimentViewModel = value;
                initDataSource();
            }
        }

        /// <summary>
        /// Working values written by setGridSize; _minColumnOrRowValue is the floor they are
        /// clamped to.
        /// </summary>
        double MinColumnWidth = 25;
        double MinRowHeight = 25;
        double _minColumnOrRowValue = 25;

        public ReportPlateControl()
        {
            InitializeComponent();
            Loaded += ReportPlateControl_Loaded;
        }
        public void SetDataGridMinWidth(int minWidth)
        {
            dgPlate.MinWidth = minWidth;
        }

        public void UpdateView()
        {
            initDataSource();
            FitToView();
        }

        private void ReportPlateControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private double getRowHeight()
        {
            // -1 marks that no count could be read: an empty plate makes Max throw, and any
            // exception here is swallowed so the default height of 25 is used.
            int maxWellCount = -1;
            try
            {
                maxWellCount = plateViewModel.Max(p => p.RowWells.Max(r => r.WellViewModel.Targets.Count));

            }
            catch
            {
            }
            double rowHeight ;
            if (maxWellCount==-1)
            {
                rowHeight = 25;
            }
            else
            {
                //自动出板行数  行阶差为15，起始行高 30
                int rowStep=15;
                int rowStart = 30;
                // For example, a well with 3 targets gives 3 * 15 + 30 = 75.
                rowHeight = maxWellCount * rowStep + rowStart;

            }
            return rowHeight;
        }

        private void initDataSource()
        {
            // ExperimentViewModel must be set before this runs, or the property chain throws.
            InitDataBind(ExperimentViewModel.PlateSettingViewModel.Wells);
        }

        public void FitToView()
        {
            foreach (var item in dgPlate.Columns)
            {
                item.Width = new Microsoft.Windows.Controls.DataGridLength(1, Microsoft.Windows.Controls.DataGridLengthUnitType.Auto);
            }
            dgPlate.RowHeight = getRowHeight();
        }

        private void InitDataBind(Models.ViewModels.PlateViewModel wells)
        {
            initMyPlateViewModel(wells);
            // Kept for setGridSize, which divides the rendered size by these counts.
            colcount = wells.ColumnCount;
            rowcount = wells.RowCount;

            CreateTable(colcount, rowcount);
            dgPlate.ItemsSource = plateViewModel;
        }

        private void initMyPlateViewModel(Models.ViewModels.PlateViewModel wells)
        {
            plateViewModel = new MyPlateViewModel(wells);
        }

        private void CreateTable(int width, int height)
        {
            dgPlate.Columns.Clear();
            for (int i = 0; i < width; i++)
            {
                var col = new Microsoft.Windows.Controls.DataGridTemplateColumn();
                col.Header = (i + 1).ToString();
                var dk = this.FindResource("CenterAlignedColumnHeaderStyle") as Style;
                col.HeaderStyle = dk;
                col.SortMemberPath = "tt";

                var dt = new DataTemplate();
                var fac = new FrameworkElementFactory(typeof(WellNew));
                var bd = new Binding();
                // Column i shows RowWells[i] of the row item, so each grid row is one plate row
                // and the indexer path ties each cell to its well.
                bd.Path = new PropertyPath("RowWells[" + i.ToString() + "]");
                fac.SetBinding(WellNew.WellDependency, bd);
                dt.VisualTree = fac;

                col.CellTemplate = dt;

                dgPlate.Columns.Add(col);
            }
        }

        public void SetPlateAsRenderSize()
        {
            setGridSize(dgPlate.RenderSize);
        }


        private void setGridSize(Size size)
        {

            // Example: width 600, cell offset 30 and 12 columns give 570 / 12 - 1.5 = 46; height
            // 400, header 25 and 8 rows give 375 / 8 - 1 = 45.875. Any result below 25 is raised
            // to 25.
            MinColumnWidth = (size.Width - dgPlate.CellsPanelHorizontalOffset) / colcount;
            MinColumnWidth = MinColumnWidth - 1.5;
            MinRowHeight = (size.Height - dgPlate.ColumnHeaderHeight) / rowcount;
            MinRowHeight = MinRowHeight - 1;
            if (MinColumnWidth < _minColumnOrRowValue)
                MinColumnWidth = _minColumnOrRowValue;
            if (MinRowHeight < _minColumnOrRowValue)
                MinRowHeight = _minColumnOrRowValue;



            dgPlate.RowHeight = MinRowHeight;

            foreach (var item in dgPlate.Columns)
            {
                item.Width = new Microsoft.Windows.Controls.DataGridLength(MinColumnWidth);
            }
        }

        private void dgPlate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing on every change keeps cells from staying selected, so the plate can only be
            // viewed.
            dgPlate.SelectedCells.Clear();
        }


    }

}
