/*
 * Minimal dialog contract: an owner window and a ShowDialog that returns true, false or null,
 * matching the WPF Window members.
 */
using System.Windows;

namespace Qualero.LineGene.View.UI
{
    public interface IMyWindow
    {
        Window Owner { get; set; }

        bool? ShowDialog();
    }
}
