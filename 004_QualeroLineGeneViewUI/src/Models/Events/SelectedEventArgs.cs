using System;
using System.Collections.Generic;

namespace Qualero.LineGene.View.Models.Events
{
    /// <summary>
    /// The items selected after a selection change.
    /// </summary>
    public class SelectedEventArgs<T> : EventArgs
    {
        public SelectedEventArgs(IList<T> selectedItems)
        {
            this.SelectedItems = selectedItems;
        }

        public IList<T> SelectedItems { get; private set; }
    }
}
