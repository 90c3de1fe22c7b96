using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Chooses the columns of the sample information among the sample columns, the known columns
    /// that describe a sample and the columns used nowhere yet; the sample id, name and colour
    /// always stay. The column setting is saved on OK.
    /// </summary>
    public partial class SelectColumnWindow : Window
    {
        private static readonly string[] FixedColumns = { KnownColumns.SampleId, KnownColumns.SampleName, KnownColumns.Color };

        /// <summary>
        /// Known columns that describe a sample and may be shown with it.
        /// </summary>
        private static readonly string[] SampleInfoColumns =
        {
            KnownColumns.Name, KnownColumns.Sex, KnownColumns.Age, KnownColumns.Doctor, KnownColumns.Department,
            KnownColumns.BedNo, KnownColumns.SamplingTime,
        };

        private List<ColumnRow> rows = new List<ColumnRow>();

        public SelectColumnWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            rows = ColumnHelper.ColumnSetting.Columns
                .Where(c => (c.Categories & ColumnHelper.Categoies.Sample) != 0 || c.Categories == ColumnHelper.Categoies.None || SampleInfoColumns.Contains(c.Name))
                .Select(c => new ColumnRow(c, (c.Categories & ColumnHelper.Categoies.Sample) != 0, !FixedColumns.Contains(c.Name)))
                .ToList();
            lbColumns.ItemsSource = rows;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            foreach (ColumnRow row in rows)
            {
                if (row.IsSelected)
                    row.Column.Categories |= ColumnHelper.Categoies.Sample;
                else
                    row.Column.Categories &= ~ColumnHelper.Categoies.Sample;
            }
            AppHelper.ConfigFile.GetColumnSettingFile().Save(ColumnHelper.ColumnSetting);
            DialogResult = true;
        }

        /// <summary>
        /// A column and whether the sample information shows it.
        /// </summary>
        private class ColumnRow
        {
            public ColumnRow(ColumnDef column, bool isSelected, bool canChange)
            {
                Column = column;
                IsSelected = isSelected;
                CanChange = canChange;
            }

            public ColumnDef Column { get; private set; }

            public string Name
            {
                get { return Column.GetLocalizedName(); }
            }

            public bool IsSelected { get; set; }

            public bool CanChange { get; private set; }
        }
    }
}
