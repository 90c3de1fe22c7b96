/*
 * Identifies a single popup button, whereas DefaultPopupButtonType names a whole set; None, Close
 * and Custom appear in both.
 */
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.View.UI.Common;


namespace Qualero.LineGene.View.UI.Controls
{
    public enum PopupButtons
    {
        OK,
        Cancel,
        Yes,
        No,
        None,
        Close,
        Custom
    }
}
