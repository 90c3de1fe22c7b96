/*
 * Dialog for entering an instrument serial number, accepted only as exactly 6 or 9 digits after
 * trimming. SerialNo reads and writes the text box directly, so after OK it returns the trimmed
 * text. A valid entry closes the dialog with a true result; an invalid one shows a warning and
 * keeps the text selected for correction.
 */
using Qualero.LineGene.MsgBoxHelper;
using Qualero.LineGene.Services;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Windows
{
	public partial class SerialNoWindow : Window
	{
		public string SerialNo { get { return txtSerialNo.Text; } set { txtSerialNo.Text = value; } }

		public SerialNoWindow()
		{
			this.InitializeComponent();

			this.Owner = Application.Current.MainWindow;
			this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
		}
        private void OKButtonClick(object sender, RoutedEventArgs e)
        {
			// The trimmed text is written back so that SerialNo later returns it without
			// surrounding spaces.
			txtSerialNo.Text = txtSerialNo.Text.Trim();
            // " 123456 " becomes "123456" and passes; "1234567" fails both patterns.
            if (Regex.IsMatch(txtSerialNo.Text, @"^\d{9}$")||Regex.IsMatch(txtSerialNo.Text, @"^\d{6}$"))
            {
                this.DialogResult = true;

            }
            else
            {
                // The finally block reselects and refocuses the text even if showing the warning
                // throws.
                try
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("SerialNoWindow.WrongSerialNo"));
                }
                finally
                {
                    txtSerialNo.SelectAll();
                    txtSerialNo.Focus();
                }
            }
        }

		private void CancelButtonClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
