/*
 * Page host that exposes its current UserControl and a request to navigate to the run page.
 */
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI
{
    public interface ISubMainWindowPage
    {
        void NavigateToRun();
        UserControl CurrentPage { get; }
    }
}
