/*
 * Shows the analysis-page relative quantification bar chart. Setting RqResult draws every bar,
 * using the plot type and graph type chosen in two combo boxes. ShowHiddenBarChart then limits
 * which bars are visible by result row, without redrawing. The plotter's zoom events are passed on
 * as this control's own events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The relative quantification bar chart of the analysis page.
    /// </summary>
    public partial class AnalysisRelativeControl : UserControl, IDisposable
    {
        private readonly RelativeBarChart chart;
        private RqResultViewModel rqResult;
        /// <summary>
        /// A null list means every bar is shown.
        /// </summary>
        private IList<RqAnalysisResultTableViewModel> shownRows;

        public AnalysisRelativeControl()
        {
            this.InitializeComponent();
            this.plotter.LegendVisible = false;
            this.chart = new RelativeBarChart(this.plotter);
            // Zoom events from the plotter are re-raised with this control as the sender.
            this.plotter.OnZoomIn += (s, e) => this.Raise(this.OnZoomIn);
            this.plotter.OnZoomOut += (s, e) => this.Raise(this.OnZoomOut);
        }

        public event EventHandler<EventArgs> OnZoomIn;

        public event EventHandler<EventArgs> OnZoomOut;

        /// <summary>
        /// The results drawn; setting them draws every bar.
        /// </summary>
        public RqResultViewModel RqResult
        {
            get { return this.rqResult; }
            set
            {
                this.rqResult = value;
                // A filter set for the previous results is dropped, because its rows belong to
                // those results.
                this.shownRows = null;
                this.draw();
            }
        }

        /// <summary>
        /// Shows only the bars of these rows; none or an empty list shows them all.
        /// </summary>
        public void ShowHiddenBarChart(IList<RqAnalysisResultTableViewModel> rows)
        {
            this.shownRows = rows;
            // Only the visibility of the bars changes; the chart is not drawn again.
            this.chart.Show(this.isShown);
        }

        public void Dispose()
        {
            this.plotter.Children.Clear();
        }

        private bool isShown(RqAnalysisResultTableViewModel row)
        {
            // Contains uses the list's own equality, so the same row objects as in the results
            // must be passed.
            return this.shownRows == null || this.shownRows.Count == 0 || this.shownRows.Contains(row);
        }

        private void draw()
        {
            // A selection change can arrive while InitializeComponent loads the combo boxes,
            // before the chart or results exist.
            if (this.chart == null || this.rqResult == null)
                return;
            // Index 1 selects the single-detector plot and any other index selects Log. A graph
            // type index of 1 turns on the log axis.
            RqPlotType plotType = this.cmbPlotType.SelectedIndex == 1 ? RqPlotType.SingleDetector : RqPlotType.Log;
            this.chart.Draw(this.rqResult.Results, plotType, this.cmbGraphType.SelectedIndex == 1);
            // Applying the filter again after drawing keeps the chosen rows when the plot type
            // changes.
            this.chart.Show(this.isShown);
        }

        private void cmbPlotType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.draw();
        }

        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
