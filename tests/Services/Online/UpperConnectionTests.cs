/*
 * Tests the connection to the upper server held by UpperService.Current. It covers connecting, the
 * guard task that confirms the link every few seconds, service info, closing, and a refused
 * connect to an unused port. It also covers reconnecting through automatic login after the server
 * drops its clients or when the saved address changes, and the guard logging in again after the
 * server forgets its logins. Handlers added to ConnectedHandlers and DisconnectedHandlers are
 * removed in finally blocks, since the whole collection shares the provider. SaveLogin writes a
 * single admin entry, which tells AutomaticLogin where and as whom to log in.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.Impl;
    using Qualero.LineGene.Stubs.UpperServer;
    using Xunit;

    /// <summary>
    /// Job 1: connect to the upper server and keep the connection (guard task), reconnect and log
    /// in again from config/user.cfg, disconnect.
    /// </summary>
    [Collection(OnlineCollection.Name)]
    public class UpperConnectionTests
    {
        private readonly UpperServerFixture _fixture;

        public UpperConnectionTests(UpperServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ConnectKeepsTheConnectionWithTheGuardAndCloseEndsIt()
        {
            // Closing first makes Connect open a new connection, so the connected handler fires
            // during this test.
            UpperServiceProvider upper = UpperService.Current;
            if (upper.IsConnected)
                upper.Close();
            var connected = new ManualResetEventSlim();
            var disconnected = new ManualResetEventSlim();
            Action onConnected = () => connected.Set();
            Action onDisconnected = () => disconnected.Set();
            upper.ConnectedHandlers.Add(onConnected);
            upper.DisconnectedHandlers.Add(onDisconnected);
            try
            {
                upper.Connect(InstrumentAddress.CreateTcpAddress(UpperServerFixture.Address));
                // IsSet is checked right after Connect, so the connected handlers must run before
                // Connect returns.
                Assert.True(connected.IsSet);
                Assert.True(upper.IsConnected);
                Assert.Equal(UpperServerFixture.Address, upper.ConnectedAddress.Address);
                UpperServerFixture.LoginAsAdmin();

                // the guard confirms the connection every 5 s
                int confirms = _fixture.Server.GetRequestCount(ProtocolTypes.ConfirmUpperIsConnected);
                // Up to 12 s is enough for more than two guard periods of 5 s.
                Assert.True(UpperServerFixture.WaitUntil(() => _fixture.Server.GetRequestCount(ProtocolTypes.ConfirmUpperIsConnected) > confirms, 12000));
                Assert.True(upper.IsConnected);
                Assert.True(upper.ConfirmUpperIsConnected());

                UpperServiceInfo info = upper.GetUpperServiceInfo();
                Assert.Equal(UpperServer.ServiceName, info.UpperServiceName);
                // The service info reports the fixture server's port as PortName.
                Assert.Equal(_fixture.Server.Port, info.PortName);

                // The server is told to disconnect before the client closes its side.
                upper.UserServProvider.DoDisconnect();
                upper.Close();
                Assert.False(upper.IsConnected);
                // The guard task is expected to end on close and to raise the disconnected
                // handlers within 10 s.
                Assert.True(disconnected.Wait(10000), "the guard task did not end");
                // Close is expected to clear the user info while CurrentUserSet itself stays
                // non-null.
                Assert.Null(UpperService.CurrentUserSet.UserInfo);
                // All sessions on the server must end within 5 s.
                Assert.True(UpperServerFixture.WaitUntil(() => _fixture.Server.SessionCount == 0, 5000));
            }
            finally
            {
                // Handlers are removed even on failure, so events in later tests cannot set these
                // events.
                upper.ConnectedHandlers.Remove(onConnected);
                upper.DisconnectedHandlers.Remove(onDisconnected);
            }
        }

        [Fact]
        public void ConnectingWhereNoServerListensFails()
        {
            UpperServiceProvider upper = UpperService.Current;
            if (upper.IsConnected)
                upper.Close();
            // A listener on port 0 gets a port from the OS, and stopping it leaves nothing
            // listening there for Connect to reach.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The client reads its port from user.properties, so from now on it aims at the empty
            // port.
            UpperServerFixture.UseServerPort(freePort);
            try
            {
                Assert.ThrowsAny<Exception>(() => upper.Connect(InstrumentAddress.CreateTcpAddress(UpperServerFixture.Address)));
                Assert.False(upper.IsConnected);
            }
            finally
            {
                // The real port is restored even if an assertion fails, so later tests still reach
                // the server.
                UpperServerFixture.UseServerPort(_fixture.Server.Port);
            }
            // The connection is made again so the following tests start connected.
            upper.Connect(InstrumentAddress.CreateTcpAddress(UpperServerFixture.Address));
            Assert.True(upper.IsConnected);
        }

        [Fact]
        public void AfterTheServerDropsTheConnectionAutomaticLoginReconnects()
        {
            SaveLogin(UpperServerFixture.Address, true);
            UserLoginResult first = UserManagementHelper.AutomaticLogin(PlateType.Pt96);
            Assert.Equal(UserLoginResults.Success, first.Result);
            UpperServiceProvider upper = UpperService.Current;
            Assert.True(upper.IsConnected);

            var disconnected = new ManualResetEventSlim();
            Action onDisconnected = () => disconnected.Set();
            upper.DisconnectedHandlers.Add(onDisconnected);
            try
            {
                // The server closes its side, and only the guard can notice, within 12 s.
                _fixture.Server.DropClients();
                Assert.True(disconnected.Wait(12000), "the guard did not notice the lost connection");
                Assert.False(upper.IsConnected);
            }
            finally
            {
                upper.DisconnectedHandlers.Remove(onDisconnected);
            }

            // After the drop, automatic login is expected to connect again and perform exactly one
            // new login as admin.
            int logins = _fixture.Server.LoginCount;
            UserLoginResult again = UserManagementHelper.AutomaticLogin(PlateType.Pt96);
            Assert.Equal(UserLoginResults.Success, again.Result);
            Assert.True(upper.IsConnected);
            Assert.Equal(logins + 1, _fixture.Server.LoginCount);
            Assert.Equal("admin", again.CurrentUserSet.UserInfo.UserName);
        }

        [Fact]
        public void AutomaticLoginToAnotherAddressReconnectsThere()
        {
            UpperServerFixture.LoginAsAdmin();
            Assert.Equal(UpperServerFixture.Address, UpperService.Current.ConnectedAddress.Address);
            SaveLogin("localhost", true);

            UserLoginResult result = UserManagementHelper.AutomaticLogin(PlateType.Pt96);

            Assert.Equal(UserLoginResults.Success, result.Result);
            Assert.Equal("localhost", UpperService.Current.ConnectedAddress.Address);
            Assert.True(UpperService.Current.IsConnected);
        }

        /// <summary>
        /// The guard confirms the connection every 5 s; after 20 refusals in a row (the server lost
        /// the login) it logs in again from config/user.cfg, so this test takes about 100 s.
        /// </summary>
        [Fact]
        public void TheGuardLogsInAgainFromTheSavedLoginWhenTheServerForgetsIt()
        {
            UpperServiceProvider upper = UpperService.Current;
            if (upper.IsConnected)
                upper.Close();
            SaveLogin(UpperServerFixture.Address, true);
            Assert.Equal(UserLoginResults.Success, UserManagementHelper.AutomaticLogin(PlateType.Pt96).Result);
            var instrument = new UpperInstrument();
            try
            {
                // the re-login needs the instrument in use (for its plate type)
                Assert.True(instrument.Connect(InstrumentAddress.CreateSerialAddress(UpperServerFixture.InstrumentPort)));
                Assert.Same(instrument, UpperService.UpperInstrumentsInfo.CurrentInstrument);
                int logins = _fixture.Server.LoginCount;

                // The server keeps the connection but forgets the login, so the next confirm is
                // refused at once.
                _fixture.Server.ForgetLogins();
                Assert.False(upper.ConfirmUpperIsConnected());

                // The 150 s limit covers 20 refusals at 5 s, about 100 s, with room to spare.
                Assert.True(UpperServerFixture.WaitUntil(() => _fixture.Server.LoginCount > logins, 150000), "the guard did not log in again");
                Assert.True(upper.ConfirmUpperIsConnected());
                Assert.True(upper.IsConnected);
            }
            finally
            {
                // The instrument is closed even when the wait fails, so it is not left current for
                // later tests.
                instrument.Close();
            }
        }

        private static void SaveLogin(string address, bool automaticLogin)
        {
            // The file is emptied first, so the entry saved next is the only and first one.
            string path = AppHelper.Config.GetAutoLoginFilePath();
            File.WriteAllText(path, string.Empty);
            UserManagementHelper.SaveUser(address, "admin", UpperServerFixture.AdminPassword, automaticLogin);
        }
    }
}
