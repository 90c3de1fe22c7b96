using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The main window's status panel, as handed to the documents.
    /// </summary>
    public class StatusBarController
    {
        public StatusBarController(Panel statusPanel)
        {
            this.StatusPanel = statusPanel;
        }

        public Panel StatusPanel { get; private set; }
    }
}
