using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The curves of a fluorescence plot, one per well and target (CurveAnalysisControl,
    /// RunningFlrControl): each in the colour that the display type chooses, the curve under the
    /// mouse drawn thicker with its tool tip, shown where a filter passes.
    /// </summary>
    internal class FlrCurveList
    {
        private readonly Plotter2D plotter;
        private readonly Func<FlrGraphModel, MouseEventArgs, string> toolTip;
        private readonly List<FlrGraphModel> models = new List<FlrGraphModel>();
        private GraphColorDisplayType graphColorDisplayType = GraphColorDisplayType.WellColor;

        /// <param name="toolTip">The tool tip of the curve that the mouse enters; null leaves the
        /// curve's tool tip as it is.</param>
        public FlrCurveList(Plotter2D plotter, Func<FlrGraphModel, MouseEventArgs, string> toolTip)
        {
            this.plotter = plotter;
            this.toolTip = toolTip;
        }

        public List<FlrGraphModel> Models
        {
            get { return this.models; }
        }

        public GraphColorDisplayType GraphColorDisplayType
        {
            get { return this.graphColorDisplayType; }
            set
            {
                this.graphColorDisplayType = value;
                foreach (FlrGraphModel model in this.models)
                    model.GraphColorDisplayType = value;
            }
        }

        /// <summary>
        /// Draws the curve of a target in a well, in the well's colour.
        /// </summary>
        public FlrGraphModel Add(IPointDataSource source, WellViewModel well, Assay assay)
        {
            LineGraph graph = this.plotter.AddLineGraph(source, well.WellColor, 1);
            graph.MouseEnter += this.graph_MouseEnter;
            FlrGraphModel model = new FlrGraphModel { LineGraph = graph, WellInfo = well, Assay = assay, Tag = 0 };
            model.GraphColorDisplayType = this.graphColorDisplayType;
            this.models.Add(model);
            return model;
        }

        /// <summary>
        /// Removes every curve from the plot.
        /// </summary>
        public void Clear()
        {
            foreach (FlrGraphModel model in this.models)
            {
                model.LineGraph.MouseEnter -= this.graph_MouseEnter;
                this.plotter.Children.Remove(model.LineGraph);
            }
            this.models.Clear();
        }

        /// <summary>
        /// Shows the curves the filter passes and hides the others.
        /// </summary>
        public void ApplyFilter(Func<FlrGraphModel, bool> filter)
        {
            foreach (FlrGraphModel model in this.models)
                model.LineGraph.Visibility = filter(model) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void graph_MouseEnter(object sender, MouseEventArgs e)
        {
            LineGraph graph = (LineGraph)sender;
            FlrGraphModel model = this.models.FirstOrDefault(m => m.LineGraph == graph);
            if (model == null)
                return;
            foreach (FlrGraphModel other in this.models)
                other.LineGraph.StrokeThickness = other == model ? 3 : 1;
            string text = this.toolTip(model, e);
            if (text != null)
                graph.ToolTip = text;
        }
    }
}
