using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Commons.Util;
using Qualero.LineGene.View.Models;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The plotter of a relative quantification bar chart and how its bars are grouped and filled.
    /// </summary>
    public class RelativeGraphHelper
    {
        public RelativeGraphHelper(ChartPlotter plotter)
        {
            Plotter = plotter;
        }

        public ChartPlotter Plotter { get; private set; }

        /// <summary>
        /// SingleDetector groups the bars by sample, the others by detector.
        /// </summary>
        public RqPlotType PlotType { get; set; }

        /// <summary>
        /// A bar has the colour of its sample.
        /// </summary>
        public Brush CreateBarChartBackgroundBrush(RelativeQuanResult rqResult)
        {
            return new SolidColorBrush(rqResult.Sample.RenderSetting.BackColor.DrawingColor2MediaColor());
        }
    }
}
