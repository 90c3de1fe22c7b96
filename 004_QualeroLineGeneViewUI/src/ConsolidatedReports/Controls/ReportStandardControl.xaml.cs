/*
 * Draws the standard curves of the experiment into the plotter using the drawing routine of the
 * analysis page, then fits the view.
 */
using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The standard curves of the report with their equations.
    /// </summary>
    public partial class ReportStandardControl : UserControl
    {
        public ReportStandardControl()
        {
            this.InitializeComponent();
            Helper.RemoveSysControlsFromGraph(this.plotter);
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public void UpdateView()
        {
            // Clearing first makes repeated calls replace the curves instead of adding more.
            Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            AnalysisStandardControl.DrawStandardCurves(this.plotter, this.ExperimentViewModel.Experiment);
            this.plotter.FitToView();
        }
    }
}
