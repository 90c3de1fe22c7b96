using System.Windows.Threading;

namespace Qualero.LineGene.View.UI
{
    public static class DispatcherHelper
    {
        /// <summary>
        /// Lets the dispatcher of the calling thread process everything queued above background
        /// priority (layout, rendering, input), then returns.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(x => { ((DispatcherFrame)x).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
