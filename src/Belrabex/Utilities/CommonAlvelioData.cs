using System;

namespace Belrabex.Utilities
{
    public static class CommonAlvelioData
    {
        /// <summary>
        /// How long the supervisor waits between two checks of the endpoint hosts.
        /// </summary>
        public static readonly TimeSpan ServiceStateCheckInterval = TimeSpan.FromSeconds(10);

        public static class Registry
        {
            /// <summary>
            /// Key under HKEY_LOCAL_MACHINE whose values are the debug flags.
            /// </summary>
            public const string DebugFlagsKey = @"SOFTWARE\Alvelio\DebugFlags";
            public const string TimingDebugKey = "Timing";
        }

        public static class BlackBoard
        {
            public static class EventKeys
            {
                public const string ClientLoggedOnEvent = "ClientLoggedOnEvent";
            }
        }
    }
}
