/*
 * Draws a filled, outlined polygon over the adorned element through a list of points. AddPoint
 * appends a point and invalidates the visual, and OnRender rebuilds the path from the whole list,
 * drawing nothing below two points. Replacing Points or Pen does not trigger a redraw; only
 * AddPoint and changes to Fill do. Geometry returns the path from the most recent render, so it
 * can trail Points until the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Qualero.LineGene.View.UI.Controls
{
    public sealed class CustomSelectionAdorner : Adorner
    {
        private List<Point> points = new List<Point>();

        private PathGeometry pathLines = new PathGeometry();

        public List<Point> Points { get { return points; } set { points = value; } }

        public void AddPoint(Point p)
        {
            Points.Add(p);
            InvalidateVisual();
        }

        /// <summary>
        /// Default fill is a translucent grey; AffectsRender makes WPF redraw the adorner whenever
        /// Fill changes.
        /// </summary>
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(CustomSelectionAdorner),
                new FrameworkPropertyMetadata(
                    new SolidColorBrush(
                        Color.FromArgb(0x3C, 0x64, 0x64, 0x64)), FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        private Pen pen;

        public Pen Pen { get { return pen; } set { pen = value; } }

        public Geometry Geometry
        {
            get { return pathLines; }
        }

        public CustomSelectionAdorner(UIElement element)
            : base(element)
        {
            // A black 1-pixel outline unless Pen is replaced.
            pen = new Pen(Brushes.Black, 1);
        }

        private void DrawPath(DrawingContext dc)
        {
            if (points.Count < 2) { return; }

            // The figure is closed, so the edge back to the first point is stroked too, without
            // adding that point to the list.
            pathLines = new PathGeometry();
            pathLines.Figures.Clear();
            PathFigure pth1 = new PathFigure();
            pth1.StartPoint = points[0];
            pth1.IsClosed = true;
            for (int i = 1; i < points.Count; i++)
            {
                pth1.Segments.Add(new LineSegment(points[i], true));
            }

            pathLines.Figures.Add(pth1);
            dc.DrawGeometry(Fill, Pen, pathLines);
        }

        protected override void OnRender(DrawingContext dc)
        {
            DrawPath(dc);
        }
    }}
