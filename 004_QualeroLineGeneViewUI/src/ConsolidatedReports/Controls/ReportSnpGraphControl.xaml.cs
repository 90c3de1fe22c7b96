/*
 * Builds one allelic discrimination plot per detector from the SNP well results. Each plot sits in
 * a panel titled with the detector name, and the panels are added to gridPlotters. Panels from an
 * earlier call are removed first, so repeated calls do not add duplicates.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The SNP allelic discrimination plots of the report, one per detector, coloured by genotype.
    /// </summary>
    public partial class ReportSnpGraphControl : UserControl
    {
        public ReportSnpGraphControl()
        {
            this.InitializeComponent();
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public void UpdateView()
        {
            this.gridPlotters.Children.Clear();
            Experiment exp = this.ExperimentViewModel.Experiment;
            // Groups the well results by DetectorName, so each plot holds only the wells of one
            // detector.
            foreach (IGrouping<string, SnpWdResult> detector in exp.Analysis.Result.SnpResult.WdResults.GroupBy(x => x.DetectorName))
            {
                // Each plotter is created here in code, so it gets the same cleanup and hidden
                // legend that the other report graphs get in their constructors.
                ChartPlotter plotter = new ChartPlotter();
                Helper.RemoveSysControlsFromGraph(plotter);
                plotter.LegendVisible = false;
                // The shared drawing routine of the analysis page is used, so the markers and
                // genotype colours match that page.
                AnalysisSNPControl.DrawSnpResults(plotter, detector);
                plotter.FitToView();
                DockPanel panel = new DockPanel();
                TextBlock title = new TextBlock { Text = detector.Key, FontWeight = FontWeights.Bold };
                // The title docks at the top, and the plotter, added last, fills the rest of the
                // panel.
                DockPanel.SetDock(title, Dock.Top);
                panel.Children.Add(title);
                panel.Children.Add(plotter);
                this.gridPlotters.Children.Add(panel);
            }
        }
    }
}
