using System.Windows.Threading;
using Qualero.LineGene.MsgBoxHelper;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// Handles an exception that no code caught on the user interface thread: it is logged and
    /// shown, and the program goes on.
    /// </summary>
    public static class UnhandledExceptionProcessor
    {
        public static void ProcessException(DispatcherUnhandledExceptionEventArgs e)
        {
            AppCommon.Logger.Error(e.Exception);
            MsgBox.ShowError(e.Exception.Message);
            e.Handled = true;
        }
    }
}
