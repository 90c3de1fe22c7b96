/*
 * Loads every assay of every detector into rows that copy the assay's positive and quality
 * temperature strings, and shows those rows in a grid. The selected row is edited in a
 * PositiveEditWindow, and the changes stay in the row. Only OK copies the rows into their assays,
 * so cancelling the window leaves all assays unchanged. Detectors must be set before the window
 * loads. When it is null, the grid is empty and OK writes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// The positive and quality melt temperature ranges of each assay of the detectors. Each assay
    /// is edited in a PositiveEditWindow; the assays are written on OK.
    /// </summary>
    public partial class PositiveJudgementSettingWindow : Window
    {
        /// <summary>
        /// Starts as an empty list, so the grid and OK still work when Detectors is null.
        /// </summary>
        private List<AssayRow> rows = new List<AssayRow>();

        public PositiveJudgementSettingWindow()
        {
            InitializeComponent();
        }

        public DetectorCollection Detectors { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Detectors != null)
            {
                // Rows follow detector order first and then each detector's assay order.
                rows = Detectors.SelectMany(d => d.Assays).Select(a => new AssayRow(a)).ToList();
            }
            dgAssays.ItemsSource = rows;
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            editSelected();
        }

        private void dgAssays_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            editSelected();
        }

        /// <summary>
        /// The Edit button and a double click both call this method, so they behave the same.
        /// </summary>
        private void editSelected()
        {
            AssayRow row = dgAssays.SelectedItem as AssayRow;
            if (row == null)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectLine"));
                return;
            }
            PositiveEditWindow window = new PositiveEditWindow();
            window.Owner = this;
            window.QualityTemp = row.QualityTemp;
            window.PositiveTemp = row.PositiveTemp;
            // The row takes the edited values only when the dialog returns true. Any other close
            // keeps the row's old values.
            if (window.ShowDialog() == true)
            {
                row.QualityTemp = window.QualityTemp;
                row.PositiveTemp = window.PositiveTemp;
                // AssayRow raises no change notifications, so the grid shows the new values only
                // after this refresh.
                dgAssays.Items.Refresh();
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            foreach (AssayRow row in rows)
            {
                // Assays are written only here, from the values held in each row.
                row.Assay.PositiveTemp = row.PositiveTemp;
                row.Assay.QualityTemp = row.QualityTemp;
            }
            DialogResult = true;
        }

        /// <summary>
        /// An assay's ranges as edited; the assay is changed on OK only.
        /// </summary>
        private class AssayRow
        {
            public AssayRow(Assay assay)
            {
                Assay = assay;
                PositiveTemp = assay.PositiveTemp;
                QualityTemp = assay.QualityTemp;
            }

            public Assay Assay { get; private set; }

            public string TargetName
            {
                // Shows the name of the assay's detector, not a name stored on the assay.
                get { return Assay.Detector.Name; }
            }

            public string DyeName
            {
                get { return Assay.DyeName; }
            }

            public string PositiveTemp { get; set; }

            public string QualityTemp { get; set; }
        }
    }
}
