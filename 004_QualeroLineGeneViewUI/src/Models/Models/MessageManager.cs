using System;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// Holds the one pop-up message of the main window; the window shows it on MessageChanged.
    /// Setting null closes it.
    /// </summary>
    public class MessageManager
    {
        private static readonly MessageManager instance = new MessageManager();
        private MessageButtonContext message;

        private MessageManager()
        {
        }

        public static MessageManager Instance
        {
            get { return instance; }
        }

        public event EventHandler MessageChanged;

        public MessageButtonContext Message
        {
            get { return this.message; }
            set
            {
                if (this.message == value)
                    return;
                this.message = value;
                var handler = this.MessageChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }
    }
}
