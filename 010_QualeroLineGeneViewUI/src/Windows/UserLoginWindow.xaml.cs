/*
 * Implements the login dialog for an upper service. The constructor lists the saved server
 * addresses, and the Load handler and the address TextChanged handler prefill the user name,
 * password and auto-login box from saved records. On OK, the dialog connects to the upper service
 * (or reconnects if the address differs) inside a wait box, then logs in. On success it saves the
 * credentials, publishes the user set and available instruments on UpperService's static members,
 * and closes with DialogResult true. On failure it shows a warning that matches the result.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.MsgBoxHelper;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// UserLoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserLoginWindow : Window
    {
        /// <summary>
        /// Used only to record connection exceptions thrown in btnOk_Click.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        public UserLoginWindow()
        {
            InitializeComponent();
            // Field 0 of each saved record is the server address, and only that field is shown in
            // the combo box; a null list leaves the box empty.
            List<string[]> userRecords = UserManagementHelper.AllUserData();
            if (userRecords != null)
            {
                for (int i = 0; i < userRecords.Count; i++)//先添加
                {
                    string[] fields = userRecords[i];
                    cmbUpperService.Items.Add(fields[0]);

                }
            }

            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // This tests the untrimmed Text, so a whitespace-only address passes here and is
            // trimmed to an empty string below.
            if(cmbUpperService.Text==String.Empty)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.NoIPEmpty"));
                return;
            }
            string addr = cmbUpperService.Text.Trim();
            string userName = txtUserName.Text.Trim();
            string password = txtPassword.Password.Trim();
            bool autoLogin = false;
            // IsChecked is a nullable bool, so only an explicit true turns on auto-login; both
            // false and null leave it off.
            if (chkAutomaticlogin.IsChecked == true)
            {
                autoLogin = true;
            }
            if (userName == string.Empty || password == string.Empty)
            {

                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.NoUserPassword"));
                return;

            }
            else
            {
                UserLoginResult ret = null;

               // ret is assigned inside the lambda and read after Process returns. If connecting
               // throws, the lambda returns early, ret stays null, and only the error box is
               // shown.
               WaitBoxHelper.WaitBox.Process((x) =>
                {
                    try
                    {
                        if (UpperService.Current.IsConnected)
                        {
                            // An existing connection to the same address is reused. For a
                            // different address, the steps run in order: end the user session,
                            // close the connection, wait one second, then connect to the new TCP
                            // address.
                            if (addr != UpperService.Current.ConnectedAddress.Address)
                            {
                                UpperService.Current.UserServProvider.DoDisconnect();
                                UpperService.Current.Close();
                                System.Threading.Thread.Sleep(1000);
                                UpperService.Current.Connect(InstrumentAddress.CreateTcpAddress(addr));
                            }
                        }
                        else
                        {
                            UpperService.Current.Connect(InstrumentAddress.CreateTcpAddress(addr));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex.Message);
                        MsgBox.ShowError(I18nHelper.GetMessage("FailedToConnectUpper", addr));
                        return;
                    }
                   
                  // The plate's well count is sent along with the credentials as an int.
                  ret = UpperService.Current.UserServProvider.DoUserLogin(
                                      new UserInfo() { UserName = userName, Password = password },
                                      (int)AppCommon.PlateType.WellCount);

                }, I18nHelper.GetMessage("WaitBox.UserLogin")
               
                );

                if (ret != null)
                {
                    if (ret.Result == UserLoginResults.Successful)
                    {

                        // Credentials are saved only after a successful login, so failed attempts
                        // never reach the saved records.
                        UserManagementHelper.SaveUser(addr, userName, password, autoLogin);
                        UpperService.CurrentUserSet = ret.CurrentUserSet;
                        UpperService.UpperInstrumentsInfo.AvailableInstruments = ret.AvailableInstruments;
                        MsgBox.ShowInformation(I18nHelper.GetMessage("UserLoginWindow.LoginSuccessful"));
                        // Setting DialogResult returns true to the caller of ShowDialog. The
                        // home-page reload below runs after Close, and is skipped when there is no
                        // home page or when the app is in single or pad-simple mode.
                        this.DialogResult = true;
                        this.Close();
                        if (AppCommon.HomePage != null && !AppHelper.IsSingleMode && !AppHelper.IsPadSimpleMode)
                        {
                            AppCommon.LoadRecentFiles();

                            AppCommon.HomePage.CreateAllTemplate();
                        }


                    }
                    else
                    {
                        // A result not listed here falls to the default case and shows no message.
                        switch (ret.Result)
                        {
                            case UserLoginResults.Disabled:
                                MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Disabled"));
                                break;
                            case UserLoginResults.Locked:
                                MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Locked"));
                                break;
                            case UserLoginResults.InvalidPwd:
                                MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.InvalidPassword"));
                                // Selects the password so the user can type over it right away.
                                this.txtPassword.SelectAll();
                                break;
                            case UserLoginResults.InvalidUserName:
                                MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.InvalidUsername"));
                                break;
                            case UserLoginResults.Exception:
                                MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Failed"));
                                break;
                            case UserLoginResults.InsufficientPermission:
                                MsgBox.ShowWarning(I18nHelper.GetMessage("UserLoginWindow.Denied"));
                                break;
                            default:
                                break;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Prefills the form from the first saved record: field 0 is the address, field 1 the
        /// auto-login flag, and fields 2 and 3 the user name and password, decrypted with
        /// DecryptDES. A record whose flag is neither "AutomaticLogin" nor a single space leaves
        /// the controls unchanged.
        /// </summary>
        private void UserLogin_Load(object sender, RoutedEventArgs e)
        {

            string[] rowition = UserManagementHelper.FirstUserData();
            if (rowition == null)
            {
                // With no saved record, fixed default values are filled in and auto-login is
                // unchecked.
                cmbUpperService.Text = "127.0.0.1";
                txtUserName.Text = "admin";
                txtPassword.Password = "admin";
                chkAutomaticlogin.IsChecked = false;
            }
            else if (rowition != null && rowition[1] == "AutomaticLogin")
            {
                cmbUpperService.Text = rowition[0];
                txtUserName.Text = new EncryptionHelper().DecryptDES(rowition[2]);
                txtPassword.Password = new EncryptionHelper().DecryptDES(rowition[3]);
                chkAutomaticlogin.IsChecked = true;

            }
            else if (rowition != null && rowition[1] == " ")
            {
                // A flag of a single space restores the same fields as an auto-login record, but
                // leaves the box unchecked.
                cmbUpperService.Text = rowition[0];
                txtUserName.Text = new EncryptionHelper().DecryptDES(rowition[2]);
                txtPassword.Password = new EncryptionHelper().DecryptDES(rowition[3]);
                chkAutomaticlogin.IsChecked = false;
            }

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Re-reads the auto-login file on every text change; a missing file leaves the fields as
        /// they are.
        /// </summary>
        private void cmbUpperService_TextChanged(object sender, TextChangedEventArgs e)
        {
            //根据选择的服务器IP,自动填充用户名和密码及勾选记住密码
            string path = AppHelper.Config.GetAutoLoginFilePath();
            if (!File.Exists(path))
            {
                return;
            }
            String[] words = File.ReadAllLines(path);
            for (int i = 0; i < words.Length; i++)//循环读取每行
            {
                // Each line holds comma-separated fields in the same order as the records used by
                // UserLogin_Load.
                string[] word = words[i].Split(',');
              
                // The first line whose address equals the current text and is marked
                // AutomaticLogin fills the fields and returns. Every non-matching line before it
                // clears the fields, so when no line matches they end up empty; an empty file
                // clears nothing.
                if (word[0] == cmbUpperService.Text&&word[1]=="AutomaticLogin")
                {
                    txtUserName.Text = new EncryptionHelper().DecryptDES(word[2]);
                    txtPassword.Password = new EncryptionHelper().DecryptDES(word[3]);
                    chkAutomaticlogin.IsChecked = true;
                    return;
                }
                txtUserName.Text = null;
                txtPassword.Password = null;
                chkAutomaticlogin.IsChecked = false;
            }
        }

    }
}
