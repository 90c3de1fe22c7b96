/*
 * Draws one line per melt well result of the analysis, either intensities or derivatives, over an
 * evenly spaced temperature axis, then fits the view. The caller sets ExperimentViewModel and then
 * calls UpdateView, which clears the previous lines first.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The melt curves of the report, or their derivatives, over the temperature, each in its well
    /// colour.
    /// </summary>
    public partial class ReportMeltGraphControl : UserControl
    {
        public ReportMeltGraphControl()
        {
            this.InitializeComponent();
            Helper.RemoveSysControlsFromGraph(this.plotter);
            this.plotter.Legend.ManageEventsOnPlotterChildrenChanged = false;
            this.plotter.LegendVisible = false;
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        /// <summary>
        /// isFluorescence: the melt curves; otherwise the -dF/dT curves.
        /// </summary>
        public void UpdateView(bool isFluorescence)
        {
            // Clearing first lets repeated calls, such as switching between the two curve kinds,
            // replace the lines rather than stack them.
            Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            Experiment exp = this.ExperimentViewModel.Experiment;
            foreach (MeltWcResult wc in exp.Analysis.Result.MeltResult.AssayResults.SelectMany(x => x.WcResults))
            {
                double[] data = isFluorescence ? wc.Intensities : wc.Derivatives;
                // Results are matched to plate wells by WellIndex, so the omit flag of the plate
                // well can be checked.
                Well well = exp.Plate.Wells.FirstOrDefault(w => w.WellIndex == wc.WellIndex);
                // At least two values are needed, because with one the step below would divide by
                // zero.
                if (data == null || data.Length < 2 || well == null || well.Omit)
                    continue;
                // The values are taken as evenly spaced from StartTemp to EndTemp. For example, 60
                // to 95 with 36 values gives a step of 1, so value i sits at 60 + i.
                double step = (wc.EndTemp - wc.StartTemp) / (data.Length - 1);
                Point[] points = data.Select((y, i) => new Point(wc.StartTemp + step * i, y)).ToArray();
                this.plotter.AddLineGraph(new RawDataSource(points), Helper.GetWellsFromWellViewModel(this.ExperimentViewModel, wc.WellIndex).WellColor, 1);
            }
            // Fitting after all lines are added sizes the view to every curve together.
            this.plotter.FitToView();
        }
    }
}
