// Stand-in for the outside DynamicDataDisplay library: the point markers, drawn (PointMarker) or made as
// elements (ShapeElementPointMarker) at each screen point of a graph.
using System.Windows;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.PointMarkers
{
    /// <summary>A marker drawn at a screen point.</summary>
    public abstract class PointMarker
    {
        protected PointMarker()
        {
            Size = 5;
            Fill = Brushes.Red;
            Pen = new Pen(Brushes.Black, 1);
        }

        public double Size { get; set; }

        public Brush Fill { get; set; }

        public Pen Pen { get; set; }

        public abstract void Render(DrawingContext dc, Point screenPoint);
    }

    public class CirclePointMarker : PointMarker
    {
        public override void Render(DrawingContext dc, Point screenPoint)
        {
            dc.DrawEllipse(Fill, Pen, screenPoint, Size / 2, Size / 2);
        }
    }

    /// <summary>A marker made as an element and placed on the graph's canvas at each screen point.</summary>
    public abstract class ShapeElementPointMarker
    {
        protected ShapeElementPointMarker()
        {
            Size = 5;
            Brush = Brushes.Black;
            Fill = Brushes.Red;
        }

        public double Size { get; set; }

        /// <summary>The outline brush.</summary>
        public Brush Brush { get; set; }

        public Brush Fill { get; set; }

        public string ToolTipText { get; set; }

        public abstract UIElement CreateMarker();

        public abstract void SetPosition(UIElement marker, Point screenPoint);
    }
}
