using System;
using System.Linq;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Navigation;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The chart of the analysis and run pages: a ChartPlotter with the program's context menu
    /// (CoustomContextMenu), zoom events for the page layout, and Y values kept non-negative on
    /// fitting unless ShowNegative is set.
    /// </summary>
    public class PcrGraphBase : ChartPlotter
    {
        public PcrGraphBase()
        {
            foreach (DefaultContextMenu menu in this.Children.OfType<DefaultContextMenu>().ToArray())
            {
                this.Children.Remove(menu);
            }
            this.CoustomContextMenu = new CustomContextMenu();
            this.Children.Add(this.CoustomContextMenu);
        }

        public CustomContextMenu CoustomContextMenu { get; private set; }

        /// <summary>
        /// The page should give the chart all its room.
        /// </summary>
        public event EventHandler<EventArgs> OnZoomIn;

        /// <summary>
        /// The page should give the chart its usual room back.
        /// </summary>
        public event EventHandler<EventArgs> OnZoomOut;

        /// <summary>
        /// Lets fitting show values below zero (derivative and difference curves).
        /// </summary>
        public bool ShowNegative { get; set; }

        /// <summary>
        /// True while a fit asked for from the context menu runs.
        /// </summary>
        public bool IsManualFitting { get; private set; }

        public Action<PcrGraphBase> OnBeforeManualFitToView { get; set; }

        public Action<PcrGraphBase> OnAfterManualFitToView { get; set; }

        public override void FitToView()
        {
            base.FitToView();
            DataRect visible = this.Viewport.Visible;
            if (!this.ShowNegative && visible.YMin < 0)
            {
                this.Viewport.Visible = DataRect.FromPoints(visible.XMin, 0, visible.XMax, Math.Max(visible.YMax, 1));
            }
        }

        /// <summary>
        /// The fit the user asks for: the callbacks run around it.
        /// </summary>
        public void ManualFitToView()
        {
            if (this.OnBeforeManualFitToView != null)
                this.OnBeforeManualFitToView(this);
            this.IsManualFitting = true;
            try
            {
                this.FitToView();
            }
            finally
            {
                this.IsManualFitting = false;
            }
            if (this.OnAfterManualFitToView != null)
                this.OnAfterManualFitToView(this);
        }

        internal void RaiseZoomIn()
        {
            if (this.OnZoomIn != null)
                this.OnZoomIn(this, EventArgs.Empty);
        }

        internal void RaiseZoomOut()
        {
            if (this.OnZoomOut != null)
                this.OnZoomOut(this, EventArgs.Empty);
        }
    }
}
