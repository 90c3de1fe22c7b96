// Stand-in for the outside DynamicDataDisplay library: the axes. An axis asks its ticks provider for the
// ticks of the visible range, its label provider for their labels, draws the tick marks beside the plot
// area and raises TicksChanged after each new set of ticks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public struct Range<T>
    {
        public Range(T min, T max)
            : this()
        {
            Min = min;
            Max = max;
        }

        public T Min { get; private set; }

        public T Max { get; private set; }
    }

    public interface ITicksInfo<T>
    {
        T[] Ticks { get; }

        object Info { get; }
    }

    public class TicksInfo<T> : ITicksInfo<T>
    {
        public T[] Ticks { get; set; }

        public object Info { get; set; }
    }

    public interface ITicksProvider<T>
    {
        /// <summary>About ticksCount ticks inside the range.</summary>
        ITicksInfo<T> GetTicks(Range<T> range, int ticksCount);

        int IncreaseTickCount(int ticksCount);

        int DecreaseTickCount(int ticksCount);

        ITicksProvider<T> MinorProvider { get; }

        ITicksProvider<T> MayorProvider { get; }

        event EventHandler Changed;
    }

    public abstract class LabelProviderBase<T>
    {
        public abstract UIElement[] CreateLabels(ITicksInfo<T> ticksInfo);

        protected static UIElement MakeLabel(string text)
        {
            return new TextBlock { Text = text };
        }
    }

    /// <summary>Ticks at round steps (1, 2 or 5 times a power of ten).</summary>
    public class NumericTicksProvider : ITicksProvider<double>
    {
        public ITicksInfo<double> GetTicks(Range<double> range, int ticksCount)
        {
            return new TicksInfo<double> { Ticks = RoundTicks(range.Min, range.Max, ticksCount, false) };
        }

        internal static double[] RoundTicks(double min, double max, int count, bool integers)
        {
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max) || max <= min)
                return new double[0];
            double rough = (max - min) / Math.Max(1, count);
            double power = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double step = new[] { 1d, 2d, 5d, 10d }.Select(f => f * power).First(s => s >= rough);
            if (integers)
                step = Math.Max(1, Math.Ceiling(step));
            List<double> ticks = new List<double>();
            for (double t = Math.Ceiling(min / step) * step; t <= max + step * 1e-9 && ticks.Count < 1000; t += step)
                ticks.Add(Math.Abs(t) < step * 1e-9 ? 0 : t);
            return ticks.ToArray();
        }

        public int IncreaseTickCount(int ticksCount) { return ticksCount * 2; }

        public int DecreaseTickCount(int ticksCount) { return Math.Max(1, ticksCount / 2); }

        /// <summary>
        /// This stub returns null here, so an axis gets no minor ticks from it; the library's
        /// NumericTicksProvider returns a provider of minor ticks.
        /// </summary>
        public ITicksProvider<double> MinorProvider { get { return null; } }

        public ITicksProvider<double> MayorProvider { get { return null; } }

        public event EventHandler Changed { add { } remove { } }
    }

    /// <summary>Labels showing each tick with ToString.</summary>
    public class ToStringLabelProvider<T> : LabelProviderBase<T>
    {
        public override UIElement[] CreateLabels(ITicksInfo<T> ticksInfo)
        {
            return ticksInfo.Ticks.Select(t => MakeLabel(Convert.ToString(t, CultureInfo.CurrentCulture))).ToArray();
        }
    }

    public enum AxisPlacement
    {
        Left,
        Bottom
    }

    /// <summary>An axis beside the plot area (Placement Bottom: horizontal, Left: vertical).</summary>
    public abstract class GeneralAxis : Panel, IPlotterElement
    {
        private const double TickLength = 5;
        private Plotter2D _plotter;

        protected GeneralAxis()
        {
            ScreenTicks = new double[0];
        }

        public AxisPlacement Placement { get; set; }

        public bool IsHorizontal { get { return Placement == AxisPlacement.Bottom; } }

        /// <summary>The tick positions along the axis, in viewport pixels.</summary>
        public double[] ScreenTicks { get; private set; }

        public event EventHandler TicksChanged;

        public Plotter Plotter { get { return _plotter; } }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            if (IsHorizontal)
                _plotter.BottomPanel.Children.Add(this);
            else
                _plotter.LeftPanel.Children.Insert(0, this);
            _plotter.Viewport.PropertyChanged += OnViewportChanged;
            UpdateTicks();
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            _plotter.Viewport.PropertyChanged -= OnViewportChanged;
            ((Panel)Parent).Children.Remove(this);
            _plotter = null;
        }

        /// <summary>Data values of the ticks for the range min..max, and their labels.</summary>
        protected abstract void MakeTicks(double min, double max, int count, out double[] ticks, out UIElement[] labels);

        public void UpdateTicks()
        {
            if (_plotter == null)
                return;
            Viewport2D viewport = _plotter.Viewport;
            DataRect visible = viewport.Visible;
            double length = IsHorizontal ? viewport.ActualWidth : viewport.ActualHeight;
            int count = Math.Max(2, (int)(length / (IsHorizontal ? 80 : 40)));
            double[] ticks;
            UIElement[] labels;
            if (IsHorizontal)
                MakeTicks(visible.XMin, visible.XMax, count, out ticks, out labels);
            else
                MakeTicks(visible.YMin, visible.YMax, count, out ticks, out labels);
            CoordinateTransform transform = viewport.Transform;
            ScreenTicks = ticks.Select(t => IsHorizontal
                ? transform.DataToScreen(new Point(t, visible.YMin)).X
                : transform.DataToScreen(new Point(visible.XMin, t)).Y).ToArray();
            Children.Clear();
            foreach (UIElement label in labels ?? new UIElement[0])
                Children.Add(label);
            InvalidateMeasure();
            InvalidateVisual();
            TicksChanged.Raise(this);
        }

        private void OnViewportChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            UpdateTicks();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double extent = 0;
            foreach (UIElement label in InternalChildren)
            {
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                extent = Math.Max(extent, IsHorizontal ? label.DesiredSize.Height : label.DesiredSize.Width);
            }
            return IsHorizontal ? new Size(0, TickLength + extent + 2) : new Size(TickLength + extent + 4, 0);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < InternalChildren.Count && i < ScreenTicks.Length; i++)
            {
                UIElement label = InternalChildren[i];
                Size size = label.DesiredSize;
                Point at = IsHorizontal
                    ? new Point(ScreenTicks[i] - size.Width / 2, TickLength + 1)
                    : new Point(finalSize.Width - TickLength - 2 - size.Width, ScreenTicks[i] - size.Height / 2);
                label.Arrange(new Rect(at, size));
            }
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            Pen pen = new Pen(Brushes.Black, 1);
            double w = ActualWidth, h = ActualHeight;
            if (IsHorizontal)
            {
                dc.DrawLine(pen, new Point(0, 0.5), new Point(w, 0.5));
                foreach (double x in ScreenTicks)
                    dc.DrawLine(pen, new Point(x, 0), new Point(x, TickLength));
            }
            else
            {
                dc.DrawLine(pen, new Point(w - 0.5, 0), new Point(w - 0.5, h));
                foreach (double y in ScreenTicks)
                    dc.DrawLine(pen, new Point(w - TickLength, y), new Point(w, y));
            }
        }
    }

    /// <summary>An axis over values of type T, which it converts to and from data coordinates.</summary>
    public abstract class AxisBase<T> : GeneralAxis
    {
        private ITicksProvider<T> _ticksProvider;

        protected AxisBase(ITicksProvider<T> ticksProvider, LabelProviderBase<T> labelProvider, Func<T, double> toDouble, Func<double, T> fromDouble)
        {
            TicksProvider = ticksProvider;
            LabelProvider = labelProvider;
            ConvertToDouble = toDouble;
            ConvertFromDouble = fromDouble;
        }

        public ITicksProvider<T> TicksProvider
        {
            get { return _ticksProvider; }
            set
            {
                if (_ticksProvider != null)
                    _ticksProvider.Changed -= OnProviderChanged;
                _ticksProvider = value;
                if (_ticksProvider != null)
                    _ticksProvider.Changed += OnProviderChanged;
                UpdateTicks();
            }
        }

        public LabelProviderBase<T> LabelProvider { get; set; }

        public Func<T, double> ConvertToDouble { get; set; }

        public Func<double, T> ConvertFromDouble { get; set; }

        protected override void MakeTicks(double min, double max, int count, out double[] ticks, out UIElement[] labels)
        {
            ITicksInfo<T> info = TicksProvider.GetTicks(new Range<T>(ConvertFromDouble(min), ConvertFromDouble(max)), count);
            ticks = (info.Ticks ?? new T[0]).Select(ConvertToDouble).ToArray();
            labels = LabelProvider == null ? null : LabelProvider.CreateLabels(info);
        }

        private void OnProviderChanged(object sender, EventArgs e)
        {
            UpdateTicks();
        }
    }

    public class NumericAxis : AxisBase<double>
    {
        public NumericAxis()
            : base(new NumericTicksProvider(), new ToStringLabelProvider<double>(), d => d, d => d)
        {
        }
    }

    public class HorizontalAxis : NumericAxis
    {
        public HorizontalAxis()
        {
            Placement = AxisPlacement.Bottom;
        }
    }

    public class VerticalAxis : NumericAxis
    {
        public VerticalAxis()
        {
            Placement = AxisPlacement.Left;
        }
    }

    /// <summary>Light lines across the plot area at the ticks of the plotter's axes.</summary>
    public class AxisGrid : FrameworkElement, IPlotterElement
    {
        private ChartPlotter _plotter;

        public AxisGrid()
        {
            IsHitTestVisible = false;
        }

        public Plotter Plotter { get { return _plotter; } }

        public void OnPlotterAttached(Plotter plotter)
        {
            _plotter = plotter as ChartPlotter;
            if (_plotter == null)
                return;
            _plotter.Viewport.Children.Add(this);
            _plotter.Viewport.PropertyChanged += OnViewportChanged;
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            if (_plotter == null)
                return;
            _plotter.Viewport.PropertyChanged -= OnViewportChanged;
            _plotter.Viewport.Children.Remove(this);
            _plotter = null;
        }

        private void OnViewportChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            // Drawn after the axes have taken the new ticks.
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_plotter == null)
                return;
            Pen pen = new Pen(Brushes.LightGray, 1);
            if (_plotter.HorizontalAxis != null)
                foreach (double x in _plotter.HorizontalAxis.ScreenTicks)
                    dc.DrawLine(pen, new Point(x, 0), new Point(x, ActualHeight));
            if (_plotter.VerticalAxis != null)
                foreach (double y in _plotter.VerticalAxis.ScreenTicks)
                    dc.DrawLine(pen, new Point(0, y), new Point(ActualWidth, y));
        }
    }

    /// <summary>
    /// Lists the lines that have a description, each with a sample of its stroke, in the top right
    /// corner of the plot area. It follows changes of the plotter's children while
    /// ManageEventsOnPlotterChildrenChanged is true.
    /// </summary>
    public class Legend : ContentControl, IPlotterElement
    {
        private Plotter _plotter;
        private readonly StackPanel _items = new StackPanel { Margin = new Thickness(4) };

        public Legend()
        {
            ManageEventsOnPlotterChildrenChanged = true;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(8);
            Content = new Border
            {
                Child = _items,
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1)
            };
        }

        public bool ManageEventsOnPlotterChildrenChanged { get; set; }

        public Plotter Plotter { get { return _plotter; } }

        public void OnPlotterAttached(Plotter plotter)
        {
            _plotter = plotter;
            plotter.CentralGrid.Children.Add(this);
            Rebuild();
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            plotter.CentralGrid.Children.Remove(this);
            _plotter = null;
        }

        public void Rebuild()
        {
            _items.Children.Clear();
            if (_plotter != null)
            {
                foreach (LineGraph line in _plotter.Children.OfType<LineGraph>())
                {
                    if (line.Description == null || string.IsNullOrEmpty(line.Description.Brief))
                        continue;
                    StackPanel item = new StackPanel { Orientation = Orientation.Horizontal };
                    item.Children.Add(new System.Windows.Shapes.Line
                    {
                        X1 = 0, Y1 = 0, X2 = 20, Y2 = 0,
                        Stroke = line.Stroke,
                        StrokeThickness = line.StrokeThickness,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    item.Children.Add(new TextBlock { Text = line.Description.Brief, Margin = new Thickness(4, 0, 0, 0) });
                    _items.Children.Add(item);
                }
            }
            ((Border)Content).Visibility = _items.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Shows its content in the plot area with its top left corner at the data point Position.</summary>
    public class ViewportUIContainer : ContentControl, IPlotterElement
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            "Position", typeof(Point), typeof(ViewportUIContainer), new PropertyMetadata(new Point(), OnPositionChanged));

        private Plotter2D _plotter;

        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public Plotter Plotter { get { return _plotter; } }

        public void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            _plotter.Viewport.Children.Add(this);
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            _plotter.Viewport.Children.Remove(this);
            _plotter = null;
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ViewportUIContainer container = (ViewportUIContainer)d;
            if (container._plotter != null)
                container._plotter.Viewport.InvalidateArrange();
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts.Axes
{
    /// <summary>Ticks at whole numbers.</summary>
    public class IntegerTicksProvider : ITicksProvider<int>
    {
        public ITicksInfo<int> GetTicks(Range<int> range, int ticksCount)
        {
            double[] ticks = NumericTicksProvider.RoundTicks(range.Min, range.Max, ticksCount, true);
            return new TicksInfo<int> { Ticks = ticks.Select(t => (int)Math.Round(t)).ToArray() };
        }

        public int IncreaseTickCount(int ticksCount) { return ticksCount * 2; }

        public int DecreaseTickCount(int ticksCount) { return Math.Max(1, ticksCount / 2); }

        public ITicksProvider<int> MinorProvider { get { return null; } }

        public ITicksProvider<int> MayorProvider { get { return null; } }

        public event EventHandler Changed { add { } remove { } }
    }

    public class IntegerAxis : AxisBase<int>
    {
        public IntegerAxis()
            : base(new IntegerTicksProvider(), new ToStringLabelProvider<int>(), i => i, d => (int)Math.Round(d))
        {
        }
    }

    public class HorizontalIntegerAxis : IntegerAxis
    {
        public HorizontalIntegerAxis()
        {
            Placement = AxisPlacement.Bottom;
        }
    }
}
