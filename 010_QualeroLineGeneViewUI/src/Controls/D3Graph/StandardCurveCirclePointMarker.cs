/*
 * Draws each standard-curve point as an unfilled outer ring in Pen with radius Size/2, plus a Fill
 * circle one unit smaller with a white one-pixel outline. Size 8 gives radii 4 and 3.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace Qualero.LineGene.View.UI.Controls.D3Graph
{
    public class StandardCurveCirclePointMarker : CirclePointMarker
    {
        public override void Render(DrawingContext dc, Point screenPoint)
        {
            dc.DrawEllipse(Brushes.Transparent, Pen, screenPoint, Size / 2, Size / 2);
            dc.DrawEllipse(Fill, new Pen(Brushes.White, 1), screenPoint, Size / 2 - 1, Size / 2 - 1);
        }
    }
}
