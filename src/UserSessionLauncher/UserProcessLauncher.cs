/*
 * Launches AlvelioClientTrayApp.exe from the parent of the running assembly's folder once a user
 * is logged on, and can keep relaunching it every minute. Each start method runs
 * LaunchWhenLoggedOn on a new thread. That method polls every 5 s for a logged-on name, builds the
 * command line, calls UserProcess.Launch and sets _runningProcessDetected. StartKeepAliveMonitor's
 * thread waits for that flag before it creates the timer. Stop sets _stop, which ends both polling
 * loops, and halts the timer if it exists; these flags are shared between the threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq; 
using System.Reflection;
using System.Text;
using System.Timers;
using Agent.ServiceCore.KeepAlive; 
using Csis.Utilities;
using log4net;
using ThreadState = System.Threading.ThreadState;

namespace UserSessionLauncher {
    class UserProcessLauncher {
        #region Fields
        /// <summary>
        /// Stays null when the parent folder is missing; LaunchWhenLoggedOn then launches nothing
        /// and never sets _runningProcessDetected, so the keep-alive timer is never created.
        /// </summary>
        private readonly string _executePath;
        private string[] _commandLineArguments;
        /// <summary>
        /// Set true only after a launch; SetupProcessMonitoring waits on it before arming the
        /// timer.
        /// </summary>
        private bool _runningProcessDetected;
        private Timer _processMonitoringTimer;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Nothing sets this back to false, so after Stop any later start call returns without
        /// launching.
        /// </summary>
        private bool _stop;
        #endregion


        #region .CTOR
        /// <summary>
        /// Initializes a new instance of the <see cref="UserProcessLauncher"/> class.
        /// </summary>
        public UserProcessLauncher() {
            // If GetRunningAssemblyDiretory gives C:\P\Svc, the parent is C:\P and the path
            // becomes C:\P\AlvelioClientTrayApp.exe.
            var parentDirectoryInfo = Directory.GetParent(SystemFunctions.GetRunningAssemblyDiretory());
            if (parentDirectoryInfo != null && Directory.Exists(parentDirectoryInfo.FullName))
                _executePath = Path.Combine(parentDirectoryInfo.FullName, "AlvelioClientTrayApp.exe");

        }
        #endregion

        #region ctrl
        public void StartWithArguments(string[] args) {
            Logger.DebugFormat("StartActiveUserProcess({0}) called", args);
            _commandLineArguments = args;     
            // Each call starts its own thread, so calling twice can launch the app twice.
            new System.Threading.Thread(LaunchWhenLoggedOn).Start();
        }

        public void StartDefault() {
            // An empty array lets the argument loop run zero times instead of failing on null.
            _commandLineArguments = new string[] { };
            new System.Threading.Thread(LaunchWhenLoggedOn).Start();
        }

        public void StartKeepAliveMonitor() {
            new System.Threading.Thread(SetupProcessMonitoring).Start();
        }

        public void Stop() {
            _runningProcessDetected = false;
            if (_processMonitoringTimer != null) 
                _processMonitoringTimer.Stop();
            _stop = true;
        }
        #endregion

        
        public void LaunchWhenLoggedOn() {
            Logger.Debug("ExecuteActiveUserProcessWhenUserHasLoggedInCalled");

            // Wait for user to log on
            string loggedOnUser;
            // Assigning inside the condition keeps the last name read for the log line below; Stop
            // is noticed within about 5 s.
            while (string.IsNullOrEmpty(loggedOnUser = UserSession.LoggedOnName) && !_stop){
                Logger.Debug("No user logged in");
                System.Threading.Thread.Sleep(5000); // 5seconds
            }

            if (_stop) {
                _runningProcessDetected = false;
                return;
            }
          
            
            Logger.Debug("User " + loggedOnUser + " logged in. Starting TrayApp");

            if (!string.IsNullOrEmpty(_executePath)) {
                // Arguments are joined with single spaces and no quoting. For example,
                // C:\P\AlvelioClientTrayApp.exe with {"-a", "b c"} gives
                // "C:\P\AlvelioClientTrayApp.exe -a b c", so "b c" reaches the app as two
                // arguments.
                var cmdLineBuilder = new StringBuilder(_executePath);
                foreach (var argument in _commandLineArguments) {
                    cmdLineBuilder.AppendFormat(" {0}", argument);
                }

                Logger.Debug("User process command-line is " + cmdLineBuilder + ". Time is " + DateTime.Now);
                UserProcess.Launch(cmdLineBuilder.ToString());
                // Setting this releases a SetupProcessMonitoring thread that is waiting, which
                // then arms the timer.
                _runningProcessDetected = true;
            }


        }

        private void SetupProcessMonitoring() {
            // Polls once a second until a launch is flagged, or until Stop is called, which ends it
            // with no timer.
            while (!_runningProcessDetected && !_stop)
                System.Threading.Thread.Sleep(1000); // 1s

            if (_stop)
                return;

            _processMonitoringTimer = new Timer(60000); // In ms
            _processMonitoringTimer.Elapsed += (sender, args) => {
                                                   MemoryCleaner.FlushMemory();

                                                   string loggedOnUser = UserSession.LoggedOnName;
                                                   if (!string.IsNullOrEmpty(loggedOnUser)) {
                                                       // A relaunch happens only when a user is logged on
                                                       // and ClientSessionStorage lacks that name; it uses
                                                       // _executePath alone, without the original
                                                       // arguments.
                                                       if (!ClientSessionStorage.Contains(loggedOnUser)) {
                                                           UserProcess.Launch(_executePath);
                                                       }
                                                   }

                                               };
            // AutoReset defaults to true for System.Timers.Timer, so the handler fires every 60 s
            // until Stop halts it.
            _processMonitoringTimer.Enabled = true;
        }
    }
}
