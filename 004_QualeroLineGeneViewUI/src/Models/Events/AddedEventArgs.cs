using System;
using System.Collections.Generic;

namespace Qualero.LineGene.View.Models.Events
{
    /// <summary>
    /// The items added to a selection.
    /// </summary>
    public class AddedEventArgs<T> : EventArgs
    {
        public AddedEventArgs(IList<T> addedItems)
        {
            this.AddedItems = addedItems;
        }

        public IList<T> AddedItems { get; private set; }
    }
}
