/*
 * Dialog that changes a password. btnOk_Click trims the three password boxes and rejects empty or
 * mismatched input. It then builds a ChangePasswordSet for either the user passed to the
 * constructor or the currently signed-in user, and turns the service result into a message. Reset
 * clears the boxes and focuses the old-password box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {

        private UserInfo userInfo;

        public ChangePasswordWindow(UserInfo userInfo = null)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            this.userInfo = userInfo;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Trimming drops leading and trailing spaces, so " abc" and "abc" are treated as the
            // same password.
            string oldPassword = this.txtOldPassword.Password.Trim();
            string newPassword = this.txtNewPassword.Password.Trim();
            string confirmNewPassword = this.txtConfirmNewPassword.Password.Trim();

            if (oldPassword == string.Empty || newPassword == string.Empty || confirmNewPassword == string.Empty)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("ChangePasswordWindow.NoPassword"));
                // When the window is shown with ShowDialog, setting DialogResult closes it, so a
                // validation failure ends the dialog instead of allowing a retry.
                this.DialogResult = false;
                return;
            }

            if (newPassword != confirmNewPassword)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("ChangePasswordWindow.InconsistentPassword"));
                this.DialogResult = false;
                return;
            }

            ChangePasswordSet cntVal = new ChangePasswordSet();
            cntVal.NewPassword = newPassword;
            cntVal.OldPassword = oldPassword;
            if (userInfo != null)
            {
                var list = UpperService.Current.UserServProvider.UserQuery();
                // The passed user is looked up again by UserID in the service's user list. If no
                // user matches, ElementAtOrDefault(0) gives null, and that null User is sent to
                // ChangePassword.
                cntVal.User = list.Where(x => x.UserID == userInfo.UserID).ElementAtOrDefault(0);
            }
            else
            {
                cntVal.User = UpperService.CurrentUserSet.UserInfo;
            }
            ChangePasswordResults results = UpperService.Current.UserServProvider.ChangePassword(cntVal);

            if (results == ChangePasswordResults.ChangeSuccess)
            {
                MessageBox.Show(I18nHelper.GetMessage("ChangePasswordWindow.ChangeSuccess"));
                this.DialogResult = true;
                this.Close();
            }

            else if (results == ChangePasswordResults.OldPasswordWrong)
            {
                // DialogResult is left unset here, so the dialog stays open with the old password
                // selected for retyping.
                MessageBox.Show(I18nHelper.GetMessage("ChangePasswordWindow.OldPasswordWrong"));
                this.txtOldPassword.Focus();
                this.txtOldPassword.SelectAll();
            }
            else
            {
                MessageBox.Show(I18nHelper.GetMessage("ChangePasswordWindow.ChangeFail"));
                this.DialogResult = false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            this.txtOldPassword.Clear();
            this.txtNewPassword.Clear();
            this.txtConfirmNewPassword.Clear();
            this.txtOldPassword.Focus();
        }
    }
}
