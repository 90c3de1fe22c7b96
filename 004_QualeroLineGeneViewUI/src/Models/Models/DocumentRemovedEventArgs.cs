/*
 * Event data naming the PcrDocument that was removed; the document is fixed at construction.
 */
using System;

namespace Qualero.LineGene.View.Models.Models
{
    public class DocumentRemovedEventArgs : EventArgs
    {
        public DocumentRemovedEventArgs(PcrDocument document)
        {
            this.Document = document;
        }

        public PcrDocument Document { get; private set; }
    }
}
