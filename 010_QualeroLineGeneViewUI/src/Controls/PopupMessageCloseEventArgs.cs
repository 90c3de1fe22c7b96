/*
 * Handler signature for a popup's close notification; it takes only the event arguments and has no
 * sender parameter.
 */
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    public delegate void PopupMessageCloseEventHandler(PopupMessageCloseEventArgs e);
}
