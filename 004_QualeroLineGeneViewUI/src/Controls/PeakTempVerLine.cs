/*
 * Draws a draggable horizontal line on a DynamicDataDisplay plotter for one melt assay result,
 * with a label that shows the line's Y value. The line is a very wide, thin Thumb inside a
 * ViewportUIContainer. The label container binds its Position to the thumb container, so moving
 * the thumb also moves the label. Drag events are only passed on to subscribers, so the owner must
 * call setPosition to move the line and update the label. The constructor adds both containers to
 * the plotter, and RemoveFromPlotter takes both away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Qualero.LineGene.Models;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;

namespace Qualero.LineGene.View.UI.Controls
{
    public class PeakTempVerLine
    {
        Plotter plotter;
        Style thumbStyle;
        /// <summary>
        /// Created in createTooltipTextBlock; setPosition writes to it, so it must exist before
        /// setPosition is first called.
        /// </summary>
        TextBlock tbToolTip;
        private Thumb thumb;
        private ViewportUIContainer toolViewportUIContainer;
        private ViewportUIContainer thumbViewportUIContainer;

        /// <summary>
        /// Its PeakThreshold sets the line's starting Y in the constructor.
        /// </summary>
        public MeltAssayResult OwerMeltAssayResult { get; private set; }

        /// <summary>
        /// Raised on every drag step with the Thumb as sender; the line itself stays put unless a
        /// handler calls setPosition.
        /// </summary>
        public event DragDeltaEventHandler DragDelta;

        public event DragCompletedEventHandler DragCompleted;

        public PeakTempVerLine(Plotter p, MeltAssayResult res, Style thumbStyle, Color thumbColor)
        {
            OwerMeltAssayResult = res;
            this.plotter = p;
            this.thumbStyle = thumbStyle;
            // The thumb container must be created first because the label binds to its Position,
            // and the label must exist before setPosition writes the text.
            thumbViewportUIContainer = createThumb(thumbStyle, thumbColor);
            toolViewportUIContainer = createTooltipTextBlock(thumbViewportUIContainer);
            p.Children.Add(thumbViewportUIContainer);
            p.Children.Add(toolViewportUIContainer);
            setPosition(res.PeakThreshold);
        }

        /// <summary>
        /// Replaces the brush set in the constructor; the thumb's Style decides whether Background
        /// is visible.
        /// </summary>
        public void ChangeThumbColor(Color c)
        {
            thumb.Background = new SolidColorBrush(c);
        }

        private ViewportUIContainer createThumb(Style style, Color thumbColor)
        {
            // An 8-unit height and a 3000-unit width make the thumb look like a horizontal line
            // across the plot.
            Thumb thumb = new Thumb
            {
                Style = style,
                Background = new SolidColorBrush(thumbColor),
                Height = 8,
                Width = 3000
            };
            // Kept in a field so ChangeThumbColor can reach the thumb after construction.
            this.thumb = thumb;

            thumb.DragDelta += thumbHor_DragDelta;
            thumb.DragCompleted += thumb_DragCompleted;

            ViewportUIContainer container = new ViewportUIContainer
            {
                Content = thumb
            };

            return container;
        }

        void thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (DragCompleted != null)
            {
                DragCompleted(sender, e);
            }
        }

        void thumbHor_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (DragDelta != null)
            {
                DragDelta(sender, e);
            }
        }

        /// <summary>
        /// Builds a rounded gray border around a grid that stacks a translucent gray backdrop under
        /// the text block. The left margin of 60 and the (-25, -15) translation shift the label
        /// away from the line's anchor point.
        /// </summary>
        private ViewportUIContainer createTooltipTextBlock(ViewportUIContainer thumbViewportUIContainer)
        {
            Border borderStyle = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                CornerRadius = new CornerRadius(3)
            };

            Grid g = new Grid { Margin = new Thickness(2) };
            Border padding = new Border
            {
                Background = Brushes.Gray,
                Opacity = 0.3
            };
            TextBlock tbToolTip = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 40,
                Background = Brushes.Transparent,
                Foreground = Brushes.Black,
            };
            this.tbToolTip = tbToolTip;
            g.Children.Add(padding);
            g.Children.Add(tbToolTip);
            borderStyle.Child = g;

            ViewportUIContainer viewportUIContainer = new ViewportUIContainer
                                                          {
                                                              Margin = new Thickness(60, 0, 0, 0),
                                                              RenderTransform = new TranslateTransform(-25, -15),
                                                              Content = borderStyle
                                                          };
            // The label has no position of its own and follows the thumb container through this
            // binding.
            viewportUIContainer.SetBinding(ViewportUIContainer.PositionProperty,
                                           new Binding("Position") { Source = thumbViewportUIContainer });
            return viewportUIContainer;
        }

        /// <summary>
        /// This is the thumb container's position in plot coordinates; the label's position follows
        /// it.
        /// </summary>
        public Point CurrentPosition
        {
            get { return thumbViewportUIContainer.Position; }
        }

        /// <summary>
        /// Keeps the current X and changes only Y; the label shows up to two decimals, so 78.456
        /// shows as "78.46".
        /// </summary>
        public void setPosition(double pos)
        {
            tbToolTip.Text = pos.ToString("0.##");
            thumbViewportUIContainer.Position = new Point(thumbViewportUIContainer.Position.X, pos);
        }

        /// <summary>
        /// Replaces both X and Y, while the label shows only Y.
        /// </summary>
        public void setPosition(Point pos)
        {
            tbToolTip.Text = pos.Y.ToString("0.##");
            thumbViewportUIContainer.Position = pos;
        }

        public void SetVisibility(bool vis)
        {
            if (vis)
            {
                toolViewportUIContainer.Visibility = Visibility.Visible;
                thumbViewportUIContainer.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the elements in layout but stops drawing them; both are hidden
                // together so the label never shows without its line.
                toolViewportUIContainer.Visibility = Visibility.Hidden;
                thumbViewportUIContainer.Visibility = Visibility.Hidden;
            }
        }

        public void RemoveFromPlotter()
        {
            plotter.Children.Remove(thumbViewportUIContainer);
            plotter.Children.Remove(toolViewportUIContainer);
        }
    }
}
