/*
 * A DynamicDataDisplay point marker that draws each data point as a bar: a rectangle in a canvas
 * reaching from the point to the y = 0 line. Its width is ChartWidth data units converted to
 * pixels through the plotter's viewport transform. SetPosition computes a point's height, stores
 * it in RectangleHeight, then calls SetMarkerProperties to size the rectangle. The marker must
 * keep that order, because the height is shared state rather than a parameter. Dispose clears the
 * plotter, after which Transform throws.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Microsoft.Research.DynamicDataDisplay.Common;
using Microsoft.Research.DynamicDataDisplay.Common.Auxiliary;

namespace Qualero.LineGene.View.UI.Controls
{
    public class D3BarChartMarker : ShapeElementPointMarker, IDisposable
    {
        public Plotter2D Plotter { get; private set; }


        private double _chartWidth = 1;
        public double ChartWidth { get { return _chartWidth; } set { _chartWidth = value; } }

        /// <summary>
        /// Absolute bar height in pixels from the latest SetPosition; before any call it is 5.
        /// </summary>
        double RectangleHeight=5;
        public D3BarChartMarker(Plotter2D p)
        {
            this.Plotter = p;
        }


        protected CoordinateTransform Transform
        {
            get
            {
                return Plotter.Viewport.Transform;
            }
        }
        public override UIElement CreateMarker()
        {
            var can= new Canvas();
            var rec=new Rectangle();
            

            can.Children.Add(rec);
            SetMarkerProperties(can);
            return can;
        }

        /// <summary>
        /// Expects a canvas from CreateMarker, sizes its first Rectangle child and gives the canvas
        /// the same size.
        /// </summary>
        public void SetMarkerProperties(UIElement marker)
        {

            var can= (Canvas)marker;
            Rectangle reCtangle=null;
            foreach (var child in can.Children)
            {
                if (child is Rectangle)
                {
                    reCtangle = child as Rectangle;
                    break;
                }
            }
            reCtangle.Width = this.getChartScreenWidth();
            // A point on the axis has height 0 and still gets a 2-pixel bar.
            reCtangle.Height = RectangleHeight > 0 ? RectangleHeight : 2;
            reCtangle.Stroke = this.Brush;
            reCtangle.Fill = this.Fill;

            can.Width = reCtangle.Width;
            can.Height = reCtangle.Height;

            if (!string.IsNullOrEmpty(this.ToolTipText))
            {
                ToolTip tooltip = new ToolTip();
                tooltip.Content = ToolTipText;
                reCtangle.ToolTip = tooltip;        // manually creating tooltip gives much more control
            }
        }
 
 

        /// <summary>
        /// Pixel width of ChartWidth data units: screen X of (ChartWidth, 0) minus screen X of (0,
        /// 0); with ChartWidth 1 and 40 pixels per x unit it returns 40.
        /// </summary>
        protected double getChartScreenWidth()
        {
            //两个相减得实际宽度
            return (new Point(ChartWidth, 0)).DataToScreen(Transform).X - (new Point(0, 0)).DataToScreen(Transform).X;
        }

        /// <summary>
        ///  dataheight=1
        /// </summary>
        protected double get1DataHeight()
        {
            //转换1个data之后得屏幕值
            return (new Point(0, 0)).DataToScreen(Transform).Y - (new Point(0, 1)).DataToScreen(Transform).Y;
        }

        /// <summary>
        /// Pixel distance from the point down to y = 0 at the same x, positive when the point is
        /// above the axis because screen Y grows downward; a point at screen Y 100 with the axis at
        /// 300 gives 200.
        /// </summary>
        protected double getChartScreenHeight(Point screenPoint)
        {
            var dataPoint = screenPoint.ScreenToData(Transform);
            var yDataPoint = new Point(dataPoint.X, 0);
            var y200Point = yDataPoint.DataToScreen(Transform).Y; //计算screenpoint的X值，获取0值对应的点
            return y200Point-screenPoint.Y;
        }

        public override void SetPosition(UIElement marker, System.Windows.Point screenPoint)
        {
            var height =this.getChartScreenHeight(screenPoint);
            RectangleHeight = Math.Abs(height);
            SetMarkerProperties(marker);
            // Positive height puts the top at the point, reaching down to the axis; negative
            // height puts the top at the axis (Y + height), reaching down to the point. The left
            // edge sits at the point's X, so the bar extends to its right.
            var top = height > 0 ? screenPoint.Y : screenPoint.Y + height;
            Canvas.SetLeft(marker, screenPoint.X);
            Canvas.SetTop(marker, top);
        }
        public virtual void Dispose()
        {
            this.Plotter = null;
        }

    }
}
