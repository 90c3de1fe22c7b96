/*
 * Binds the RQ result's rows to dgRqResult. Whenever the grid's selection changes, it raises
 * ReslutSelectChanged with the whole current selection, not only the change. Setting RqResult also
 * shows or hides the ΔCt columns for the result's algorithm; null empties the grid and hides them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Events;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The relative quantification results, one row per sample and target; the selected rows are
    /// reported so the chart can show just them.
    /// </summary>
    public partial class RqAnalysisResultTableControl : UserControl
    {
        private RqResultViewModel rqResult;

        public RqAnalysisResultTableControl()
        {
            this.InitializeComponent();
        }

        public event EventHandler<SelectedEventArgs<RqAnalysisResultTableViewModel>> ReslutSelectChanged;

        public RqResultViewModel RqResult
        {
            get { return this.rqResult; }
            set
            {
                this.rqResult = value;
                ShowAlgorithmColumns(value, this.colDeltaCtMean, this.colDeltaCtSD, this.colDeltaDeltaCt);
                this.dgRqResult.ItemsSource = value == null ? null : value.Results;
            }
        }

        /// <summary>
        /// The ΔCt columns are shown for the ΔΔCt method only.
        /// </summary>
        internal static void ShowAlgorithmColumns(RqResultViewModel result, params Microsoft.Windows.Controls.DataGridColumn[] deltaCtColumns)
        {
            // A null result hides the columns just as any algorithm other than ΔΔCt does.
            Visibility visibility = result != null && result.Algorithm == RqAnalysisAlgorithm.DeltaDeltaCt ? Visibility.Visible : Visibility.Collapsed;
            foreach (Microsoft.Windows.Controls.DataGridColumn column in deltaCtColumns)
                column.Visibility = visibility;
        }

        private void dgRqResult_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The event carries a new list of every selected row of the result type; with nothing
            // selected the list is empty, not null.
            if (this.ReslutSelectChanged != null)
                this.ReslutSelectChanged(this, new SelectedEventArgs<RqAnalysisResultTableViewModel>(
                    this.dgRqResult.SelectedItems.OfType<RqAnalysisResultTableViewModel>().ToList()));
        }
    }
}
