/*
 * Tests user accounts on the upper server: login results with their permissions and instruments,
 * logout, refused credentials, the saved-login file and automatic login, user management, and
 * permission grants. Every call goes through UpperService.Current and UpperService.CurrentUserSet,
 * which all tests share. Tests that log in as another user or log out end by logging in as admin,
 * or leave it to the next test's LoginAsAdmin. Automatic-login tests delete or empty the
 * saved-login file from AppHelper.Config.GetAutoLoginFilePath before writing their own entries, so
 * entries saved elsewhere do not change their result.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// Job 2: log in and out, saved logins and automatic login, a wrong password refused.
    /// Job 3: users and permissions on the server.
    /// </summary>
    [Collection(OnlineCollection.Name)]
    public class OnlineUserTests
    {
        private readonly UpperServerFixture _fixture;

        public OnlineUserTests(UpperServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void LoginGivesTheUserHisPermissionsAndLogoutEndsTheSession()
        {
            // On a successful result ConnectAndLogin also copies the user set and available
            // instruments into UpperService.
            UserLoginResult result = UpperServerFixture.ConnectAndLogin("admin", UpperServerFixture.AdminPassword);

            Assert.Equal(UserLoginResults.Success, result.Result);
            Assert.Equal("admin", result.CurrentUserSet.UserInfo.UserName);
            Assert.Contains("exper:run", result.CurrentUserSet.UserPermissions);
            Assert.Contains("user:manage", result.CurrentUserSet.UserPermissions);
            // Available instruments are keyed by port, and the fixture's instrument sits on COM1.
            Assert.True(result.AvailableInstruments.ContainsKey(UpperServerFixture.InstrumentPort));
            Assert.True(UpperService.Current.ConfirmUpperIsConnected());

            // Logout is expected to end the session on the server side: WaitUntil polls every 50
            // ms until ConfirmUpperIsConnected turns false, for at most 3 s.
            Assert.True(UpperService.Current.UserServProvider.DoUserLogout());
            Assert.True(UpperServerFixture.WaitUntil(() => !UpperService.Current.ConfirmUpperIsConnected(), 3000));
            // the server refuses user data without a login
            Assert.Throws<CommunicationException>(() => UpperService.Current.UserServProvider.UserQuery());
        }

        [Fact]
        public void AWrongPasswordOrAnUnknownUserIsRefused()
        {
            // The connection stays open, and a refused login is expected to carry no user set, so
            // the fixture leaves CurrentUserSet untouched.
            UserLoginResult wrong = UpperServerFixture.ConnectAndLogin("admin", "not-the-password");
            Assert.Equal(UserLoginResults.InvalidPwd, wrong.Result);
            Assert.Null(wrong.CurrentUserSet);

            // A fresh random name cannot belong to an existing user, so the server must report the
            // name itself as wrong.
            UserLoginResult unknown = UpperServerFixture.ConnectAndLogin(UpperServerFixture.UniqueName("nobody"), "x");
            Assert.Equal(UserLoginResults.InvalidUsername, unknown.Result);

            // Admin is logged in again so the next test finds a valid session.
            Assert.Equal(UserLoginResults.Successful, UpperServerFixture.ConnectAndLogin("admin", UpperServerFixture.AdminPassword).Result);
        }

        [Fact]
        public void SavedLoginsAreEncryptedAndAutomaticLoginUsesTheFirst()
        {
            string path = AppHelper.Config.GetAutoLoginFilePath();
            // Without the file, the first automatic login below has to create it.
            File.Delete(path);
            // the first automatic login finds no file, creates it empty and logs in nobody
            Assert.Null(UserManagementHelper.AutomaticLogin(PlateType.Pt96));
            Assert.True(File.Exists(path));
            // An empty file yields no first entry.
            Assert.Null(UserManagementHelper.FirstUserData());

            // This entry goes to an address where no server answers, and it carries no
            // automatic-login mark.
            UserManagementHelper.SaveUser("192.0.2.1", "someone", "secret", false);
            UserManagementHelper.SaveUser(UpperServerFixture.Address, "admin", UpperServerFixture.AdminPassword, true);
            // Saving the same address and user twice is expected to leave one entry, placed before
            // the older entry, so the list ends with two.
            UserManagementHelper.SaveUser(UpperServerFixture.Address, "admin", UpperServerFixture.AdminPassword, true);

            List<string[]> all = UserManagementHelper.AllUserData();
            Assert.Equal(2, all.Count);
            string[] first = UserManagementHelper.FirstUserData();
            // Each entry is an array of address, automatic-login mark, then the DES-encrypted user
            // name and password, so the plain name never appears in the file.
            Assert.Equal(UpperServerFixture.Address, first[0]);
            Assert.Equal("AutomaticLogin", first[1]);
            Assert.DoesNotContain("admin", File.ReadAllText(path));
            Assert.Equal("admin", new EncryptionHelper().DecryptDES(first[2]));
            Assert.Equal(UpperServerFixture.AdminPassword, new EncryptionHelper().DecryptDES(first[3]));
            Assert.Equal("someone", new EncryptionHelper().DecryptDES(all[1][2]));

            // The server counts logins, so exactly one more proves that AutomaticLogin really
            // reached the server.
            int logins = _fixture.Server.LoginCount;
            UserLoginResult result = UserManagementHelper.AutomaticLogin(PlateType.Pt96);
            Assert.Equal(UserLoginResults.Success, result.Result);
            Assert.Equal(logins + 1, _fixture.Server.LoginCount);
            Assert.True(UpperService.Current.IsConnected);

            // without the automatic-login mark nothing is done
            UserManagementHelper.SaveUser(UpperServerFixture.Address, "admin", UpperServerFixture.AdminPassword, false);
            // Saving the admin entry again without the mark replaces the mark, so no login happens
            // and the server count stays the same.
            Assert.Null(UserManagementHelper.AutomaticLogin(PlateType.Pt96));
            Assert.Equal(logins + 1, _fixture.Server.LoginCount);
        }

        [Fact]
        public void AutomaticLoginToAnAddressWithoutServerGivesNothing()
        {
            string path = AppHelper.Config.GetAutoLoginFilePath();
            // Emptying the file leaves the unreachable entry below as the only and first one.
            File.WriteAllText(path, string.Empty);
            // 192.0.2.1 is a documentation address: nothing answers there
            UserManagementHelper.SaveUser("192.0.2.1", "admin", UpperServerFixture.AdminPassword, true);
            try
            {
                // A server that cannot be reached is expected to give a null result and no
                // connection, not an exception.
                Assert.Null(UserManagementHelper.AutomaticLogin(PlateType.Pt96));
                Assert.False(UpperService.Current.IsConnected);
            }
            finally
            {
                // The file is emptied even when an assertion fails, so later automatic logins
                // never try the unreachable address.
                File.WriteAllText(path, string.Empty);
            }
        }

        [Fact]
        public void UsersAreAddedUpdatedGivenNewPasswordsAndDeleted()
        {
            UpperServerFixture.LoginAsAdmin();
            UserServiceProvider users = UpperService.Current.UserServProvider;
            string name = UpperServerFixture.UniqueName("operator");
            // AddUser stores a salted MD5 of the password, grants the listed permissions and
            // returns the ID found by name.
            int userId = UpperServerFixture.AddUser(name, "first-pw", "exper:view");

            // a second user with the same name is refused
            var encryption = new EncryptionHelper();
            // The name is already taken, so 0 rows are added.
            Assert.Equal(0, users.AddUser(new UserInfo { UserName = name, Password = encryption.Md5Encrypt("x"), PasswordSalt = "" }));

            UserInfo stored = users.UserQuery().Single(x => x.UserID == userId);
            // Only the salted hash is stored, never the plain password.
            Assert.NotEqual("first-pw", stored.Password);
            Assert.False(stored.Disabled);

            // the new user logs in with his password
            UserLoginResult login = UpperServerFixture.ConnectAndLogin(name, "first-pw");
            Assert.Equal(UserLoginResults.Success, login.Result);
            // Comparing the whole list shows that the login carries only the one permission
            // granted.
            Assert.Equal(new List<string> { "exper:view" }, login.CurrentUserSet.UserPermissions);

            // change the password: the old one must be right
            var change = new ChangePasswordSet { User = login.CurrentUserSet.UserInfo, OldPassword = "wrong", NewPassword = "second-pw" };
            // A wrong old password is refused and leaves the password unchanged.
            Assert.Equal(ChangePasswordResults.OldPasswordWrong, users.ChangePassword(change));
            change.OldPassword = "first-pw";
            Assert.Equal(ChangePasswordResults.ChangeSuccess, users.ChangePassword(change));
            // Once changed, the old password is refused and the new one accepted.
            Assert.Equal(UserLoginResults.InvalidPassword, UpperServerFixture.ConnectAndLogin(name, "first-pw").Result);
            Assert.Equal(UserLoginResults.Success, UpperServerFixture.ConnectAndLogin(name, "second-pw").Result);

            // the administrator disables him
            UpperServerFixture.LoginAsAdmin();
            // Admin is needed again, because the operator's login replaced the admin session.
            stored = users.UserQuery().Single(x => x.UserID == userId);
            stored.Disabled = true;
            // UpdateUserInfo returns the number of records changed, here 1.
            Assert.Equal(1, users.UpdateUserInfo(stored));
            Assert.True(users.UserQuery().Single(x => x.UserID == userId).Disabled);
            // A disabled user is refused even with the right password.
            Assert.Equal(UserLoginResults.Disabled, UpperServerFixture.ConnectAndLogin(name, "second-pw").Result);

            UpperServerFixture.LoginAsAdmin();
            Assert.Equal(1, users.DelUser(userId));
            Assert.DoesNotContain(users.UserQuery(), x => x.UserID == userId);
            // Once the user is deleted, delete and update both return 0, and login reports an
            // unknown name.
            Assert.Equal(0, users.DelUser(userId));
            Assert.Equal(0, users.UpdateUserInfo(stored));
            Assert.Equal(UserLoginResults.InvalidUserName, UpperServerFixture.ConnectAndLogin(name, "second-pw").Result);
            // The admin session is restored for the tests that follow.
            UpperServerFixture.LoginAsAdmin();
        }

        [Fact]
        public void PermissionsAreGrantedAndRemoved()
        {
            UpperServerFixture.LoginAsAdmin();
            UserServiceProvider users = UpperService.Current.UserServProvider;
            int userId = UpperServerFixture.AddUser(UpperServerFixture.UniqueName("viewer"), "pw");
            // A user added with no permissions starts with an empty list.
            Assert.Empty(users.GetPermissions(userId));

            Assert.Equal(1, users.AddPermissions(new UserPermission { UserID = userId, Permission = "exper:run" }));
            Assert.Equal(1, users.AddPermissions(new UserPermission { UserID = userId, Permission = "exper:manage" }));
            // Permissions come back in the order they were granted.
            Assert.Equal(new[] { "exper:run", "exper:manage" }, users.GetPermissions(userId));

            // One call removes every permission of the user; it returns 1 even though two were
            // granted.
            Assert.Equal(1, users.DeletePermissions(userId));
            Assert.Empty(users.GetPermissions(userId));

            // a permission for a user who does not exist is refused
            Assert.Equal(0, users.AddPermissions(new UserPermission { UserID = 987654, Permission = "exper:run" }));
            // Removing permissions of an unknown user also returns 0.
            Assert.Equal(0, users.DeletePermissions(987654));
        }
    }
}
