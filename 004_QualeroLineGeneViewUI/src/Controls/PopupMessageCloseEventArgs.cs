using System;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The button a popup message was closed with.
    /// </summary>
    public class PopupMessageCloseEventArgs : EventArgs
    {
        public PopupMessageCloseEventArgs(PopupButtons button)
        {
            this.Button = button;
        }

        public PopupButtons Button { get; private set; }
    }
}
