using System;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The context menu of a PcrGraphBase: fit to view, zoom in (the graph takes the whole page)
    /// and zoom out. It is one of the plotter's children, so report charts can remove it.
    /// </summary>
    public class CustomContextMenu : ContextMenu, IPlotterElement
    {
        private PcrGraphBase plotter;

        public CustomContextMenu()
        {
            this.AddItem("GraphContextMenu.FitToView", () => this.plotter.ManualFitToView());
            this.AddItem("GraphContextMenu.ZoomIn", () => this.plotter.RaiseZoomIn());
            this.AddItem("GraphContextMenu.ZoomOut", () => this.plotter.RaiseZoomOut());
        }

        /// <summary>
        /// Whether the graph shows its peak markers; a graph that has them adds the item that sets it.
        /// </summary>
        public bool IsShowPeaks { get; set; }

        public Plotter Plotter
        {
            get { return this.plotter; }
        }

        /// <summary>
        /// Takes the item at the index out of the menu and returns it.
        /// </summary>
        public object RemoveMenuItem(int index)
        {
            object item = this.Items[index];
            this.Items.RemoveAt(index);
            return item;
        }

        public void InsertMenuItem(int index, MenuItem item)
        {
            this.Items.Insert(index, item);
        }

        public void OnPlotterAttached(Plotter plotter)
        {
            this.plotter = (PcrGraphBase)plotter;
            this.plotter.ContextMenu = this;
        }

        public void OnPlotterDetaching(Plotter plotter)
        {
            this.plotter.ContextMenu = null;
            this.plotter = null;
        }

        private void AddItem(string messageKey, Action action)
        {
            MenuItem item = new MenuItem();
            item.Header = I18nHelper.GetMessage(messageKey);
            item.Click += (s, e) =>
            {
                if (this.plotter != null)
                    action();
            };
            this.Items.Add(item);
        }
    }
}
