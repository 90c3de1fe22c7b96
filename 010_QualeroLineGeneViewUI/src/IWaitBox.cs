using System;

namespace Qualero.LineGene
{
    /// <summary>
    /// A wait box: runs a piece of work off the UI thread while a modal window is shown, and
    /// returns when the work has ended.
    /// </summary>
    public interface IWaitBox
    {
        void Process(Action<IWaitBoxProcessing> processer, Action<IWaitBoxInitializer> initializer);

        /// <summary>
        /// The title is shown as the window title, and the text is made from it.
        /// </summary>
        void Process(Action<IWaitBoxProcessing> processer, string title);
    }

    /// <summary>
    /// Set before the wait box appears.
    /// </summary>
    public interface IWaitBoxInitializer
    {
        string WaitTitle { get; set; }

        string WaitText { get; set; }

        bool CanCancel { get; set; }
    }

    /// <summary>
    /// Seen by the work while it runs.
    /// </summary>
    public interface IWaitBoxProcessing
    {
        string WaitText { get; set; }

        /// <summary>
        /// True once the user asked to close a cancelable box; the work polls it.
        /// </summary>
        bool Canceled { get; }
    }
}
