// Stand-in for the outside WPFToolkit library (DataGrid family): the rows, cells and column headers,
// made by this assembly's grid so that styles and code aimed at these types find them.
using System.Windows;
using Sys = System.Windows.Controls;
using SysPrimitives = System.Windows.Controls.Primitives;

namespace Microsoft.Windows.Controls
{
    public class DataGridRow : Sys.DataGridRow
    {
        public DataGridRow()
        {
            Template = (Sys.ControlTemplate)DataGrid.Templates["DataGridRowTemplate"];
        }
    }

    public class DataGridCell : Sys.DataGridCell
    {
    }
}

namespace Microsoft.Windows.Controls.Primitives
{
    /// <summary>Makes the cells of a row.</summary>
    public class DataGridCellsPresenter : SysPrimitives.DataGridCellsPresenter
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataGridCell();
        }
    }

    /// <summary>Makes the column headers of a grid.</summary>
    public class DataGridColumnHeadersPresenter : SysPrimitives.DataGridColumnHeadersPresenter
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataGridColumnHeader();
        }
    }

    public class DataGridColumnHeader : SysPrimitives.DataGridColumnHeader
    {
    }
}
