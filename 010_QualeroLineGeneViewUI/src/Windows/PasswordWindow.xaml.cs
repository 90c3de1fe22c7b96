/*
 * Modal password prompt whose check is supplied by the caller through VerifyPassword. OK closes
 * with a true result when the check passes. Otherwise it warns and keeps the window open for
 * another try.
 */
using Qualero.LineGene.MsgBoxHelper;
using System;
using System.Windows;
using System.Windows.Controls;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        /// <summary>
        /// Verify password
        /// </summary>
        public Predicate<string> VerifyPassword { get; set; }
        
        public PasswordWindow()
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            txtPassword.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // With no predicate assigned, any input, even an empty one, is accepted.
            if (VerifyPassword == null || VerifyPassword(txtPassword.Password))
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("PasswordWindow.InvalidPassword"));
                // Selecting the entry lets the next keystrokes replace the rejected password.
                txtPassword.SelectAll();
            }
        }
    }
}
