using System;
using Qualero.LineGene.View.UI.Controls;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// A preset button set of a pop-up message and the action run with the button clicked.
    /// </summary>
    public class DefaultButtonModel
    {
        public DefaultPopupButtonType DefaultButtons { get; set; }

        public Action<PopupButtons> OnButtonClicked { get; set; }
    }
}
