using Microsoft.Research.DynamicDataDisplay;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The bar of one relative quantification result (a detector in a sample), its tooltip
    /// naming them with the mean RQ.
    /// </summary>
    public class RelativeResultBarChartMaker : D3BarChartMarker
    {
        public RelativeResultBarChartMaker(ChartPlotter plotter, RelativeQuanResult result)
            : base(plotter)
        {
            Result = result;
            ToolTipText = string.Format("{0} / {1}: {2:0.###}", result.Sample.SampleId, result.Detector.Name, result.Avg);
        }

        public RelativeQuanResult Result { get; private set; }
    }
}
