/*
 * Each public method shows one WPF message box through the shared Show helper and maps the pressed
 * button to a MsgBoxResult; the question methods use the question icon, and the one-button methods
 * only inform and return nothing.
 */
namespace Qualero.LineGene.Common.Control
{
    using System.Windows;
    using Qualero.LineGene.MsgBoxHelper;

    /// <summary>
    /// Shows the MsgBox messages of this program in WPF message boxes; App registers it as
    /// MsgBox.Current. The caption is the main window's title.
    /// </summary>
    public class WpfMsgBox : IMsgBox
    {
        public MsgBoxResult ShowYesNo(string message)
        {
            // Any result other than Yes maps to No.
            return Show(message, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes ? MsgBoxResult.Yes : MsgBoxResult.No;
        }

        public MsgBoxResult ShowYesNoCancel(string message)
        {
            switch (Show(message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes:
                    return MsgBoxResult.Yes;
                case MessageBoxResult.No:
                    return MsgBoxResult.No;
                // Cancel, closing the box and any other result all land here.
                default:
                    return MsgBoxResult.Cancel;
            }
        }

        public MsgBoxResult ShowOkCancel(string message)
        {
            return Show(message, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK ? MsgBoxResult.OK : MsgBoxResult.Cancel;
        }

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

        private static MessageBoxResult Show(string message, MessageBoxButton button, MessageBoxImage image)
        {
            // Without a running application or main window, the box has no owner and an empty
            // caption; with one, the main window owns it, so the box stays in front of that window
            // and takes its title.
            Window owner = Application.Current == null ? null : Application.Current.MainWindow;
            return owner == null
                ? MessageBox.Show(message, string.Empty, button, image)
                : MessageBox.Show(owner, message, owner.Title, button, image);
        }
    }
}
