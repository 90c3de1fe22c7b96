/*
 * Adds one text column per entry of SA.ColumnNames to a grid, with one variant for the toolkit
 * DataGrid and one for the WPF DataGrid. Each column takes its header from SA.GetHeader and binds
 * to a property named Ext plus the one-based index, so the first key binds to Ext1 and the third
 * to Ext3. Widths stay between 85 and 200.
 */
using System.Windows.Controls;
using Qualero.LineGene.View.UI.Controls;
using Microsoft.Windows.Controls;

using SA = Qualero.LineGene.Services.AssayColumnHelper;

namespace Qualero.LineGene.View.UI.Common
{
    public static class AssayColumnInitializer
    {
        public static void Initialize(Microsoft.Windows.Controls.DataGrid grid)
        {
            var keys = SA.ColumnNames;

            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];

                var col = DataGridColumnHelper.CreateTextColumn(
                    string.Format("Ext{0}", i + 1), SA.GetHeader(key));
                col.MinWidth = 85;
                col.MaxWidth = 200;
                // Only the toolkit column gets the 100-character input limit; the WPF variant sets
                // none.
                col.MaxLength = 100;

                grid.Columns.Add(col);
            }
        }

        public static void InitializeY(System.Windows.Controls.DataGrid grid)
        {
            var keys = SA.ColumnNames;

            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];

                var col = new System.Windows.Controls.DataGridTextColumn();
                col.Header = SA.GetHeader(key);
                col.Binding = new System.Windows.Data.Binding(string.Format("Ext{0}", i + 1));
                col.MinWidth = 85;
                col.MaxWidth = 200;

                grid.Columns.Add(col);
            }
        }
    }
}
