/*
 * Keeps the chart's state in two parallel lists, contexts and rows, which Draw fills together so
 * that index i of one matches index i of the other. Draw removes the previous bars, sorts the
 * results into groups and builds one context per row. Show then numbers the visible contexts,
 * which the axis's tick and label providers read through the shared contexts list. It also
 * stretches a transparent frame line so that fitting covers every bar slot. Show reads rows by
 * index, so it needs a Draw first to have anything to show.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts.Axes;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;
using Qualero.LineGene.View.UI.Controls.D3Graph;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The relative quantification bar chart on a plotter: one bar per result row, grouped by
    /// target (or by sample for a single-target plot), the groups named under the axis.
    /// </summary>
    internal class RelativeBarChart
    {
        private readonly ChartPlotter plotter;
        /// <summary>
        /// The same list object is handed to the axis providers in the constructor, so they see
        /// each Draw's contexts without being rebuilt.
        /// </summary>
        private readonly List<RqBarChartContext> contexts = new List<RqBarChartContext>();
        private readonly List<RqAnalysisResultTableViewModel> rows = new List<RqAnalysisResultTableViewModel>();
        /// <summary>
        /// Two points on y = 0 that span the visible bars; drawn transparent, they only set the
        /// range FitToView fits.
        /// </summary>
        private readonly ObservableCollection<Point> frame = new ObservableCollection<Point>();
        private readonly HorizontalIntegerAxis axis = new HorizontalIntegerAxis();
        private readonly LineGraph frameLine;

        public RelativeBarChart(ChartPlotter plotter)
        {
            this.plotter = plotter;
            this.axis.TicksProvider = new RelativeXAxisTicksProvider(this.contexts);
            this.axis.LabelProvider = new RelativeXAxisLabelProvider(this.contexts);
            // Replaces the plotter's horizontal axis with one whose ticks and labels come from the
            // contexts.
            plotter.HorizontalAxis = this.axis;
            this.frameLine = plotter.AddLineGraph(new EnumerableDataSource<Point>(this.frame), Colors.Transparent);
        }

        /// <summary>
        /// Draws the rows; with log the bars show the logarithm of the RQ.
        /// </summary>
        public void Draw(IEnumerable<RqAnalysisResultTableViewModel> results, RqPlotType plotType, bool log)
        {
            // Removes the previous bars and curves but keeps the frame line, which is created once
            // in the constructor and reused by every Draw.
            foreach (IPlotterElement element in this.plotter.Children.Where(x => x is ElementMarkerPointsGraph || (x is LineGraph && x != this.frameLine)).ToArray())
                this.plotter.Children.Remove(element);
            this.contexts.Clear();
            this.rows.Clear();
            RelativeGraphHelper helper = new RelativeGraphHelper(this.plotter) { PlotType = plotType };
            // For a single-detector plot the groups are samples and the members of a group are
            // targets; otherwise the groups are targets and the members samples. For example, rows
            // (S1,A), (S2,A), (S1,B) in a multi-target plot sort as A: S1, S2 and then B: S1.
            Func<RqAnalysisResultTableViewModel, string> group = plotType == RqPlotType.SingleDetector ? (Func<RqAnalysisResultTableViewModel, string>)(x => x.SampleId) : (x => x.DetectorName);
            Func<RqAnalysisResultTableViewModel, string> member = plotType == RqPlotType.SingleDetector ? (Func<RqAnalysisResultTableViewModel, string>)(x => x.DetectorName) : (x => x.SampleId);
            // Sample ids in order of first appearance, so a sample gets the same table colour in
            // every group.
            List<string> sampleIds = results.Select(x => x.SampleId).Distinct().ToList();
            foreach (RqAnalysisResultTableViewModel row in results.OrderBy(group).ThenBy(member))
            {
                RelativeQuanResult shown = row.RqResult;
                if (log)
                {
                    // Values below 1e-6, including zero and negatives, are raised to 1e-6 before
                    // Log10, so they draw as -6 and do not fail; an RQ of 0.01 shows as -2 and one
                    // of 100 as 2.
                    shown = new RelativeQuanResult
                    {
                        Sample = row.RqResult.Sample,
                        Detector = row.RqResult.Detector,
                        Avg = Math.Log10(Math.Max(row.RqResult.Avg, 1e-6)),
                        Max = Math.Log10(Math.Max(row.RqResult.Max, 1e-6)),
                        Min = Math.Log10(Math.Max(row.RqResult.Min, 1e-6)),
                    };
                }
                // The last argument is the row's place in sorted order, counted before the context
                // is added, so it runs 0, 1, 2 and so on.
                RqBarChartContext context = new RqBarChartContext(helper, row.SdResult, shown, this.contexts.Count);
                // A back colour with alpha 0 counts as unset. The table index wraps, so with n
                // table colours the (n+1)th distinct sample reuses the first colour.
                if (row.RqResult.Sample.RenderSetting == null || row.RqResult.Sample.RenderSetting.BackColor.A == 0)
                {
                    // A sample without a colour of its own takes one from the sample colour table.
                    System.Drawing.Color color = ColorTables.SampleColors[sampleIds.IndexOf(row.SampleId) % ColorTables.SampleColors.Length];
                    context.MarkerFill = new SolidColorBrush(color.DrawingColor2MediaColor());
                }
                this.contexts.Add(context);
                // Adding the row in the same step as its context keeps both lists index-aligned,
                // which Show relies on.
                this.rows.Add(row);
            }
            this.Show(x => true);
        }

        /// <summary>
        /// Shows the bars of the rows the filter passes, side by side in their order.
        /// </summary>
        public void Show(Func<RqAnalysisResultTableViewModel, bool> filter)
        {
            int index = 0;
            for (int i = 0; i < this.contexts.Count; i++)
            {
                bool visible = filter(this.rows[i]);
                this.contexts[i].IsVisible = visible;
                if (visible)
                    this.contexts[i].DisplayIndex = index++;
            }
            this.frame.Clear();
            this.frame.Add(new Point(0, 0));
            // The frame spans 2 units per visible bar, so 3 bars give x from 0 to 6; with no bar
            // visible it still spans 0 to 1, so the fit has a non-empty width.
            this.frame.Add(new Point(Math.Max(2 * index, 1), 0));
            // Ticks are refreshed before fitting, since the providers read the display indexes
            // that were just changed.
            this.axis.UpdateTicks();
            this.plotter.FitToView();
        }
    }
}
