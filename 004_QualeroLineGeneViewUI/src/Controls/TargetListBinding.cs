using System;
using System.Collections.Specialized;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// What the target lists (TargetSelectControl, TargetSelect4AbsoluteAndRelative) share: their lines
    /// are made again from the experiment's detectors whenever the detector list changes, and a change
    /// made silently, or by a handler while an event is being raised, raises nothing.
    /// </summary>
    internal class TargetListBinding
    {
        private readonly Action<DetectorViewModels> reload;
        private DetectorViewModels detectors;
        private int silent;

        /// <param name="reload">Makes the lines again from the detectors.</param>
        public TargetListBinding(Action<DetectorViewModels> reload)
        {
            this.reload = reload;
        }

        /// <summary>
        /// True while a change is being made silently or an event is being raised.
        /// </summary>
        public bool IsSilent
        {
            get { return silent > 0; }
        }

        /// <summary>
        /// Follows the detector list, leaving the one followed before; makes the lines.
        /// </summary>
        public void Bind(DetectorViewModels detectors)
        {
            if (this.detectors != null)
            {
                this.detectors.CollectionChanged -= Detectors_CollectionChanged;
            }
            this.detectors = detectors;
            detectors.CollectionChanged += Detectors_CollectionChanged;
            reload(detectors);
        }

        public void Silently(Action change)
        {
            silent++;
            try
            {
                change();
            }
            finally
            {
                silent--;
            }
        }

        /// <summary>
        /// Calls the handler, if any; the changes that it makes raise nothing.
        /// </summary>
        public void Raise<T>(Action<T> handler, T item)
        {
            if (handler != null)
                Silently(() => handler(item));
        }

        private void Detectors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            reload(detectors);
        }
    }
}
