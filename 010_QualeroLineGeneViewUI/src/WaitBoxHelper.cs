using System;

namespace Qualero.LineGene
{
    /// <summary>
    /// Where the code gets its wait box. The program registers the window that shows it
    /// (<see cref="WaitBoxProvider"/>); every use gets a new one.
    /// </summary>
    public static class WaitBoxHelper
    {
        public static Func<IWaitBox> WaitBoxProvider { get; set; }

        public static IWaitBox WaitBox
        {
            get { return WaitBoxProvider(); }
        }
    }
}
