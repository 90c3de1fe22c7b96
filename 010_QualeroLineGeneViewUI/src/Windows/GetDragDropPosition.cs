/*
 * Has the same shape as the GetPosition methods on WPF mouse and drag event arguments, so such a
 * method can be passed in to get a point relative to an element.
 */
using System.Windows;

namespace Qualero.LineGene.View.UI.Windows
{
    public delegate Point GetDragDropPosition(IInputElement theElement);
}
