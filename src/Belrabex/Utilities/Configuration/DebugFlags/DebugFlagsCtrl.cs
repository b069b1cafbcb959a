using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Belrabex.Utilities.Configuration.DebugFlags
{
    /// <summary>
    /// Debug flags are off until UseRegistryDebugFlags is called; from then on a flag is set when
    /// its value under CommonAlvelioData.Registry.DebugFlagsKey parses as true.
    /// </summary>
    public static class DebugFlagsCtrl
    {
        private static bool useRegistryDebugFlags;

        public static void UseRegistryDebugFlags()
        {
            useRegistryDebugFlags = true;
        }

        /// <summary>
        /// Runs the action only when the flag is set.
        /// </summary>
        public static void AssumeSet(string flag, Action action)
        {
            if (IsSet(flag))
            {
                action();
            }
        }

        /// <summary>
        /// Runs the action, then hands its stopped timer to report.
        /// </summary>
        public static void TimeIt(Action action, Action<Stopwatch> report)
        {
            var stopwatch = Stopwatch.StartNew();
            action();
            stopwatch.Stop();
            report(stopwatch);
        }

        private static bool IsSet(string flag)
        {
            if (!useRegistryDebugFlags)
            {
                return false;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(CommonAlvelioData.Registry.DebugFlagsKey))
            {
                var value = key == null ? null : key.GetValue(flag);
                bool set;
                return value != null && Boolean.TryParse(value.ToString(), out set) && set;
            }
        }
    }
}
