// Stand-in for the outside DynamicDataDisplay library: the plotters. A Plotter holds its Children
// (IPlotterElement); Plotter2D adds the viewport; ChartPlotter adds the axes, the grid, the legend and
// the navigation elements.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Navigation;
using Microsoft.Research.DynamicDataDisplay.Common;
using Microsoft.Research.DynamicDataDisplay.Navigation;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>Something a plotter holds; it puts itself into the plotter when attached.</summary>
    public interface IPlotterElement
    {
        void OnPlotterAttached(Plotter plotter);
        void OnPlotterDetaching(Plotter plotter);
        Plotter Plotter { get; }
    }

    /// <summary>An element that has data whose extent FitToView shows.</summary>
    internal interface IDataBounded
    {
        DataRect? DataBounds { get; }
    }

    [ContentProperty("Children")]
    public abstract class Plotter : Control
    {
        private readonly Grid _root = new Grid();

        static Plotter()
        {
            BackgroundProperty.OverrideMetadata(typeof(Plotter), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
            FocusableProperty.OverrideMetadata(typeof(Plotter), new FrameworkPropertyMetadata(true));
        }

        /// <summary>
        /// This stub builds only a left and a bottom panel around the central grid, whereas the
        /// library's plotter also has top, right, header and footer panels.
        /// </summary>
        protected Plotter()
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.RowDefinitions.Add(new RowDefinition());
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            CentralGrid = new Grid { ClipToBounds = true };
            Grid.SetColumn(CentralGrid, 1);
            LeftPanel = new StackPanel { Orientation = Orientation.Horizontal };
            BottomPanel = new StackPanel();
            Grid.SetRow(BottomPanel, 1);
            Grid.SetColumn(BottomPanel, 1);
            _root.Children.Add(CentralGrid);
            _root.Children.Add(LeftPanel);
            _root.Children.Add(BottomPanel);
            AddVisualChild(_root);
            Children = new PlotterChildrenCollection(this);
        }

        public PlotterChildrenCollection Children { get; private set; }

        /// <summary>The plot area cell: the viewport and the overlays over it.</summary>
        public Grid CentralGrid { get; private set; }

        /// <summary>Left of the plot area: the vertical axes.</summary>
        public StackPanel LeftPanel { get; private set; }

        /// <summary>Below the plot area: the horizontal axes.</summary>
        public StackPanel BottomPanel { get; private set; }

        protected override int VisualChildrenCount { get { return 1; } }

        protected override Visual GetVisualChild(int index) { return _root; }

        protected override Size MeasureOverride(Size constraint)
        {
            _root.Measure(constraint);
            return _root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
        }

        /// <summary>Called after a child was attached or detached.</summary>
        protected internal virtual void OnChildrenChanged()
        {
        }
    }

    public class Plotter2D : Plotter
    {
        public Plotter2D()
        {
            Viewport = new Viewport2D(this);
            CentralGrid.Children.Add(Viewport);
        }

        public Viewport2D Viewport { get; private set; }

        /// <summary>Makes the visible rectangle the extent of the data of every visible graph.</summary>
        public virtual void FitToView()
        {
            DataRect? bounds = null;
            foreach (IDataBounded graph in Children.OfType<IDataBounded>())
            {
                UIElement element = graph as UIElement;
                DataRect? b = graph.DataBounds;
                if (b == null || (element != null && element.Visibility != Visibility.Visible))
                    continue;
                bounds = bounds == null ? b.Value : bounds.Value.Union(b.Value);
            }
            DataRect r = bounds ?? new DataRect(0, 0, 1, 1);
            double padX = r.Width > 0 ? 0 : 0.5, padY = r.Height > 0 ? 0 : 0.5;
            Viewport.Visible = new DataRect(r.XMin - padX, r.YMin - padY, r.Width + 2 * padX, r.Height + 2 * padY);
        }
    }

    /// <summary>A plotter with a horizontal and a vertical axis, grid lines, a legend and navigation.</summary>
    public class ChartPlotter : Plotter2D
    {
        private GeneralAxis _horizontalAxis;
        private GeneralAxis _verticalAxis;

        public ChartPlotter()
        {
            Legend = new Legend();
            Children.Add(new AxisGrid());
            HorizontalAxis = new HorizontalAxis();
            VerticalAxis = new VerticalAxis();
            Children.Add(Legend);
            Children.Add(new MouseNavigation());
            Children.Add(new KeyboardNavigation());
            Children.Add(new DefaultContextMenu());
            Children.Add(new AxisNavigation());
        }

        public GeneralAxis HorizontalAxis
        {
            get { return _horizontalAxis; }
            set { ReplaceAxis(ref _horizontalAxis, value, AxisPlacement.Bottom); }
        }

        public GeneralAxis VerticalAxis
        {
            get { return _verticalAxis; }
            set { ReplaceAxis(ref _verticalAxis, value, AxisPlacement.Left); }
        }

        public Legend Legend { get; private set; }

        public bool LegendVisible
        {
            get { return Legend.Visibility == Visibility.Visible; }
            set
            {
                Legend.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if (value)
                    Legend.Rebuild();
            }
        }

        protected internal override void OnChildrenChanged()
        {
            if (Legend != null && Legend.ManageEventsOnPlotterChildrenChanged)
                Legend.Rebuild();
        }

        private void ReplaceAxis(ref GeneralAxis field, GeneralAxis axis, AxisPlacement placement)
        {
            if (field != null)
                Children.Remove(field);
            field = axis;
            if (axis != null)
            {
                axis.Placement = placement;
                Children.Add(axis);
            }
        }
    }

    /// <summary>The text that a legend shows for a graph.</summary>
    public abstract class Description
    {
        public abstract string Brief { get; }
    }

    public class PenDescription : Description
    {
        private readonly string _text;

        public PenDescription(string text)
        {
            _text = text;
        }

        public override string Brief { get { return _text; } }
    }

    public static class EventExtensions
    {
        public static void Raise(this EventHandler handler, object sender)
        {
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }
    }

    public static class CoordinateTransformExtensions
    {
        public static Point DataToScreen(this Point point, CoordinateTransform transform)
        {
            return transform.DataToScreen(point);
        }

        public static Point ScreenToData(this Point point, CoordinateTransform transform)
        {
            return transform.ScreenToData(point);
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Common
{
    using System.Collections.ObjectModel;

    /// <summary>The children of a plotter; each is attached when added and detached when removed.</summary>
    public sealed class PlotterChildrenCollection : ObservableCollection<IPlotterElement>
    {
        private readonly Plotter _plotter;

        internal PlotterChildrenCollection(Plotter plotter)
        {
            _plotter = plotter;
        }

        protected override void InsertItem(int index, IPlotterElement item)
        {
            base.InsertItem(index, item);
            item.OnPlotterAttached(_plotter);
            _plotter.OnChildrenChanged();
        }

        protected override void RemoveItem(int index)
        {
            IPlotterElement item = this[index];
            item.OnPlotterDetaching(_plotter);
            base.RemoveItem(index);
            _plotter.OnChildrenChanged();
        }

        protected override void SetItem(int index, IPlotterElement item)
        {
            this[index].OnPlotterDetaching(_plotter);
            base.SetItem(index, item);
            item.OnPlotterAttached(_plotter);
            _plotter.OnChildrenChanged();
        }

        protected override void ClearItems()
        {
            foreach (IPlotterElement item in this)
                item.OnPlotterDetaching(_plotter);
            base.ClearItems();
            _plotter.OnChildrenChanged();
        }
    }
}
