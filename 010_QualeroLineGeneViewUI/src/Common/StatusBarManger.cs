namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The status-bar access of one document.
    /// </summary>
    public class StatusBarManger
    {
        public StatusBarManger(StatusBarController controller)
        {
            this.Controller = controller;
        }

        public StatusBarController Controller { get; private set; }
    }
}
