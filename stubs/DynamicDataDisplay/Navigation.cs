// Stand-in for the outside DynamicDataDisplay library: the navigation elements that a ChartPlotter holds
// by default: mouse (drag to pan, wheel to zoom), keyboard, a context menu and wheel zoom on the axes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Research.DynamicDataDisplay.Charts;

namespace Microsoft.Research.DynamicDataDisplay.Navigation
{
    /// <summary>Dragging the plot area moves the view; the wheel zooms around the mouse.</summary>
    public class MouseNavigation : IPlotterElement
    {
        private const double WheelZoom = 1.2;
        private Plotter2D _plotter;
        private Point? _dragStart;

        public Plotter Plotter { get { return _plotter; } }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            Viewport2D viewport = _plotter.Viewport;
            viewport.MouseLeftButtonDown += OnMouseDown;
            viewport.MouseMove += OnMouseMove;
            viewport.MouseLeftButtonUp += OnMouseUp;
            viewport.MouseWheel += OnMouseWheel;
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            Viewport2D viewport = _plotter.Viewport;
            viewport.MouseLeftButtonDown -= OnMouseDown;
            viewport.MouseMove -= OnMouseMove;
            viewport.MouseLeftButtonUp -= OnMouseUp;
            viewport.MouseWheel -= OnMouseWheel;
            _plotter = null;
        }

        /// <summary>
        /// Every left-button drag pans here, whatever modifier keys are held, whereas the library's
        /// mouse navigation also zooms to a dragged rectangle when a modifier key is held.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _plotter.Focus();
            _dragStart = e.GetPosition(_plotter.Viewport).ScreenToData(_plotter.Viewport.Transform);
            _plotter.Viewport.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStart == null)
                return;
            Point now = e.GetPosition(_plotter.Viewport).ScreenToData(_plotter.Viewport.Transform);
            _plotter.Viewport.Pan(_dragStart.Value.X - now.X, _dragStart.Value.Y - now.Y);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragStart = null;
            _plotter.Viewport.ReleaseMouseCapture();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point center = e.GetPosition(_plotter.Viewport).ScreenToData(_plotter.Viewport.Transform);
            double factor = e.Delta > 0 ? 1 / WheelZoom : WheelZoom;
            _plotter.Viewport.Zoom(center, factor, factor);
            e.Handled = true;
        }
    }

    /// <summary>Keys on the focused plotter: arrows move the view, +/- zoom, Home fits the data.</summary>
    public class KeyboardNavigation : IPlotterElement
    {
        private Plotter2D _plotter;

        public Plotter Plotter { get { return _plotter; } }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            _plotter.KeyDown += OnKeyDown;
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            _plotter.KeyDown -= OnKeyDown;
            _plotter = null;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            Viewport2D viewport = _plotter.Viewport;
            DataRect v = viewport.Visible;
            Point center = new Point(v.XMin + v.Width / 2, v.YMin + v.Height / 2);
            switch (e.Key)
            {
                case Key.Left: viewport.Pan(-v.Width / 10, 0); break;
                case Key.Right: viewport.Pan(v.Width / 10, 0); break;
                case Key.Up: viewport.Pan(0, v.Height / 10); break;
                case Key.Down: viewport.Pan(0, -v.Height / 10); break;
                case Key.Add:
                case Key.OemPlus: viewport.Zoom(center, 1 / 1.2, 1 / 1.2); break;
                case Key.Subtract:
                case Key.OemMinus: viewport.Zoom(center, 1.2, 1.2); break;
                case Key.Home: _plotter.FitToView(); break;
                default: return;
            }
            e.Handled = true;
        }
    }

    /// <summary>A context menu on the plot with "Fit to view".</summary>
    public class DefaultContextMenu : IPlotterElement
    {
        private Plotter2D _plotter;

        public Plotter Plotter { get { return _plotter; } }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = (Plotter2D)plotter;
            // Fit to view is the only item in this stub's menu, whereas the library's default
            // context menu also offers screenshot items.
            MenuItem fit = new MenuItem { Header = "Fit to view" };
            fit.Click += (s, e) => _plotter.FitToView();
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(fit);
            _plotter.ContextMenu = menu;
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            _plotter.ContextMenu = null;
            _plotter = null;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts.Navigation
{
    /// <summary>The wheel over an axis zooms the view along that axis only.</summary>
    public class AxisNavigation : IPlotterElement
    {
        private ChartPlotter _plotter;

        public Plotter Plotter { get { return _plotter; } }

        public virtual void OnPlotterAttached(Plotter plotter)
        {
            _plotter = plotter as ChartPlotter;
            if (_plotter != null)
            {
                _plotter.BottomPanel.MouseWheel += OnHorizontalWheel;
                _plotter.LeftPanel.MouseWheel += OnVerticalWheel;
            }
        }

        public virtual void OnPlotterDetaching(Plotter plotter)
        {
            if (_plotter != null)
            {
                _plotter.BottomPanel.MouseWheel -= OnHorizontalWheel;
                _plotter.LeftPanel.MouseWheel -= OnVerticalWheel;
            }
            _plotter = null;
        }

        private void OnHorizontalWheel(object sender, MouseWheelEventArgs e)
        {
            Zoom(e, true);
        }

        private void OnVerticalWheel(object sender, MouseWheelEventArgs e)
        {
            Zoom(e, false);
        }

        private void Zoom(MouseWheelEventArgs e, bool horizontal)
        {
            Viewport2D viewport = _plotter.Viewport;
            Point at = e.GetPosition(viewport).ScreenToData(viewport.Transform);
            double factor = e.Delta > 0 ? 1 / 1.2 : 1.2;
            viewport.Zoom(at, horizontal ? factor : 1, horizontal ? 1 : factor);
            e.Handled = true;
        }
    }
}
