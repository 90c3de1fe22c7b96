using System.Collections.Generic;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// A pop-up message of the main window, owned by a document. It shows CustomButtons when
    /// set, else the preset DefaultButtons.
    /// </summary>
    public class MessageButtonContext
    {
        public MessageButtonContext(PcrDocument owerDocument, string message)
        {
            this.OwerDocument = owerDocument;
            this.Message = message;
            this.CloseAble = true;
        }

        public PcrDocument OwerDocument { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// False hides the close button, so the message goes only through one of its buttons.
        /// </summary>
        public bool CloseAble { get; set; }

        public IList<MessageButton> CustomButtons { get; set; }

        public DefaultButtonModel DefaultButtons { get; set; }
    }
}
