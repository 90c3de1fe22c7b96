/*
 * Runs a dialog to enter a user's details in add or edit mode. The mode is fixed by the
 * constructor, and ShowControl uses it to show or hide the password fields and the account status
 * controls. Input to the ID box is filtered to digits by separate key-down, text-input and paste
 * handlers. OK checks the user name in both modes. In add mode it also checks the password rules
 * and that the name is not already in UpperService's user list, then sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Qualero.LineGene.MsgBoxHelper;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// UserUpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserUpdateWindow : Window
    {
        /// <summary>
        /// This is set once by the constructor and decides both the layout and which checks
        /// btnOk_Click runs.
        /// </summary>
        private bool IsAddMode;

        /// <summary>
        /// 用户管理界面
        /// </summary>
        /// <param name="isAddMode">是否是增加模式</param>
        public UserUpdateWindow(bool isAddMode)
        {
            InitializeComponent();
            this.Owner = System.Windows.Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            IsAddMode = isAddMode;
            ShowControl();
        }

        /// <summary>
        /// 根据当前的mode设置界面
        /// </summary>
        private void ShowControl()
        {
            if (IsAddMode)
            {
                this.Title = I18nHelper.GetMessage("UserUpdateWindow.AddUser");
                StkDisabledAccount.Visibility = Visibility.Collapsed;
                lbDisabledAccount.Visibility = Visibility.Collapsed;
                StkUnlockUser.Visibility = Visibility.Collapsed;
                lbUnlockUser.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Edit mode hides the password rows and moves both buttons 200 units up.
                StkDisabledAccount.Visibility = Visibility.Visible;
                lbDisabledAccount.Visibility = Visibility.Visible;
                this.Title = I18nHelper.GetMessage("UserUpdateWindow.UpdateUser");
                txtPassword.Visibility = Visibility.Collapsed;
                txtConfirmPassword.Visibility = Visibility.Collapsed;
                lbPassword.Visibility = Visibility.Collapsed;
                lbConfirmPassword.Visibility = Visibility.Collapsed;
                lbUnlockUser.Visibility = Visibility.Collapsed;
                btnOK.Margin = new Thickness(0, -200, 0, 0);
                btnCancel.Margin = new Thickness(20, -200, 0, 0);
            }
        }

        /// <summary>
        /// 限制用户ID只能输入数字，检查字符串是否只包含数字
        /// </summary>
        /// <param name="_string">input string</param>
        /// <returns>"True" is only number, "False" not only number</returns>
        public static bool isNumberic(string _string)
        {
            // Null or empty input returns false, so an empty paste or input is rejected.
            // Char.IsDigit accepts any Unicode decimal digit, not only 0 to 9.
            if (string.IsNullOrEmpty(_string)) return false;
            foreach (char item in _string)
            {
                if (!Char.IsDigit(item)) return false;
            }
            return true;
        }

        /// <summary>
        /// 限制用户ID只能输入数字，粘贴事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtID_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste that holds no text at all is cancelled as well.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                string strStream = (String)e.DataObject.GetData(typeof(String));
                if (!isNumberic(strStream))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// 限制UserName textbox不能输入space
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtID_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A WPF TextBox does not raise PreviewTextInput for the space key, so space has to be
            // blocked here at key-down.
            if (e.Key == Key.Space)
                e.Handled = true;
        }

        /// <summary>
        /// 限制用户ID只能输入数字，输入事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk is checked on its own, so the filter only tests the characters
            // being added.
            if (!isNumberic(e.Text))
            {
                e.Handled = true;
            }
            else e.Handled = false;
        }

        #region Event handlers

        /// <summary>
        /// 用户信息确认事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // A name of only spaces fails here before the empty check; spaces inside the name are
            // allowed.
            if (txtUserName.Text.StartsWith(" ") || txtUserName.Text.EndsWith(" "))
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.UserNameCannotStartOrEndWithSpace"));
                return;
            }
            if (txtUserName.Text == string.Empty)
            {
                MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.NoEmpUser"));
                return;
            }
            // Edit mode checks only the user name.
            if (IsAddMode == true)
            {
                if (txtPassword.Password.Contains(" "))
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PasswordCannotContainsSpace"));
                    return;
                }
                if (txtPassword.Password == string.Empty)
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.NoEmpPassword"));
                    return;
                }
                // The two passwords must match exactly, case included.
                if (!txtPassword.Password.Equals(txtConfirmPassword.Password))
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.InconsistentPassword"));
                    return;
                }
                // The user list is queried only after all local checks pass.
                if (IsUserExist() == true)
                {
                    MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.UserExist"));
                    txtUserName.Focus();
                    txtUserName.SelectAll();
                    return;
                }
            }
            //基本信息都没有问题
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 取消按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false.
            Close();
        }
        #endregion

        #region 私有函数 私有函数
        /// <summary>
        /// 连接数据库，是否存在相同用户
        /// </summary>
        /// <returns>存在：true，不存在：false</returns>
        private bool IsUserExist()
        {
            bool _isExist = false;
            List<LineGene.Models.UserInfo> _users = Services.UpperService.Current.UserServProvider.UserQuery();
            foreach (var user in _users)
            {
                // The match is exact and case-sensitive, so "Admin" and "admin" count as different
                // users. The loop keeps going after a match, but the result is the same.
                if (user.UserName.Equals(txtUserName.Text.Trim()))
                {
                    _isExist = true;
                }
            }
            return _isExist;
        }
        #endregion

    }
}
