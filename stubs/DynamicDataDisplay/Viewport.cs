// Stand-in for the outside DynamicDataDisplay library: the data rectangle, the transform between data
// and screen coordinates, and the viewport panel that shows the visible part of the data.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>A rectangle in data coordinates: Y grows upwards, so Top is the largest Y.</summary>
    public struct DataRect
    {
        public DataRect(double xMin, double yMin, double width, double height)
            : this()
        {
            XMin = xMin;
            YMin = yMin;
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
        }

        public DataRect(Rect rect)
            : this(rect.X, rect.Y, rect.Width, rect.Height)
        {
        }

        public double XMin { get; private set; }
        public double YMin { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double XMax { get { return XMin + Width; } }
        public double YMax { get { return YMin + Height; } }
        public double Left { get { return XMin; } }
        public double Right { get { return XMax; } }
        public double Top { get { return YMax; } }
        public double Bottom { get { return YMin; } }
        public Size Size { get { return new Size(Width, Height); } }

        public static DataRect FromPoints(double x1, double y1, double x2, double y2)
        {
            return new DataRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        public DataRect Union(DataRect other)
        {
            return FromPoints(Math.Min(XMin, other.XMin), Math.Min(YMin, other.YMin), Math.Max(XMax, other.XMax), Math.Max(YMax, other.YMax));
        }

        public Rect ToRect()
        {
            return new Rect(XMin, YMin, Width, Height);
        }

    }

    /// <summary>Maps data coordinates to the viewport's screen coordinates and back.</summary>
    public sealed class CoordinateTransform
    {
        private readonly DataRect _visible;
        private readonly Rect _screen;

        public CoordinateTransform(DataRect visible, Rect screen)
        {
            _visible = visible;
            _screen = screen;
        }

        public Point DataToScreen(Point data)
        {
            double x = _screen.Left + (data.X - _visible.XMin) / Span(_visible.Width) * _screen.Width;
            double y = _screen.Top + (_visible.YMax - data.Y) / Span(_visible.Height) * _screen.Height;
            return new Point(x, y);
        }

        public Point ScreenToData(Point screen)
        {
            double x = _visible.XMin + (screen.X - _screen.Left) / Span(_screen.Width) * _visible.Width;
            double y = _visible.YMax - (screen.Y - _screen.Top) / Span(_screen.Height) * _visible.Height;
            return new Point(x, y);
        }

        /// <summary>The viewport coordinates of a screen point; this plotter applies no data transform,
        /// so they are the data coordinates.</summary>
        public Point ScreenToViewport(Point screen)
        {
            return ScreenToData(screen);
        }

        private static double Span(double length)
        {
            return length > 0 ? length : 1;
        }
    }

    public class ExtendedPropertyChangedEventArgs : EventArgs
    {
        public ExtendedPropertyChangedEventArgs(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }
    }

    /// <summary>
    /// The plot area. It holds the graphs, each stretched over it, and the ViewportUIContainers, each
    /// placed with its top left corner at its data Position.
    /// </summary>
    public class Viewport2D : Panel
    {
        private DataRect _visible = new DataRect(0, 0, 1, 1);
        private readonly List<ViewportRestrictionBase> _restrictions = new List<ViewportRestrictionBase>();

        public Viewport2D(Plotter2D plotter)
        {
            Plotter = plotter;
            Background = Brushes.Transparent;
            ClipToBounds = true;
            SizeChanged += (s, e) => OnPropertyChanged("Transform");
        }

        public Plotter2D Plotter { get; private set; }

        /// <summary>Raised with "Visible" when the visible rectangle changes and with "Transform"
        /// when the viewport is resized.</summary>
        public event EventHandler<ExtendedPropertyChangedEventArgs> PropertyChanged;

        /// <summary>The restrictions that every new visible rectangle passes through, in order.</summary>
        public IList<ViewportRestrictionBase> Restrictions { get { return _restrictions; } }

        public DataRect Visible
        {
            get { return _visible; }
            set
            {
                Rect rect = value.ToRect();
                foreach (ViewportRestrictionBase restriction in _restrictions.ToArray())
                    rect = restriction.Apply(_visible.ToRect(), rect, this);
                _visible = new DataRect(rect);
                InvalidateArrange();
                OnPropertyChanged("Visible");
            }
        }

        public CoordinateTransform Transform
        {
            get { return new CoordinateTransform(_visible, new Rect(0, 0, ActualWidth, ActualHeight)); }
        }

        /// <summary>Shrinks (factor below 1) or grows the visible rectangle around a data point.</summary>
        public void Zoom(Point center, double factorX, double factorY)
        {
            DataRect v = _visible;
            Visible = new DataRect(center.X - (center.X - v.XMin) * factorX, center.Y - (center.Y - v.YMin) * factorY,
                v.Width * factorX, v.Height * factorY);
        }

        /// <summary>Moves the visible rectangle by a data offset.</summary>
        public void Pan(double dx, double dy)
        {
            DataRect v = _visible;
            Visible = new DataRect(v.XMin + dx, v.YMin + dy, v.Width, v.Height);
        }

        protected virtual void OnPropertyChanged(string name)
        {
            EventHandler<ExtendedPropertyChangedEventArgs> handler = PropertyChanged;
            if (handler != null)
                handler(this, new ExtendedPropertyChangedEventArgs(name));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            foreach (UIElement child in InternalChildren)
                child.Measure(child is ViewportUIContainer ? infinite : availableSize);
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            CoordinateTransform transform = new CoordinateTransform(_visible, new Rect(finalSize));
            foreach (UIElement child in InternalChildren)
            {
                ViewportUIContainer container = child as ViewportUIContainer;
                if (container == null)
                    child.Arrange(new Rect(finalSize));
                else
                {
                    Point at = transform.DataToScreen(container.Position);
                    if (double.IsNaN(at.X) || double.IsInfinity(at.X) || double.IsNaN(at.Y) || double.IsInfinity(at.Y))
                        at = new Point();
                    child.Arrange(new Rect(at, child.DesiredSize));
                }
            }
            return finalSize;
        }
    }
}
