using System;

namespace Qualero.LineGene.View.Models.Events
{
    /// <summary>
    /// A value that changed, with its value before and after.
    /// </summary>
    public class ChangedEventArgs<T> : EventArgs
    {
        public ChangedEventArgs(T oldValue, T newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public T OldValue { get; private set; }

        public T NewValue { get; private set; }
    }
}
