using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The HRM curves of the report: normalized, or the difference to the reference well, over
    /// the temperature; a well with a genotype takes its genotype colour, others their well colour.
    /// </summary>
    public partial class ReportHRMGraphControl : UserControl
    {
        public ReportHRMGraphControl()
        {
            this.InitializeComponent();
            Helper.RemoveSysControlsFromGraph(this.plotter);
            this.plotter.Legend.ManageEventsOnPlotterChildrenChanged = false;
            this.plotter.LegendVisible = false;
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        /// <summary>
        /// isAligned: the normalized curves; otherwise the difference curves.
        /// </summary>
        public void UpdateView(bool isAligned)
        {
            Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            Experiment exp = this.ExperimentViewModel.Experiment;
            foreach (HRMWcResult wc in exp.Analysis.Result.HRMResult.AssayResults.SelectMany(x => x.HRMWcResults))
            {
                double[] data = isAligned ? wc.AlignedData : wc.DifferenceData;
                if (data == null || wc.TempData == null)
                    continue;
                Point[] points = wc.TempData.Zip(data, (x, y) => new Point(x, y)).ToArray();
                Color color = wc.Genotype == SnpGenotype.None
                    ? Helper.GetWellsFromWellViewModel(this.ExperimentViewModel, wc.WellIndex).WellColor
                    : AnalysisSNPControl.GetGenotypeColor(wc.Genotype);
                this.plotter.AddLineGraph(new RawDataSource(points), color, 1);
            }
            this.plotter.FitToView();
        }
    }
}
