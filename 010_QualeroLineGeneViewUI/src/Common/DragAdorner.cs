/*
 * Draws a blue outline with corner dots over a block of grid cells and lets callers shift it one
 * cell at a time. The constructor sizes a single child Border from the adorned cell's size times
 * the block's row and column counts. It also stores one cell's size in the adorned element's
 * RenderSize. The Set*Move methods use that size as their step, change LeftOffset or TopOffset,
 * and track the block's position and net movement. Each offset change asks the adorner layer to
 * re-query GetDesiredTransform, which appends the offsets as a translation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Windows.Controls;
using DataGridRow = Microsoft.Windows.Controls.DataGridRow;
using DataGridCell = Microsoft.Windows.Controls.DataGridCell;

namespace Qualero.LineGene.View.UI.Common
{
    public class DragAdorner : Adorner
    {
        /// <summary>
        /// Net columns moved since construction: +1 for each SetRightMove that is not blocked and
        /// -1 for each SetLeftMove that is not blocked.
        /// </summary>
        public int ColChange
        {
            get { return colChange; }
        }

        /// <summary>
        /// Net rows moved since construction, counted the same way by SetBottomMove and SetTopMove.
        /// </summary>
        public int RowChange
        {
            get { return rowChange; }
        }

        /// <summary>
        /// Passes the rectangle's Left, Top, Height and Width, each truncated to int, as numx,
        /// numy, rowCnt and colCnt.
        /// </summary>
        public DragAdorner(DataGridRow row,UIElement adornedElement, System.Windows.Rect rect)
            : this(row,adornedElement, (int)rect.Left, (int)rect.Top, (int)rect.Height, (int)rect.Width)
        {
        }

        private Border _border = null;
        private double _leftOffset = 0;
        private double _topOffset = 0;
        /// <summary>
        /// numX is the block's row position and numY its column position; the move methods stop
        /// numX at 0 and at 8 - rowCnt, and numY at 0 and at 12 - colCnt.
        /// </summary>
        private int numX = 0;
        private int numY = 0;
        private int rowCnt = 0;
        private int colCnt = 0;
        private int colChange = 0;
        private int rowChange = 0;

        public DragAdorner(DataGridRow row, 
            UIElement adornedElement, 
            int numx,
            int numy,
            int rowCnt,
            int colCnt)
            : base(adornedElement)
        {
            numX = numx;
            numY = numy;
            this.rowCnt = rowCnt;
            this.colCnt = colCnt;

            _border = new Border();
            _border.Cursor = Cursors.SizeAll;

            // Calculate the width
            var width = (adornedElement as DataGridCell).ActualWidth;
            // When the cell reports zero width, the column's ActualWidth is used instead.
            if (width==0)
            {
                width = (adornedElement as DataGridCell).Column.ActualWidth;
            }

            // Example: a 50-wide cell and colCnt 3 give a 150-wide border.
            _border.Width =  width * colCnt;

            // Calculate the height
            var height = (adornedElement as DataGridCell).ActualHeight;
            if (height==0)
            {
                // Subtracting 1 here and adding it back below makes a fallback border exactly
                // rowCnt row heights tall.
                height = row.ActualHeight - 1;
            }

            // Each row counts height + 1, the same step SetTopMove and SetBottomMove use; height
            // 20 and rowCnt 3 give 63.
            _border.Height = (height+1) * rowCnt;

            _border.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
            _border.BorderThickness = new Thickness(1.5, 1.5, 1.5, 1.5);

            // Stores one cell's size on the adorned element; the move methods read it back as
            // their step size.
            AdornedElement.RenderSize = new Size(width, height);
            this.Cursor = Cursors.SizeAll;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Only the struct comes from DesiredSize; both dimensions are replaced by the
            // border's, so the outline matches the size computed in the constructor.
            Size renderSize = this.AdornedElement.DesiredSize;
            renderSize.Width = this._border.Width;
            renderSize.Height = this._border.Height;

            Rect renderRect = new Rect(renderSize);
            Pen renderPen = new Pen(new SolidColorBrush(Colors.DeepSkyBlue), 2);
            drawingContext.DrawRectangle(null, renderPen, renderRect);

            // Radius of the dots drawn on the outline's four corners.
            double r = 3.0;
            Point ellipse1 = new Point(renderSize.Width, renderSize.Height);
            drawingContext.DrawEllipse(Brushes.DeepSkyBlue, new Pen(Brushes.DeepSkyBlue, 1.0),
                ellipse1, r, r);

            Point ellipse2 = new Point(0.0, renderSize.Height);
            drawingContext.DrawEllipse(Brushes.DeepSkyBlue, new Pen(Brushes.DeepSkyBlue, 1.0),
                ellipse2, r, r);

            Point ellipse3 = new Point(renderSize.Width, 0.0);
            drawingContext.DrawEllipse(Brushes.DeepSkyBlue, new Pen(Brushes.DeepSkyBlue, 1.0),
                ellipse3, r, r);

            Point ellipse4 = new Point(0.0, 0.0);
            drawingContext.DrawEllipse(Brushes.DeepSkyBlue, new Pen(Brushes.DeepSkyBlue, 1.0),
                ellipse4, r, r);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The border is the only visual child, so the adorner measures and arranges to its
            // size.
            _border.Measure(constraint);
            return _border.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _border.Arrange(new Rect(finalSize));
            return finalSize;

        }

        /// <summary>
        /// Returns the border for any index, matching the single child reported by
        /// VisualChildrenCount.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return _border;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return 1;
            }
        }

        public void SetTopMove()
        {
            // At the top edge the call does nothing: neither the offset nor rowChange changes.
            if (numX==0)
            {
                return;
            }
            // Steps up by one cell height plus one, the same per-row size used for the border
            // height.
            TopOffset = TopOffset - (AdornedElement.RenderSize.Height + 1.0);
            numX--;
            rowChange--;
        }

        public void SetBottomMove()
        {
            // Blocked once the block's last row reaches 8; for example, rowCnt 2 at numX 6 cannot
            // move down.
            if (numX + rowCnt == 8)
            {
                return;
            }
            TopOffset = TopOffset + (AdornedElement.RenderSize.Height + 1.0);
            numX++;
            rowChange++;
        }

        public void SetLeftMove()
        {
            if (numY==0)
            {
                return;
            }
            // Column steps use the plain cell width, with no extra unit as rows have.
            LeftOffset = LeftOffset - (AdornedElement.RenderSize.Width);
            numY--;
            colChange--;
        }

        public void SetRightMove()
        {
            // Blocked once the block's last column reaches 12; for example, colCnt 4 at numY 8
            // cannot move right.
            if (numY + colCnt == 12)
            {
                return;
            }
            LeftOffset = LeftOffset + (AdornedElement.RenderSize.Width);
            numY++;
            colChange++;
        }

        #region Offsets
        /// <summary>
        /// Setting either offset immediately requests a repositioning through UpdatePosition.
        /// </summary>
        public double LeftOffset
        {
            get
            {
                return _leftOffset;
            }
            set
            {
                _leftOffset = value;
                UpdatePosition();
            }
        }

        public double TopOffset
        {
            get
            {
                return _topOffset;
            }
            set
            {
                _topOffset = value;
                UpdatePosition();
            }
        }
        #endregion

        private void UpdatePosition()
        {
            // Until the adorner sits in an AdornerLayer, the stored offset only takes effect when
            // the layer next queries GetDesiredTransform.
            AdornerLayer adorner = this.Parent as AdornerLayer;
            if (adorner != null)
            {
                adorner.Update(AdornedElement);
            }
        }

      

        /// <summary>
        /// Applies the layer's usual transform first, then the translation, so the offsets shift
        /// the outline relative to the adorned cell.
        /// </summary>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_leftOffset, _topOffset));
            return result;
        }
    }
}
