/*
 * Draws one relative-quantification result as a single bar marker on a shared plotter. The
 * constructor fills a one-point collection from DisplayIndex, wraps it in a data source and adds a
 * line graph with a transparent zero-width pen, so only the bar marker is visible. DisplayIndex,
 * IsVisible and MarkerFill then change the plotted point, its visibility and the bar color.
 */
using Microsoft.Research.DynamicDataDisplay;
using System.Windows.Media;
using Qualero.LineGene.Services;
using Qualero.LineGene.Models;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Qualero.LineGene.View.UI.Controls;
using Qualero.LineGene.View.Models;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// RqBarForDetector
    /// </summary>
    public class RqBarChartContext
    {
        readonly ObservableCollection<Point> Points;
        readonly LineAndMarker<ElementMarkerPointsGraph> LineAndMarker;
        readonly RelativeGraphHelper Helper;

        /// <summary>
        /// 对一个Detector生成的RQ条图
        /// </summary>
        public readonly RqSdResult SdResult;
        public readonly RelativeQuanResult RqResult;


        int _displayIndex = 0;
        /// <summary>
        /// 显示的位置;默认为0
        /// </summary>
        public int DisplayIndex
        {
            get { return _displayIndex; }
            set
            {
                _displayIndex = value;
                Points.Clear();
                // Each set replaces the single point. Bars sit two units apart with a half-unit
                // offset, e.g. index 3 gives x = 6.5, and the bar height is RqResult.Avg.
                Points.Add(new Point(_displayIndex * 2 + 0.5d, RqResult.Avg));
            }
        }

        public bool IsVisible
        {
            get { return LineAndMarker.LineGraph.Visibility == System.Windows.Visibility.Visible; }
            set 
            {
                // False maps to Collapsed rather than Hidden, and the line and marker graphs are
                // toggled together.
                var v = value == true ? Visibility.Visible : Visibility.Collapsed;
                LineAndMarker.LineGraph.Visibility = v;
                LineAndMarker.MarkerGraph.Visibility = v;
            }
        }

        public Brush MarkerFill
        {
            // Relies on the marker being the RelativeResultBarChartMaker assigned in the
            // constructor.
            get { return (LineAndMarker.MarkerGraph.Marker as RelativeResultBarChartMaker).Fill; }
            set { (LineAndMarker.MarkerGraph.Marker as RelativeResultBarChartMaker).Fill = value; }
        }

        public RqBarChartContext(RelativeGraphHelper helper, RqSdResult sdResult, RelativeQuanResult rqResult, int displayIndex)
        {
            this.Helper = helper;
            this.SdResult = sdResult;
            this.RqResult = rqResult;
            // Points must exist before DisplayIndex is assigned, because its setter clears and
            // refills the collection.
            this.Points = new ObservableCollection<Point>();
            this.DisplayIndex = displayIndex;

            var source = new EnumerableDataSource<Point>(Points);
            source.SetXMapping(p => p.X);
            source.SetYMapping(p => p.Y);
            var marker = new RelativeResultBarChartMaker(Helper.Plotter, rqResult)
            {
                Fill = helper.CreateBarChartBackgroundBrush(rqResult),
                Brush = Brushes.Transparent
            };

            var pen = new Pen(Brushes.Transparent, 0.0d);
            LineAndMarker = Helper.Plotter.AddLineGraph(source, pen, marker, null);

        }

        /// <summary>
        /// Label for the bar's group: the sample ID in single-detector plots, the detector name
        /// otherwise.
        /// </summary>
        public string GroupName
        {
            get {
                if (Helper.PlotType == RqPlotType.SingleDetector)
                    return RqResult.Sample.SampleId;
                else
                    return RqResult.Detector.Name;
            }
        }

    }
}
