/*
 * Holds the open documents in tab order and keeps the selected one as Current. A document that
 * turns IsSelected on deselects the others and becomes Current, and setting Current selects the
 * document. Removal unhooks the document, disposes its main page, drops its navigator, moves
 * Current to a neighbour and only then raises DocumentRemoved.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// The open documents, in tab order. Selecting a document makes it the current one; removing
    /// a document releases its page and selects a neighbour when it was current.
    /// </summary>
    public class PcrDocumentCollection : ObservableCollection<PcrDocument>
    {
        private PcrDocument current;

        public event EventHandler CurrentChanged;

        public event EventHandler<DocumentRemovedEventArgs> DocumentRemoved;

        public PcrDocument Current
        {
            get { return this.current; }
            set
            {
                if (this.current == value)
                    return;
                this.current = value;
                // A null value is stored, but nothing is selected and CurrentChanged is not
                // raised.
                if (value == null)
                    return;
                // This re-enters Document_PropertyChanged, which clears every other document; its
                // own Current assignment returns at once because the field is already set.
                value.IsSelected = true;
                var handler = this.CurrentChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        protected override void InsertItem(int index, PcrDocument item)
        {
            base.InsertItem(index, item);
            item.PropertyChanged += this.Document_PropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            PcrDocument document = this[index];
            base.RemoveItem(index);
            // The handler is unhooked before IsSelected is cleared, so the collection does not
            // react to the removed document.
            document.PropertyChanged -= this.Document_PropertyChanged;
            document.IsSelected = false;
            // The page releases its cached sub-pages and its run-manager subscription.
            var disposable = document.MainPage as IDisposable;
            if (disposable != null)
                disposable.Dispose();
            document.PcrPageNavigator = null;

            if (document == this.current)
            {
                // Selects the previous tab, or the new first tab when index 0 was removed:
                // removing C or A from A,B,C selects B. With no documents left the field is
                // cleared directly, so CurrentChanged is not raised.
                if (this.Count > 0)
                    this.Current = this[Math.Max(0, index - 1)];
                else
                    this.current = null;
            }

            var handler = this.DocumentRemoved;
            if (handler != null)
                handler(this, new DocumentRemovedEventArgs(document));
        }

        private void Document_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var document = (PcrDocument)sender;
            if (e.PropertyName != "IsSelected" || !document.IsSelected)
                return;
            foreach (PcrDocument other in this)
            {
                if (other != document)
                    other.IsSelected = false;
            }
            this.Current = document;
        }
    }
}
