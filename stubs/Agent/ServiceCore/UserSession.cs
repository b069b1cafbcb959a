// Stand-ins for the Windows session API: the logged-on user is the user this process runs as, and
// a process is started in that user's session simply as a child of this one.
using System;
using System.Diagnostics;
using log4net;

namespace Agent.ServiceCore.KeepAlive
{
    public static class UserSession
    {
        public static string LoggedOnName
        {
            get { return Environment.UserName; }
        }
    }

    public static class UserProcess
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserProcess));

        /// <summary>
        /// Starts the program of the command line: the path up to ".exe", the rest as its
        /// arguments. A failure is logged, not thrown.
        /// </summary>
        public static void Launch(string commandLine)
        {
            var pathEnd = commandLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + ".exe".Length;
            try
            {
                using (Process.Start(new ProcessStartInfo(commandLine.Substring(0, pathEnd), commandLine.Substring(pathEnd).Trim()) { UseShellExecute = false }))
                {
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Launching '" + commandLine + "' failed", ex);
            }
        }
    }
}
