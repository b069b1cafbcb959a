using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.ServiceCore.KeepAlive;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Csis.Utilities;
using UserSessionLauncher;
using Xunit;

namespace SyriVio.Tests
{
    /// <summary>
    /// The tray app's launch and keep-alive. The tray-app stand-in is put where the launcher looks
    /// for it, in the parent of SyriVio's folder, and records each run in the temp folder.
    /// </summary>
    public class UserSessionTests : IDisposable
    {
        private static readonly string TrayLog = Path.Combine(Path.GetTempPath(), "AlvelioClientTrayApp.log");
        /// <summary>
        /// The tray app goes into the parent of the folder that holds the running assembly.
        /// </summary>
        private readonly string trayApp = Path.Combine(Directory.GetParent(SystemFunctions.GetRunningAssemblyDiretory()).FullName, "AlvelioClientTrayApp.exe");
        private readonly UserProcessLauncher launcher = new UserProcessLauncher();

        public UserSessionTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlvelioClientTrayApp.exe"), this.trayApp, true);
            // Removing the log first keeps runs from an earlier test from counting in this one.
            File.Delete(TrayLog);
        }

        public void Dispose()
        {
            // The launcher is stopped before its program file is deleted.
            this.launcher.Stop();
            File.Delete(this.trayApp);
            File.Delete(TrayLog);
        }

        [Fact]
        public void TheTrayAppIsStartedWithTheArgumentsOnceTheUserIsLoggedOn()
        {
            this.launcher.StartWithArguments(new[] { "-a", "b" });

            Assert.True(SpinWait.SpinUntil(() => TrayRuns().Contains("-a b"), 20000));
        }

        [Fact]
        public void AUserWhoseKeepAlivesStoppedIsForgottenAndTheTrayAppStartedAgain()
        {
            // A 200 ms timeout lets the user expire after the 300 ms sleep below; the finally
            // block restores the 2-minute value, which is static and shared.
            ClientSessionStorage.KeepAliveTimeout = TimeSpan.FromMilliseconds(200);
            try
            {
                new KeepAliveService().KeepAlive(UserSession.LoggedOnName);
                Assert.True(ClientSessionStorage.Contains(UserSession.LoggedOnName));
                Thread.Sleep(300);
                Assert.False(ClientSessionStorage.Contains(UserSession.LoggedOnName));

                this.launcher.StartWithArguments(new[] { "-first" });
                this.launcher.StartKeepAliveMonitor();

                // The monitor checks once a minute.
                Assert.True(SpinWait.SpinUntil(() => TrayRuns().Contains(""), 80000), string.Join("|", TrayRuns()));
            }
            finally
            {
                ClientSessionStorage.KeepAliveTimeout = TimeSpan.FromMinutes(2);
            }
        }

        [Fact]
        public void AStopBeforeTheFirstLaunchLeavesNoKeepAliveMonitor()
        {
            this.launcher.StartKeepAliveMonitor();
            this.launcher.Stop();
            Thread.Sleep(1500);

            // After a Stop, the monitor's timer must not be left running once the start has had
            // time to happen.
            Assert.Null(Private.Get<System.Timers.Timer>(typeof(UserProcessLauncher), this.launcher, "_processMonitoringTimer"));
        }

        [Fact]
        public void AUsersFirstKeepAliveAnnouncesTheLogon()
        {
            // The name is unique because the keep-alive store and the BlackBoard's subscriptions
            // are static and outlive each test; logons is filtered to this user for the same
            // reason.
            var user = "user-" + Guid.NewGuid();
            var logons = new List<string>();
            BlackBoard.Instance.Subscribe<string>(CommonAlvelioData.BlackBoard.EventKeys.ClientLoggedOnEvent, (change, key, value) => logons.Add(value));

            new KeepAliveService().KeepAlive(user);
            new KeepAliveService().KeepAlive(user);

            Assert.True(ClientSessionStorage.Contains(user));
            // Two keep-alives give only one announcement, because only the first one is new.
            Assert.Equal(new[] { user }, logons.Where(u => u == user));
        }

        private static string[] TrayRuns()
        {
            const string Marker = "ran with arguments: ";
            try
            {
                // Keeps the text after the marker on each line; a missing log file throws an
                // IOException and gives no runs.
                return File.ReadAllLines(TrayLog).Select(l => l.Substring(l.IndexOf(Marker, StringComparison.Ordinal) + Marker.Length)).ToArray();
            }
            catch (IOException)
            {
                return new string[0];
            }
        }
    }
}
