/*
 * Draws the relative quantification results of the experiment as bars through the shared
 * RelativeBarChart. The plot type and log axis come from the curve setting the caller passes.
 */
using System.Windows.Controls;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The relative quantification bar chart of the report.
    /// </summary>
    public partial class ReportRelativeControl : UserControl
    {
        private readonly RelativeBarChart chart;

        public ReportRelativeControl()
        {
            this.InitializeComponent();
            Helper.RemoveSysControlsFromGraph(this.plotter);
            this.plotter.LegendVisible = false;
            // The chart is created after InitializeComponent so that the plotter it draws into
            // already exists.
            this.chart = new RelativeBarChart(this.plotter);
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public void UpdateView(RqCurveSettingViewModel setting)
        {
            // With no setting the plot is Log type on a linear axis, because log stays false.
            // Otherwise both choices follow the setting.
            RqPlotType plotType = setting == null ? RqPlotType.Log : setting.PlotType;
            bool log = setting != null && setting.GraphType == RqGraphType.Log;
            // A new RqResultViewModel is built from the experiment on each call, so the bars
            // always match its current results.
            this.chart.Draw(new RqResultViewModel(this.ExperimentViewModel.Experiment).Results, plotType, log);
        }
    }
}
