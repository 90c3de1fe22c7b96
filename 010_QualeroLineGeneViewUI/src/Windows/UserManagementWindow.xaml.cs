/*
 * Shows the user accounts in a grid and lets the operator add, edit, delete or change the password
 * of an account. The constructor fills the permission label map and loads all users from
 * UserServProvider.UserQuery into Refresh. Refresh turns each UserInfo into a MyUserInfo display
 * row with localized yes/no text, formatted timestamps and a comma-joined permission list. Each
 * click handler checks the grid selection, opens a modal dialog, writes through UserServProvider,
 * and on a result of 1 reloads the users and calls Refresh again. Update_Click rebuilds a UserInfo
 * from the display strings that Refresh produced, so the two must agree on formats. When the
 * edited account is the logged-in one, UpdateCurrentUserSet replaces the shared
 * UpperService.CurrentUserSet.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Qualero.LineGene.View.UI.Windows
{
    /// <summary>
    /// 用户管理对话框.xaml 的交互逻辑
    /// </summary>
    public partial class UserManagementWindow : Window
    {
        /// <summary>
        /// Maps the fixed keys 1 to 4 to localized labels for the permission codes user:manage,
        /// exper:run, exper:view and exper:manage, in that order. It is filled once in the
        /// constructor and read only by Refresh.
        /// </summary>
        private Dictionary<int, string> transform = new Dictionary<int, string>();
        public UserManagementWindow()
        {
            // InitializeComponent has to run first because it creates gridProducts, which Refresh
            // assigns below.
            InitializeComponent();
            // The map must be filled before Refresh runs, because Refresh indexes it directly and
            // a missing key would throw KeyNotFoundException.
            transform.Add(1, I18nHelper.GetMessage("UserUpdateWindow.UserManage"));
            transform.Add(2, I18nHelper.GetMessage("UserUpdateWindow.ExperRun"));
            transform.Add(3, I18nHelper.GetMessage("UserUpdateWindow.ExperView"));
            transform.Add(4, I18nHelper.GetMessage("UserUpdateWindow.ExperManage"));

            List<UserInfo> usersInfoList = UpperService.Current.UserServProvider.UserQuery();
            this.Refresh(usersInfoList);
        }

        /// <summary>
        /// 刷新DataGrid
        /// </summary>
        private void Refresh(List<UserInfo> userInfos)
        {
            // Each call builds a new row list and assigns it as ItemsSource, so the grid is
            // rebound with a complete new set of rows rather than edited row by row.
            IList<MyUserInfo> myUserInfoList = new List<MyUserInfo>();
            foreach (UserInfo userInfo in userInfos)
            {
                MyUserInfo myUserInfo = new MyUserInfo();
                myUserInfo.UserID = userInfo.UserID;
                myUserInfo.UserName = userInfo.UserName;
                myUserInfo.Password = userInfo.Password;
                myUserInfo.PasswordSalt = userInfo.PasswordSalt;

                // The booleans become localized YES/NO text. Update_Click later tests Locked and
                // Disabled by comparing against the same YES message, so both places must keep
                // using the same message key.
                if (userInfo.Disabled)
                    myUserInfo.Disabled = I18nHelper.GetMessage("UserManagementWindow.YES");
                else
                    myUserInfo.Disabled = I18nHelper.GetMessage("UserManagementWindow.NO");
                if (userInfo.Locked)
                    myUserInfo.Locked = I18nHelper.GetMessage("UserManagementWindow.YES");
                else
                    myUserInfo.Locked = I18nHelper.GetMessage("UserManagementWindow.NO");

                // The creation time is stored as text, and Update_Click parses it back with
                // Convert.ToDateTime. Precision below one second is dropped on that round trip.
                myUserInfo.CreateTime = userInfo.CreateTime.ToString("yyyy-MM-dd HH:mm:ss");
                // A DateTime that was never set holds default(DateTime), which formats as
                // 0001-01-01. Only the date part is compared, so such a value shows as an empty
                // cell; for example, a user who never logged in gets a blank LastLoginTime.
                // Update_Click treats the empty string as "not set" and skips parsing it.
                if (userInfo.LastLoginTime.ToString("yyyy-MM-dd") == "0001-01-01")
                    myUserInfo.LastLoginTime = String.Empty;
                else
                    myUserInfo.LastLoginTime = userInfo.LastLoginTime.ToString("yyyy-MM-dd HH:mm:ss");

                myUserInfo.LastLoginAddress = userInfo.LastLoginAddress;

                // Uses the same default-date test as above, so an account that was never locked
                // shows an empty lock time.
                if (userInfo.LastLockedTime.ToString("yyyy-MM-dd") == "0001-01-01")
                    myUserInfo.LastLockedTime = String.Empty;
                else
                    myUserInfo.LastLockedTime = userInfo.LastLockedTime.ToString("yyyy-MM-dd HH:mm:ss");

                myUserInfo.FailedPasswordAttemptCount = userInfo.FailedPasswordAttemptCount;

                // permission stays null when the user has none of the four known codes, which
                // leaves the cell empty. i works as a "first label written" flag: the first match
                // assigns its label alone and each later match appends ", " and its label. For
                // example, the codes [exper:run, exper:view] give "label2, label3". Unknown codes
                // are skipped without touching i, and the labels follow the order that
                // GetPermissions returns.
                string permission = null;
                int i = 0;
                // This makes one GetPermissions call per listed user, so each refresh makes as
                // many service calls as there are accounts.
                List<string> permissions = UpperService.Current.UserServProvider.GetPermissions(userInfo.UserID);
                foreach (var temp in permissions)
                {
                    if (temp == "user:manage")
                    {
                        if (i == 0)
                        {
                            permission = transform[1];
                            i++;
                        }
                        else
                        {
                            permission = permission + ", " + transform[1];
                        }
                    }
                    else if (temp == "exper:run")
                    {
                        if (i == 0)
                        {
                            permission = transform[2];
                            i++;
                        }
                        else
                        {
                            permission = permission + ", " + transform[2];
                        }
                    }
                    else if (temp == "exper:view")
                    {
                        if (i == 0)
                        {
                            permission = transform[3];
                            i++;
                        }
                        else
                        {
                            permission = permission + ", " + transform[3];
                        }
                    }
                    else if (temp == "exper:manage")
                    {
                        if (i == 0)
                        {
                            permission = transform[4];
                            i++;
                        }
                        else
                        {
                            permission = permission + ", " + transform[4];
                        }
                    }
                }
                myUserInfo.Permission = permission;
                myUserInfoList.Add(myUserInfo);
            }
            this.gridProducts.ItemsSource = myUserInfoList;
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void Del_Click(object sender, RoutedEventArgs e)
        {
            // Rejects a selection of more than one row. An empty selection passes this check and
            // is caught by the null test on SelectedItem below. ChangePassword_Click and
            // Update_Click use the same guard.
            if (this.gridProducts.SelectedItems.Count > 1)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectOnlyOneLine"));
                return;
            }

            MyUserInfo myUserInfo = this.gridProducts.SelectedItem as MyUserInfo;

            if (myUserInfo != null)
            {
                // An account whose name is exactly "admin" cannot be deleted. string.Equals is
                // ordinal here, so the match is case-sensitive.
                if (myUserInfo.UserName.Equals("admin"))
                {
                    MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.AdminCannotBeDeleted"));
                    return;
                }
                MsgBoxResult msgresult = MsgBoxHelper.MsgBox.ShowYesNo(I18nHelper.GetMessage("UserManagementWindow.IsDelete"));
                if (msgresult == MsgBoxResult.Yes)
                {
                    // A DelUser result of 1 counts as success. Any other value shows the failure
                    // message, and the grid is not reloaded.
                    if (UpperService.Current.UserServProvider.DelUser(myUserInfo.UserID) == 1)
                    {
                        List<UserInfo> usersInfoList = UpperService.Current.UserServProvider.UserQuery();
                        this.Refresh(usersInfoList);
                        MsgBoxHelper.MsgBox.ShowInformation(I18nHelper.GetMessage("UserManagementWindow.DeleteSuccess"));
                    }
                    else
                    {
                        MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.DeleteFail"));
                    }
                }
            }
            else
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectLine"));
            }
        }

        /// <summary>
        /// 添加用户
        /// </summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Passing true opens the dialog in add mode; Update_Click passes false. Its controls
            // are read only after ShowDialog returns true.
            UserUpdateWindow userUpdateWindow = new UserUpdateWindow(true);
            if (userUpdateWindow.ShowDialog() == true)
            {
                // Each new account gets a fresh random salt. The stored Password is the MD5 of the
                // salt followed by the plain password, and the salt is saved next to it so the
                // same concatenation can be recomputed later. Update_Click uses the same scheme.
                EncryptionHelper encryptionHelper = new EncryptionHelper();
                string falt = encryptionHelper.GetRandomString();
                UserInfo userInfo = new UserInfo();
                userInfo.UserName = userUpdateWindow.txtUserName.Text;
                userInfo.Password = encryptionHelper.Md5Encrypt(falt + userUpdateWindow.txtPassword.Password);
                userInfo.PasswordSalt = falt;
                userInfo.Disabled = false;
                userInfo.Locked = false;
                // LastLoginTime and LastLockedTime keep their default values here, which Refresh
                // then shows as blank cells.
                userInfo.CreateTime = System.DateTime.Now;
                if (UpperService.Current.UserServProvider.AddUser(userInfo) == 1)
                {
                    List<UserInfo> usersInfoList = UpperService.Current.UserServProvider.UserQuery();
                    // The new account's ID is read from the last entry of the reloaded list, and
                    // every permission row added below is attached to that ID.
                    int userID = usersInfoList.Last().UserID;
                    // One UserPermission object is reused: each block overwrites UserID and
                    // Permission before calling AddPermissions. A result of 0 shows a warning, but
                    // the remaining permissions and the refresh still run.
                    UserPermission permission = new UserPermission();
                    if (userUpdateWindow.UserManage.IsChecked == true)
                    {
                        permission.UserID = userID;
                        permission.Permission = "user:manage";
                        if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                            MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsAddFail"));
                    }
                    if (userUpdateWindow.ExperRun.IsChecked == true)
                    {
                        permission.UserID = userID;
                        permission.Permission = "exper:run";
                        if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                            MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsAddFail"));
                    }
                    if (userUpdateWindow.ExperView.IsChecked == true)
                    {
                        permission.UserID = userID;
                        permission.Permission = "exper:view";
                        if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                            MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsAddFail"));
                    }
                    if (userUpdateWindow.ExperManage.IsChecked == true)
                    {
                        permission.UserID = userID;
                        permission.Permission = "exper:manage";
                        if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                            MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsAddFail"));
                    }
                    // The list was loaded before the permissions were added. Refresh fetches
                    // permissions per user on its own, so the new permissions still appear in the
                    // grid.
                    this.Refresh(usersInfoList);
                }
                else
                {
                    MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.AddFail"));
                }
            }

        }

        /// <summary>
        /// 修改了密码
        /// </summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if (this.gridProducts.SelectedItems.Count > 1)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectOnlyOneLine"));
                return;
            }

            MyUserInfo myUserInfo = this.gridProducts.SelectedItem as MyUserInfo;

            if (myUserInfo == null)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectLine"));
                return;
            }
            // Only UserID is filled in; that is all ChangePasswordWindow receives about the
            // account. The grid is reloaded only when the dialog returns true.
            UserInfo userInfo = new UserInfo();
            userInfo.UserID = myUserInfo.UserID;
            ChangePasswordWindow win = new ChangePasswordWindow(userInfo);
            win.Owner = this;
            if (win.ShowDialog() == true)
            {
                List<UserInfo> usersInfoList = UpperService.Current.UserServProvider.UserQuery();
                this.Refresh(usersInfoList);
            }
        }

        /// <summary>
        /// 更新用户信息
        /// </summary>
        ///<param name="sender"></param>
        ///<param name="e"></param>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (this.gridProducts.SelectedItems.Count > 1)
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectOnlyOneLine"));
                return;
            }
            // The edit-mode dialog is created before the selection is checked. It is then
            // prefilled from the selected row and from the user's stored permissions.
            EncryptionHelper encryptionHelper = new EncryptionHelper();
            UserUpdateWindow userUpdateWindow = new UserUpdateWindow(false);
            MyUserInfo myUserInfo = this.gridProducts.SelectedItem as MyUserInfo;
            if (myUserInfo != null)
            {
                if (myUserInfo.UserName.Equals("admin"))
                {
                    MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.AdminCannotBeUpdate"));
                    return;
                }
                // Ticks the check box for each known permission the user already holds. Unknown
                // codes are ignored, and boxes with no match keep the dialog's initial state.
                List<string> permissions = UpperService.Current.UserServProvider.GetPermissions((this.gridProducts.SelectedItem as MyUserInfo).UserID);
                foreach (string per in permissions)
                {
                    if (per == "user:manage")
                        userUpdateWindow.UserManage.IsChecked = true;
                    else if (per == "exper:run")
                        userUpdateWindow.ExperRun.IsChecked = true;
                    else if (per == "exper:view")
                        userUpdateWindow.ExperView.IsChecked = true;
                    else if (per == "exper:manage")
                        userUpdateWindow.ExperManage.IsChecked = true;
                }

                // The lock state is read back from the display text. For a locked user the unlock
                // options are shown and OK/Cancel are moved up with a top margin of -100;
                // otherwise the options are collapsed. The visibility of StkUnlockUser is later
                // used to decide whether the unlock choice applies.
                if (myUserInfo.Locked == I18nHelper.GetMessage("UserManagementWindow.YES"))
                {
                    userUpdateWindow.StkUnlockUser.Visibility = Visibility.Visible;
                    userUpdateWindow.lbUnlockUser.Visibility = Visibility.Visible;
                    userUpdateWindow.btnOK.Margin = new Thickness(0, -100, 0, 0);
                    userUpdateWindow.btnCancel.Margin = new Thickness(20, -100, 0, 0);
                }
                else
                {
                    userUpdateWindow.StkUnlockUser.Visibility = Visibility.Collapsed;
                    userUpdateWindow.lbUnlockUser.Visibility = Visibility.Collapsed;
                }
                userUpdateWindow.txtUserName.Text = myUserInfo.UserName;
                // The password box starts empty, so leaving it empty keeps the existing hash and
                // salt. NotUnlockUser is preselected, so a locked user stays locked unless the
                // operator chooses to unlock.
                userUpdateWindow.txtPassword.Password = null;
                userUpdateWindow.NotUnlockUser.IsChecked = true;
                if (myUserInfo.Disabled == I18nHelper.GetMessage("UserManagementWindow.YES"))
                    userUpdateWindow.DisabledAccount.IsChecked = true;
                else
                    userUpdateWindow.NotDisabledAccount.IsChecked = true;

                if (userUpdateWindow.ShowDialog() == true)
                {
                    UserInfo userInfo = new UserInfo();
                    string falt = encryptionHelper.GetRandomString();
                    userInfo.UserID = myUserInfo.UserID;
                    userInfo.UserName = userUpdateWindow.txtUserName.Text;
                    // A non-empty entry gets a new salt and hash. Otherwise the row's Password and
                    // PasswordSalt are copied back; Refresh took these unchanged from UserInfo.
                    if (userUpdateWindow.txtPassword.Password != String.Empty)
                    {
                        userInfo.Password = encryptionHelper.Md5Encrypt(falt + userUpdateWindow.txtPassword.Password);
                        userInfo.PasswordSalt = falt;
                    }
                    else
                    {
                        userInfo.Password = myUserInfo.Password;
                        userInfo.PasswordSalt = myUserInfo.PasswordSalt;
                    }

                    if (userUpdateWindow.DisabledAccount.IsChecked == true)
                        userInfo.Disabled = true;
                    else
                        userInfo.Disabled = false;

                    // The unlock choice only counts when the options were shown, which means the
                    // user was locked. Unlocking clears Locked and resets
                    // FailedPasswordAttemptCount to 0, while keeping the lock preserves the
                    // current count. When the options are hidden, only the count is copied over.
                    if (userUpdateWindow.StkUnlockUser.Visibility == Visibility.Visible)
                    {
                        if (userUpdateWindow.UnlockUser.IsChecked == true)
                        {
                            userInfo.Locked = false;
                            userInfo.FailedPasswordAttemptCount = 0;
                        }
                        else
                        {
                            userInfo.Locked = true;
                            userInfo.FailedPasswordAttemptCount = myUserInfo.FailedPasswordAttemptCount;
                        }
                    }
                    else
                    {
                        userInfo.FailedPasswordAttemptCount = myUserInfo.FailedPasswordAttemptCount;
                    }
                    // The timestamps are rebuilt from the strings Refresh produced. An empty
                    // string means the value was never set, so that field is left unassigned. Text
                    // that does not parse makes Convert.ToDateTime throw FormatException.
                    userInfo.CreateTime = Convert.ToDateTime(myUserInfo.CreateTime);
                    if (myUserInfo.LastLoginTime != String.Empty)
                        userInfo.LastLoginTime = Convert.ToDateTime(myUserInfo.LastLoginTime);
                    userInfo.LastLoginAddress = myUserInfo.LastLoginAddress;
                    if (myUserInfo.LastLockedTime != String.Empty)
                        userInfo.LastLockedTime = Convert.ToDateTime(myUserInfo.LastLockedTime);

                    // After a successful update, the permissions are replaced as a whole: all of
                    // the user's rows are deleted, then each ticked box is added again. For
                    // example, if the user held exper:run and exper:view and the operator unticks
                    // view, both rows are deleted and only exper:run is re-added. A failed add
                    // shows a warning and the loop continues.
                    if (UpperService.Current.UserServProvider.UpdateUserInfo(userInfo) == 1)
                    {
                        UpperService.Current.UserServProvider.DeletePermissions(userInfo.UserID);
                        // The list is loaded before the permissions are rewritten. This is
                        // harmless because Refresh re-reads permissions for each user.
                        List<UserInfo> usersInfoList = UpperService.Current.UserServProvider.UserQuery();
                        UserPermission permission = new UserPermission();
                        if (userUpdateWindow.UserManage.IsChecked == true)
                        {
                            permission.UserID = userInfo.UserID;
                            permission.Permission = "user:manage";
                            if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsUpdateFail"));
                        }
                        if (userUpdateWindow.ExperRun.IsChecked == true)
                        {
                            permission.UserID = userInfo.UserID;
                            permission.Permission = "exper:run";
                            if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsUpdateFail"));
                        }
                        if (userUpdateWindow.ExperView.IsChecked == true)
                        {
                            permission.UserID = userInfo.UserID;
                            permission.Permission = "exper:view";
                            if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsUpdateFail"));
                        }
                        if (userUpdateWindow.ExperManage.IsChecked == true)
                        {
                            permission.UserID = userInfo.UserID;
                            permission.Permission = "exper:manage";
                            if (UpperService.Current.UserServProvider.AddPermissions(permission) == 0)
                                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.PermissionsUpdateFail"));
                        }

                        // When the edited account is the logged-in one, the shared session is
                        // refreshed so the new name and permissions take effect immediately.
                        if (UpperService.CurrentUserSet.UserInfo.UserID == userInfo.UserID)
                        {
                            this.UpdateCurrentUserSet(userInfo);
                        }
                        this.Refresh(usersInfoList);
                    }
                    else
                    {
                        MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.UpdateFail"));
                    }
                }
            }
            else
            {
                MsgBoxHelper.MsgBox.ShowWarning(I18nHelper.GetMessage("UserManagementWindow.SelectLine"));
            }

        }

        /// <summary>
        /// 修改当前登录用户的信息
        /// </summary>
        ///<param name="UserInfo"></param>
        private void UpdateCurrentUserSet(UserInfo UserInfo)
        {
            // Builds a new CurrentUserSet around the current session's UserInfo and the
            // permissions re-read from the service after the rewrite, then publishes it as
            // UpperService.CurrentUserSet. The only edited field carried into the session is
            // UserName; disabled state and password changes are not copied.
            UserInfo currUser = UpperService.CurrentUserSet.UserInfo;
            // These permissions are read after Update_Click has deleted and re-added them, so they
            // match what was just saved.
            List<string> currentPer = UpperService.Current.UserServProvider.GetPermissions(UserInfo.UserID);
            CurrentUserSet current = new CurrentUserSet()
            {
                UserInfo = UpperService.CurrentUserSet.UserInfo,
                UserPermissions = currentPer
            };
            current.UserInfo.UserName = UserInfo.UserName;
            current.UserPermissions = currentPer;
            UpperService.CurrentUserSet = current;

        }

        //用户信息显示
        class MyUserInfo
        {
            /// <summary>
            /// Grid row for one account: every column except the ID and attempt count is text.
            /// Disabled and Locked hold localized YES/NO, the times are formatted strings or empty,
            /// and Permission is a comma-joined label list or null. Password and PasswordSalt are
            /// not shown in the grid but are carried along so Update_Click can keep them when no
            /// new password is entered.
            /// </summary>
            public int UserID { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public string PasswordSalt { get; set; }
            public string Disabled { get; set; }
            public string Locked { get; set; }
            public string CreateTime { get; set; }
            public string LastLoginTime { get; set; }
            public string LastLoginAddress { get; set; }
            public string LastLockedTime { get; set; }
            public int FailedPasswordAttemptCount { get; set; }
            public string Permission { get; set; }
        }
    }
}
