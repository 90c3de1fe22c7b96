// Stand-in for the outside DynamicDataDisplay library: the graphs. LineGraph draws its points as a
// polyline, MarkerPointsGraph draws a marker at each point, ElementMarkerPointsGraph places one marker
// element at each point; all map data to screen through the viewport's transform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>Joins a graph to a plotter's viewport and to its data source.</summary>
    internal sealed class GraphLink
    {
        private readonly FrameworkElement _owner;
        private readonly Action _update;
        private IPointDataSource _source;

        internal GraphLink(FrameworkElement owner, Action update)
        {
            _owner = owner;
            _update = update;
        }

        internal Plotter2D Plotter { get; private set; }

        internal IPointDataSource Source
        {
            get { return _source; }
            set
            {
                if (_source != null)
                    _source.DataChanged -= OnChanged;
                _source = value;
                if (_source != null)
                    _source.DataChanged += OnChanged;
                _update();
            }
        }

        internal void Attach(Plotter plotter)
        {
            Plotter = (Plotter2D)plotter;
            Plotter.Viewport.Children.Add(_owner);
            Plotter.Viewport.PropertyChanged += OnViewportChanged;
            _update();
        }

        internal void Detach()
        {
            if (Plotter == null)
                return;
            Plotter.Viewport.PropertyChanged -= OnViewportChanged;
            Plotter.Viewport.Children.Remove(_owner);
            Plotter = null;
        }

        /// <summary>The points on screen, leaving out points that are not numbers.</summary>
        internal List<Point> ScreenPoints()
        {
            List<Point> points = new List<Point>();
            if (Plotter == null || _source == null)
                return points;
            CoordinateTransform transform = Plotter.Viewport.Transform;
            foreach (Point p in _source.GetPoints())
                if (!double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y))
                    points.Add(transform.DataToScreen(p));
            return points;
        }

        internal DataRect? Bounds()
        {
            if (_source == null)
                return null;
            DataRect? bounds = null;
            foreach (Point p in _source.GetPoints())
            {
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                    continue;
                DataRect r = new DataRect(p.X, p.Y, 0, 0);
                bounds = bounds == null ? r : bounds.Value.Union(r);
            }
            return bounds;
        }

        private void OnChanged(object sender, EventArgs e)
        {
            if (_owner.Dispatcher.CheckAccess())
                _update();
            else
                _owner.Dispatcher.BeginInvoke(_update);
        }

        private void OnViewportChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            _update();
        }
    }

    /// <summary>
    /// A graph drawn from the points of its data source (LineGraph, MarkerPointsGraph): drawn again
    /// when the data or the viewport changes.
    /// </summary>
    public abstract class PointGraph : FrameworkElement, IPlotterElement, IDataBounded
    {
        private readonly GraphLink _link;

        protected PointGraph()
        {
            _link = new GraphLink(this, InvalidateVisual);
        }

        public IPointDataSource DataSource
        {
            get { return _link.Source; }
            set { _link.Source = value; }
        }

        public Plotter Plotter { get { return _link.Plotter; } }

        DataRect? IDataBounded.DataBounds { get { return _link.Bounds(); } }

        public void OnPlotterAttached(Plotter plotter) { _link.Attach(plotter); }

        public void OnPlotterDetaching(Plotter plotter) { _link.Detach(); }

        /// <summary>The points on screen, leaving out points that are not numbers.</summary>
        protected List<Point> ScreenPoints()
        {
            return _link.ScreenPoints();
        }
    }

    /// <summary>A line through the points of its data source.</summary>
    public class LineGraph : PointGraph
    {
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke", typeof(Brush), typeof(LineGraph), new FrameworkPropertyMetadata(Brushes.Blue, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            "StrokeThickness", typeof(double), typeof(LineGraph), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

        public LineGraph(IPointDataSource dataSource)
        {
            DataSource = dataSource;
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public Pen LinePen
        {
            get { return new Pen(Stroke, StrokeThickness); }
            set
            {
                Stroke = value.Brush;
                StrokeThickness = value.Thickness;
            }
        }

        /// <summary>The legend text of the line.</summary>
        public Description Description { get; set; }

        /// <summary>The drawing order among the plot's graphs; higher is drawn on top.</summary>
        public int ZIndex
        {
            get { return Panel.GetZIndex(this); }
            set { Panel.SetZIndex(this, value); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            List<Point> points = ScreenPoints();
            if (points.Count < 2)
                return;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], false, false);
                context.PolyLineTo(points.Skip(1).ToList(), true, true);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(Stroke, StrokeThickness), geometry);
        }
    }

    /// <summary>Draws its marker at each point of its data source.</summary>
    public class MarkerPointsGraph : PointGraph
    {
        private PointMarker _marker;

        public MarkerPointsGraph()
        {
        }

        public MarkerPointsGraph(IPointDataSource dataSource)
        {
            DataSource = dataSource;
        }

        public PointMarker Marker
        {
            get { return _marker; }
            set
            {
                _marker = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_marker == null)
                return;
            foreach (Point p in ScreenPoints())
                _marker.Render(dc, p);
        }
    }

    /// <summary>Places an element made by its marker at each point of its data source.</summary>
    public class ElementMarkerPointsGraph : Canvas, IPlotterElement, IDataBounded
    {
        private readonly GraphLink _link;
        private ShapeElementPointMarker _marker;

        public ElementMarkerPointsGraph()
        {
            _link = new GraphLink(this, Update);
        }

        public ElementMarkerPointsGraph(IPointDataSource dataSource)
            : this()
        {
            DataSource = dataSource;
        }

        public IPointDataSource DataSource
        {
            get { return _link.Source; }
            set { _link.Source = value; }
        }

        public ShapeElementPointMarker Marker
        {
            get { return _marker; }
            set
            {
                _marker = value;
                Update();
            }
        }

        public Plotter Plotter { get { return _link.Plotter; } }

        DataRect? IDataBounded.DataBounds { get { return _link.Bounds(); } }

        public void OnPlotterAttached(Plotter plotter) { _link.Attach(plotter); }

        public void OnPlotterDetaching(Plotter plotter) { _link.Detach(); }

        private void Update()
        {
            Children.Clear();
            if (_marker == null)
                return;
            foreach (Point p in _link.ScreenPoints())
            {
                UIElement element = _marker.CreateMarker();
                Children.Add(element);
                _marker.SetPosition(element, p);
            }
        }
    }

    /// <summary>A line and the marker graph over the same points.</summary>
    public class LineAndMarker<T>
    {
        public LineGraph LineGraph { get; set; }

        public T MarkerGraph { get; set; }
    }

    public static class Plotter2DExtensions
    {
        public static LineGraph AddLineGraph(this Plotter2D plotter, IPointDataSource pointSource, Color color)
        {
            return AddLineGraph(plotter, pointSource, color, 1d);
        }

        public static LineGraph AddLineGraph(this Plotter2D plotter, IPointDataSource pointSource, Color color, double thickness)
        {
            return AddLineGraph(plotter, pointSource, color, thickness, null);
        }

        public static LineGraph AddLineGraph(this Plotter2D plotter, IPointDataSource pointSource, Color color, double thickness, string description)
        {
            LineGraph graph = new LineGraph(pointSource)
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
                Description = description == null ? null : new PenDescription(description)
            };
            plotter.Children.Add(graph);
            return graph;
        }

        public static LineAndMarker<MarkerPointsGraph> AddLineGraph(this Plotter2D plotter, IPointDataSource pointSource,
            Pen linePen, PointMarker marker, Description description)
        {
            return AddLineAndMarker(plotter, pointSource, linePen, description, new MarkerPointsGraph(pointSource) { Marker = marker });
        }

        public static LineAndMarker<ElementMarkerPointsGraph> AddLineGraph(this Plotter2D plotter, IPointDataSource pointSource,
            Pen linePen, ShapeElementPointMarker marker, Description description)
        {
            return AddLineAndMarker(plotter, pointSource, linePen, description, new ElementMarkerPointsGraph(pointSource) { Marker = marker });
        }

        /// <summary>Adds a line through the points, then the marker graph over them.</summary>
        private static LineAndMarker<T> AddLineAndMarker<T>(Plotter2D plotter, IPointDataSource pointSource, Pen linePen,
            Description description, T markers) where T : IPlotterElement
        {
            LineGraph line = new LineGraph(pointSource) { LinePen = linePen, Description = description };
            plotter.Children.Add(line);
            plotter.Children.Add(markers);
            return new LineAndMarker<T> { LineGraph = line, MarkerGraph = markers };
        }
    }
}
