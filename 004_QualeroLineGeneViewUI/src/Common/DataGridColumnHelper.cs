using System.Windows;
using System.Windows.Data;
using Microsoft.Windows.Controls;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// Columns that the views add to their grids in code.
    /// </summary>
    public static class DataGridColumnHelper
    {
        /// <summary>
        /// A text column showing the value at bindingPath.
        /// </summary>
        public static ExtendedTextBoxColumn CreateTextColumn(string bindingPath, string header)
        {
            return new ExtendedTextBoxColumn
            {
                Header = header,
                Binding = new Binding(bindingPath),
            };
        }

        /// <summary>
        /// A text column whose edits reach the value at bindingPath as they are typed.
        /// </summary>
        public static ExtendedTextBoxColumn CreateCustomTextColumn(string bindingPath, string header)
        {
            return new ExtendedTextBoxColumn
            {
                Header = header,
                Binding = new Binding(bindingPath) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            };
        }

        /// <summary>
        /// A check box column for the value at bindingPath, its cells made from cellTemplate when
        /// one is given.
        /// </summary>
        public static DataGridColumn CreateCheckBoxColumn(string bindingPath, string header, DataTemplate cellTemplate)
        {
            if (cellTemplate != null)
            {
                return new DataGridTemplateColumn
                {
                    Header = header,
                    SortMemberPath = bindingPath,
                    CellTemplate = cellTemplate,
                };
            }
            return new DataGridCheckBoxColumn
            {
                Header = header,
                Binding = new Binding(bindingPath) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            };
        }
    }
}
