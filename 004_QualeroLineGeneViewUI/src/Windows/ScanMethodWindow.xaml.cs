using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The scan method of the instrument: all rows, or only the checked rows of the plate.
    /// ScanMethod holds the chosen method after OK.
    /// </summary>
    public partial class ScanMethodWindow : Window
    {
        private List<ScanRow> rows = new List<ScanRow>();

        public ScanMethodWindow()
        {
            InitializeComponent();
            ScanMethod = new ScanMethod();
            IsCanEdit = true;
        }

        public ScanMethod ScanMethod { get; set; }

        /// <summary>
        /// False while the instrument is busy: the method is then only shown.
        /// </summary>
        public bool IsCanEdit { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int rowCount = (AppCommon.PlateType ?? PlateType.Pt96).RowCount;
            for (int i = 0; i < rowCount; i++)
            {
                rows.Add(new ScanRow { Name = ((char)('A' + i)).ToString(), IsScan = !ScanMethod.IsScanAll && ScanMethod.IsScanLine(i) });
            }
            icRows.ItemsSource = rows;
            rdoScanAll.IsChecked = ScanMethod.IsScanAll;
            rdoScanRows.IsChecked = !ScanMethod.IsScanAll;
            rdoScanAll.IsEnabled = rdoScanRows.IsEnabled = btnOk.IsEnabled = IsCanEdit;
            icRows.IsEnabled = IsCanEdit && !ScanMethod.IsScanAll;
        }

        private void rdoScan_Checked(object sender, RoutedEventArgs e)
        {
            icRows.IsEnabled = IsCanEdit && rdoScanRows.IsChecked == true;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (rdoScanRows.IsChecked == true && !rows.Any(r => r.IsScan))
            {
                MsgBoxHelper.MsgBox.ShowWarning("Check at least one row to scan.");
                return;
            }
            ScanMethod method = new ScanMethod();
            method.IsScanAll = rdoScanAll.IsChecked == true;
            if (!method.IsScanAll)
            {
                for (int i = 0; i < rows.Count; i++)
                    method.SetScanLine(i, rows[i].IsScan);
            }
            ScanMethod = method;
            DialogResult = true;
        }

        /// <summary>
        /// A plate row and whether it is scanned.
        /// </summary>
        private class ScanRow
        {
            public string Name { get; set; }

            public bool IsScan { get; set; }
        }
    }
}
