using System;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// A caller-defined button of a main-window pop-up message.
    /// </summary>
    public class MessageButton
    {
        public MessageButton(string content, Action clickAction)
        {
            this.Content = content;
            this.ClickAction = clickAction;
        }

        public string Content { get; private set; }

        public Action ClickAction { get; private set; }
    }
}
