/*
 * Every public method only picks the buttons and the icon and then goes through the private Show,
 * so the thread handling, the choice of owner and the mapping of the answer are the same for all
 * six.
 */
using System;
using System.Windows;
using Qualero.LineGene.MsgBoxHelper;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The message box of the program, registered as <see cref="MsgBox.Current"/> at start-up.
    /// It may be called from any thread; the box is shown on the user interface thread, over
    /// the main window.
    /// </summary>
    public class WpfMsgBox : IMsgBox
    {
        public MsgBoxResult ShowYesNo(string message)
        {
            return Show(message, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public MsgBoxResult ShowYesNoCancel(string message)
        {
            return Show(message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        }

        public MsgBoxResult ShowOkCancel(string message)
        {
            return Show(message, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        }

        /// <summary>
        /// The answer is dropped, but the call still returns only once the box is closed.
        /// </summary>
        public void ShowError(string message)
        {
            Show(message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowWarning(string message)
        {
            Show(message, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowInformation(string message)
        {
            Show(message, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static MsgBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            var app = Application.Current;
            // Invoke is synchronous: the calling thread waits until the user answers, and the
            // repeated call, now on the user interface thread, passes this check.
            if (!app.Dispatcher.CheckAccess())
                return (MsgBoxResult)app.Dispatcher.Invoke(new Func<MsgBoxResult>(() => Show(message, buttons, image)));

            Window owner = app.MainWindow;
            MessageBoxResult result;
            // The box is owned by the main window only while that window is visible; otherwise it
            // stands alone, titled with the main window's title, or with an empty title when there
            // is no main window.
            if (owner != null && owner.IsVisible)
                result = MessageBox.Show(owner, message, owner.Title, buttons, image);
            else
                result = MessageBox.Show(message, owner == null ? string.Empty : owner.Title, buttons, image);

            // WPF's answer is turned into the program's own MsgBoxResult; OK, Yes and No map one
            // to one.
            switch (result)
            {
                case MessageBoxResult.OK:
                    return MsgBoxResult.OK;
                case MessageBoxResult.Yes:
                    return MsgBoxResult.Yes;
                case MessageBoxResult.No:
                    return MsgBoxResult.No;
                default:
                    // Closing the box without an answer counts as cancel.
                    return MsgBoxResult.Cancel;
            }
        }
    }
}
