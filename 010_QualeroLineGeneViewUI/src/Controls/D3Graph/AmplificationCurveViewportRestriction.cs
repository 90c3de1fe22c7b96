/*
 * A viewport restriction that returns the proposed data rectangle unchanged. The lasting effect of
 * Apply is remembering the viewport's plotter, so that changing IsLogarithmicDisplay can refit the
 * view.
 */
using System.Linq;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace Qualero.LineGene.View.UI.Controls.D3Graph
{
    public class AmplificationCurveViewportRestriction : ViewportRestrictionBase
    {
        bool _isLogarithmicDisplay = false;

        public bool IsLogarithmicDisplay
        {
            get { return _isLogarithmicDisplay; }
            set
            {
                _isLogarithmicDisplay = value;
                // Before the first Apply no plotter is known, so setting the flag only stores it
                // without refitting.
                if (plotter != null)
                    plotter.FitToView();
            }
        }

        private Plotter2D plotter;
        public override Rect Apply(Rect oldDataRect, Rect newDataRect, Microsoft.Research.DynamicDataDisplay.Viewport2D viewport)
        {
            plotter = viewport.Plotter;
            var lineGraphs = plotter.Children.OfType<LineGraph>().ToArray();

            return newDataRect;
        }
    }
}
