namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Stubs.UpperServer;
    using Xunit;

    /// <summary>
    /// Online mode keeps process-wide state (UpperService.Current, the logged-in user, PcrInstrument.Current,
    /// the online/single mode of the user config), so these tests run alone, one after another,
    /// against one upper-server stand-in.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class OnlineCollection : ICollectionFixture<UpperServerFixture>
    {
        public const string Name = "Online (upper server)";
    }

    /// <summary>
    /// Starts the upper-server stand-in in process on a free port and writes that port where the
    /// program reads it: tcp_port in config/user.properties, loaded by TcpPortConfig. The client
    /// then connects to "127.0.0.1" with no port in the address. One connection is kept from test to
    /// test (the program keeps one too); tests that close it connect again.
    /// </summary>
    public sealed class UpperServerFixture : IDisposable
    {
        public const string Address = "127.0.0.1";
        public const string AdminPassword = "admin-pw";
        public const string InstrumentPort = "COM1";
        public const string InstrumentSerialNo = "400001";

        public UpperServerFixture()
        {
            ServicesFixture.EnsureStarted();
            Server = new UpperServer(new UpperServerSettings
            {
                Port = 0,
                TickMillseconds = 100,
                AdminPassword = AdminPassword,
                DrySeconds = 0.5,
                XAxisSeconds = 0.5,
            });
            Server.Start();
            UseServerPort(Server.Port);
        }

        public UpperServer Server { get; private set; }

        public static string UserPropertiesPath
        {
            get { return Path.Combine(AppHelper.Config.GetConfigDir(), "user.properties"); }
        }

        /// <summary>
        /// The port of the upper server, as the user sets it (and as startup reads it).
        /// </summary>
        public static void UseServerPort(int port)
        {
            AppHelper.UserConfig.Set("tcp_port", port.ToString());
            TcpPortConfig.SetTcpPort(UserPropertiesPath);
        }

        public void Dispose()
        {
            if (UpperService.Current.IsConnected)
                UpperService.Current.Close();
            Server.Stop();
        }

        /// <summary>
        /// Connects when not connected, then logs in as the login window does.
        /// </summary>
        public static UserLoginResult ConnectAndLogin(string userName, string password)
        {
            if (!UpperService.Current.IsConnected)
                UpperService.Current.Connect(InstrumentAddress.CreateTcpAddress(Address));
            UserLoginResult result = UpperService.Current.UserServProvider.DoUserLogin(new UserInfo { UserName = userName, Password = password }, PlateType.Pt96.WellCount);
            Assert.NotNull(result);
            if (result.Result == UserLoginResults.Successful)
            {
                UpperService.CurrentUserSet = result.CurrentUserSet;
                UpperService.UpperInstrumentsInfo.AvailableInstruments = result.AvailableInstruments;
            }
            return result;
        }

        public static void LoginAsAdmin()
        {
            Assert.Equal(UserLoginResults.Success, ConnectAndLogin("admin", AdminPassword).Result);
        }

        /// <summary>
        /// Adds a user as the user-management window does (salted MD5), with the given permissions;
        /// returns its ID.
        /// </summary>
        public static int AddUser(string userName, string password, params string[] permissions)
        {
            var encryption = new EncryptionHelper();
            string salt = encryption.GetRandomString();
            var user = new UserInfo
            {
                UserName = userName,
                Password = encryption.Md5Encrypt(salt + password),
                PasswordSalt = salt,
                CreateTime = DateTime.Now,
            };
            UserServiceProvider users = UpperService.Current.UserServProvider;
            Assert.Equal(1, users.AddUser(user));
            int userId = users.UserQuery().Find(x => x.UserName == userName).UserID;
            foreach (string permission in permissions)
                Assert.Equal(1, users.AddPermissions(new UserPermission { UserID = userId, Permission = permission }));
            return userId;
        }

        /// <summary>
        /// Waits at most <paramref name="timeoutMillseconds"/> for the condition.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMillseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMillseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static string UniqueName(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Switches the program to online mode for <paramref name="action"/> (the user setting
        /// is_single_mode), and back.
        /// </summary>
        public static void InOnlineMode(Action action)
        {
            string old = AppHelper.UserConfig.GetValue("is_single_mode");
            AppHelper.UserConfig.Set("is_single_mode", "false");
            try
            {
                Assert.True(AppHelper.IsOnlineMode);
                action();
            }
            finally
            {
                AppHelper.UserConfig.Set("is_single_mode", old);
            }
        }
    }
}
