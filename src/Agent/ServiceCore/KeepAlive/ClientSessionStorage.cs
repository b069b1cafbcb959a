using System;
using System.Collections.Generic;

namespace Agent.ServiceCore.KeepAlive
{
    /// <summary>
    /// The users whose tray app is alive: a user counts as present while the last keep-alive is
    /// more recent than KeepAliveTimeout.
    /// </summary>
    public static class ClientSessionStorage
    {
        internal static TimeSpan KeepAliveTimeout = TimeSpan.FromMinutes(2);
        private static readonly Dictionary<string, DateTime> LastKeepAlive = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records a keep-alive; true on the user's first one.
        /// </summary>
        public static bool KeepAlive(string userName)
        {
            lock (LastKeepAlive)
            {
                var first = !LastKeepAlive.ContainsKey(userName);
                LastKeepAlive[userName] = DateTime.UtcNow;
                return first;
            }
        }

        public static bool Contains(string userName)
        {
            lock (LastKeepAlive)
            {
                DateTime last;
                return LastKeepAlive.TryGetValue(userName, out last) && DateTime.UtcNow - last < KeepAliveTimeout;
            }
        }
    }
}
