/*
 * Builds the report's amplification plot from the experiment's analysed data. UpdateView clears
 * the plotter, then for each assay used on the plate draws one line per non-omitted well that has
 * a task for that assay, followed by that assay's threshold line. ExperimentViewModel must be set
 * before UpdateView is called, because it supplies the experiment and each well's colour. Curve
 * values and thresholds both go through CurveAnalysisControl.ToDisplay with the same log flag, so
 * they share one scale.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Algorithms;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    /// <summary>
    /// The amplification curves of the report: every analysed well and target in its well colour,
    /// with the threshold of each target, on a linear or a log scale.
    /// </summary>
    public partial class ReportAmplificationCurveControl : UserControl
    {
        public ReportAmplificationCurveControl()
        {
            this.InitializeComponent();
            Helper.RemoveSysControlsFromGraph(this.plotter);
            // The legend is hidden and stops following the plotter's children, which change on
            // each UpdateView.
            this.plotter.Legend.ManageEventsOnPlotterChildrenChanged = false;
            this.plotter.LegendVisible = false;
        }

        public ExperimentViewModel ExperimentViewModel { get; set; }

        public void UpdateView(AmpCurveSettingViewModel setting)
        {
            // A null setting draws on the linear scale.
            bool log = setting != null && setting.GraphType == AmpGraphType.Log;
            // Clearing first lets each call replace the previous drawing instead of adding to it.
            Helper.RemoveLineAndPointsFromGrahp(this.plotter);
            Experiment exp = this.ExperimentViewModel.Experiment;
            // Not reset per assay: a threshold line spans to the longest curve drawn so far, from
            // this assay or an earlier one.
            int cycles = 0;
            foreach (Assay assay in exp.GetPlateUsedAssays())
            {
                foreach (Well well in exp.Plate.Wells.Where(w => !w.Omit && w.Tasks.Any(t => t.AssayTasks.Any(a => a.Assay == assay))))
                {
                    double[] data = exp.Analysis.CtData.GetIntensities(assay.ChannelIndex, well.WellIndex);
                    // A well without intensities for this channel draws nothing and does not count
                    // toward cycles.
                    if (data == null)
                        continue;
                    cycles = Math.Max(cycles, data.Length);
                    // Cycles are numbered from 1: index 0 of the data is drawn at x = 1, and index
                    // 9 at x = 10.
                    Point[] points = data.Select((y, i) => new Point(i + 1, CurveAnalysisControl.ToDisplay(y, log))).ToArray();
                    Color color = Helper.GetWellsFromWellViewModel(this.ExperimentViewModel, well.WellIndex).WellColor;
                    this.plotter.AddLineGraph(new RawDataSource(points), color, 1);
                }
                CtAssayAnalysisSetting ct = exp.Analysis.Setting.CtSetting.AssaySettings.Find(assay, exp.Properties.ExperimentType);
                // The threshold is drawn only when the assay has a positive threshold and some
                // curve has already set cycles.
                if (ct != null && ct.Threshold > 0 && cycles > 0)
                {
                    Color color = assay.RenderSetting != null ? assay.RenderSetting.BackColor.DrawingColor2MediaColor() : Colors.Red;
                    double threshold = CurveAnalysisControl.ToDisplay(ct.Threshold, log);
                    // A horizontal line at the threshold runs from cycle 1 to cycles, in the
                    // assay's back colour, or in red when the assay has no render setting.
                    this.plotter.AddLineGraph(new RawDataSource(new Point(1, threshold), new Point(cycles, threshold)), color, 1);
                }
            }
            // The view is fitted once all curves and threshold lines have been added.
            this.plotter.FitToView();
        }
    }
}
