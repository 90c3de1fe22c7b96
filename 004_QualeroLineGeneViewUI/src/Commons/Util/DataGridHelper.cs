using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Windows.Controls;
using Sys = System.Windows.Controls;

namespace Qualero.LineGene.View.Commons.Util
{
    /// <summary>
    /// Finds the rows and cells that a grid made for its items.
    /// </summary>
    public static class DataGridHelper
    {
        /// <summary>
        /// The row of the item at index, brought into view if the grid has not made it yet; null
        /// when there is no such item.
        /// </summary>
        public static DataGridRow GetRow(Sys.DataGrid grid, int index)
        {
            if (index < 0 || index >= grid.Items.Count)
                return null;
            var row = grid.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
            if (row == null)
            {
                grid.UpdateLayout();
                grid.ScrollIntoView(grid.Items[index]);
                row = grid.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
            }
            return row;
        }

        /// <summary>
        /// The cell in the given row and column; null when the grid has no such cell.
        /// </summary>
        public static DataGridCell GetCell(Sys.DataGrid grid, int row, int column)
        {
            var rowContainer = GetRow(grid, row);
            if (rowContainer == null || column < 0 || column >= grid.Columns.Count)
                return null;
            var presenter = Helpers.GetVisualChild<DataGridCellsPresenter>(rowContainer);
            if (presenter == null)
            {
                rowContainer.ApplyTemplate();
                presenter = Helpers.GetVisualChild<DataGridCellsPresenter>(rowContainer);
            }
            if (presenter == null)
                return null;
            var cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
            if (cell == null)
            {
                grid.ScrollIntoView(rowContainer.Item, grid.Columns[column]);
                cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
            }
            return cell;
        }
    }
}
