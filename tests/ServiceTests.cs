/*
 * Drives ConfigHelper and UserDetailsHelper against a StandInServer that each test starts on a
 * free port and Dispose stops, with AppState's hostname pointed at it. RunConfig and
 * RunUserDetails start a request on the UI thread through TestState.OnUiThread. They then block
 * the test thread on a ManualResetEvent until the completion handler hands back its event
 * arguments. Failures come from pointing the hostname at a port with no listener or from sending
 * the wrong token.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarsarioServer;
using IxbeTor.Helpers;
using IxbeTor.Model;
using Xunit;

namespace IxbeTor.Tests
{
    /// <summary>
    /// The service config and the user details, through the service stand-in.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly StandInServer server;

        public ServiceTests()
        {
            TestState.Reset();
            // A new server for each test, since xUnit builds the class afresh for each test and
            // calls Dispose after it.
            server = StandInServer.StartOnFreePort();
            AppState.Instance.GarsarioConfig.hostname = "localhost:" + server.Port;
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        internal static string UnreachableHost()
        {
            // Port 0 lets the system pick a free port. Stopping the listener right away leaves
            // that port with nothing listening, so connections to it are refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "localhost:" + port;
        }

        private static ConfigHelper.ConfigCompleteEventArgs RunConfig()
        {
            ConfigHelper.ConfigCompleteEventArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Assigning with = replaces the handler left by any earlier run, so only this call's
            // result is captured.
            ConfigHelper.Instance.ConfigCompleteEvent = delegate(object sender, ConfigHelper.ConfigCompleteEventArgs e) { result = e; done.Set(); };
            TestState.OnUiThread(delegate { ConfigHelper.Instance.RunConfig(); });
            // The wait is capped at fifteen seconds, so a missing event fails the test instead of
            // hanging it.
            Assert.True(done.WaitOne(15000), "no ConfigCompleteEvent");
            return result;
        }

        private static UserDetailsHelper.UserDetailsCompleteEventArgs RunUserDetails(bool isAsPartOfCreditCheck)
        {
            UserDetailsHelper.UserDetailsCompleteEventArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            UserDetailsHelper.Instance.UserDetailsCompleteEvent = delegate(object sender, UserDetailsHelper.UserDetailsCompleteEventArgs e) { result = e; done.Set(); };
            TestState.OnUiThread(delegate { UserDetailsHelper.Instance.RunUserDetails(isAsPartOfCreditCheck); });
            Assert.True(done.WaitOne(15000), "no UserDetailsCompleteEvent");
            // The helper must have cleared its busy flag by the time the event fires.
            Assert.False(UserDetailsHelper.Instance.GettingUserDetails);
            return result;
        }

        [Fact]
        public void ConfigFromNoDeviceIdAdoptsTheServersDeviceAndSettings()
        {
            // Set to a value the server will overwrite, so the later check for 8 shows the
            // server's settings were adopted.
            AppState.Instance.SampleSeconds = 12;

            Assert.True(ConfigHelper.Instance.CheckNeedConfig());
            ConfigHelper.ConfigCompleteEventArgs result = RunConfig();

            Assert.True(result.ConfigSuccessful);
            Assert.False(ConfigHelper.Instance.GettingConfig);
            Guid deviceId;
            // The device id must come back as a GUID, and ConfigHelper must hold the same value as
            // AppState.
            Assert.True(Guid.TryParse(AppState.Instance.DeviceId, out deviceId));
            Assert.Equal(deviceId.ToString(), ConfigHelper.Instance.DeviceId);
            Assert.False(string.IsNullOrEmpty(AppState.Instance.ServiceId));
            Assert.Equal(8, AppState.Instance.SampleSeconds);
            Assert.StartsWith("http://localhost:" + server.Port + "/", AppState.Instance.ZunePass);
            Assert.InRange(DateTime.Now - AppState.Instance.LastConfigDateTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void UserDetailsStoreTheUpgradeIdAndTheCreditsGranted()
        {
            AppState.Instance.DeviceId = "device-1";

            // Before any credit is granted, the user details still succeed and set the upgrade id,
            // but no 500 credit is stored.
            Assert.True(RunUserDetails(false).UserDetailsSuccessful);
            Assert.Equal(StandInServer.UpgradeAppId, AppState.Instance.UpgradeAppId);
            Assert.False(AppState.Instance.HasCredit(500));

            server.GrantCredit(500);
            // Once the server grants credit, a details run made as part of a credit check stores
            // it.
            Assert.True(RunUserDetails(true).UserDetailsSuccessful);
            Assert.True(AppState.Instance.HasCredit(500));
        }

        [Fact]
        public void CheckNeedConfigAsksAgainOnlyWhenSomethingChanged()
        {
            AppState state = AppState.Instance;
            state.DeviceId = "device-1";
            state.ServiceId = "service-1";
            state.Language = Thread.CurrentThread.CurrentCulture.Name;
            state.LastConfigDateTime = DateTime.Now.AddHours(-30);
            // Thirty hours since the last config, with the same ids and language, is recent enough
            // to skip a config.
            Assert.False(ConfigHelper.Instance.CheckNeedConfig());

            state.LastConfigDateTime = DateTime.Now.AddDays(-3);
            // Three days is too old: a config is needed and LastConfigDateTime is reset to
            // MinValue.
            Assert.True(ConfigHelper.Instance.CheckNeedConfig());
            Assert.Equal(DateTime.MinValue, state.LastConfigDateTime);

            state.LastConfigDateTime = DateTime.Now;
            // A language other than the current culture forces a config and sets the stored
            // language to that culture.
            state.Language = "fr-FR-changed";
            Assert.True(ConfigHelper.Instance.CheckNeedConfig());
            Assert.Equal(Thread.CurrentThread.CurrentCulture.Name, state.Language);

            state.LastConfigDateTime = DateTime.Now;
            // Setting anid forces a config, turns the device id into "ANID-" plus that value and
            // clears the service id.
            state.GarsarioConfig.anid = "A1B2";
            Assert.True(ConfigHelper.Instance.CheckNeedConfig());
            Assert.Equal("ANID-A1B2", state.DeviceId);
            Assert.Null(state.ServiceId);
        }

        [Fact]
        public void ConfigErrorsReachTheEvent()
        {
            AppState.Instance.DeviceId = "device-1";
            // Its return value is ignored; it is called only for its effect on the state before
            // the runs below.
            ConfigHelper.Instance.CheckNeedConfig();

            AppState.Instance.GarsarioConfig.hostname = UnreachableHost();
            ConfigHelper.ConfigCompleteEventArgs unreachable = RunConfig();
            Assert.False(unreachable.ConfigSuccessful);
            // A connection failure carries no alert text and error code 0.
            Assert.Null(unreachable.AlertMessage);
            Assert.Equal(0, unreachable.ErrorCode);

            AppState.Instance.GarsarioConfig.hostname = "localhost:" + server.Port;
            AppState.Instance.GarsarioConfig.token = "not the token";
            ConfigHelper.ConfigCompleteEventArgs wrongToken = RunConfig();
            Assert.False(wrongToken.ConfigSuccessful);
            Assert.Equal(StandInServer.ErrorBadToken, wrongToken.ErrorCode);

            // A fresh GarsarioConfig puts back the token that the previous step replaced.
            AppState.Instance.GarsarioConfig = new IxbeTor.API.GarsarioConfig();
            AppState.Instance.GarsarioConfig.hostname = "localhost:" + server.Port;
            // The server now answers the config with an alert message, which must reach the event.
            server.SetConfigMessages(null, "This service is no longer available.");
            AppState.Instance.LastConfigDateTime = DateTime.Now;
            ConfigHelper.ConfigCompleteEventArgs disabled = RunConfig();
            Assert.False(disabled.ConfigSuccessful);
            Assert.Equal("This service is no longer available.", disabled.AlertMessage);
            // The alert also resets LastConfigDateTime to MinValue, even though it was set to now
            // just before the run.
            Assert.Equal(DateTime.MinValue, AppState.Instance.LastConfigDateTime);
            Assert.False(ConfigHelper.Instance.GettingConfig);
        }

        [Fact]
        public void UserDetailsFailuresStoreNothing()
        {
            AppState.Instance.DeviceId = "device-1";
            // The credit exists on the server, so the checks below show that failed runs store
            // none of it.
            server.GrantCredit(500);
            AppState.Instance.GarsarioConfig.hostname = UnreachableHost();

            UserDetailsHelper.UserDetailsCompleteEventArgs unreachable = RunUserDetails(true);
            Assert.False(unreachable.UserDetailsSuccessful);
            // The credit-check flag passed in comes back in the event arguments even when the run
            // fails.
            Assert.True(unreachable.IsAsPartOfCreditCheck);
            Assert.Equal(0, unreachable.ErrorCode);

            AppState.Instance.GarsarioConfig.hostname = "localhost:" + server.Port;
            AppState.Instance.GarsarioConfig.token = "not the token";
            UserDetailsHelper.UserDetailsCompleteEventArgs wrongToken = RunUserDetails(false);
            Assert.False(wrongToken.UserDetailsSuccessful);
            Assert.False(wrongToken.IsAsPartOfCreditCheck);
            Assert.Equal(StandInServer.ErrorBadToken, wrongToken.ErrorCode);
            Assert.False(AppState.Instance.HasCredit(500));
            // A failed run leaves UpgradeAppId unset.
            Assert.Null(AppState.Instance.UpgradeAppId);
        }
    }
}
