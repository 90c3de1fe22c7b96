using System.Windows.Automation.Peers;
using Microsoft.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls.Setup
{
    public class DataGridEx : DataGrid
    {
        /// <summary>
        /// Returning null stops the grid from creating an automation peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Remove this override to turn on automation.
            return null;
        }
    }
}
