using System.IO;

namespace Csis.Utilities
{
    public static class SystemFunctions
    {
        /// <summary>
        /// The folder of this assembly, not of the entry assembly, which under a service host
        /// such as mono-service is the host's own.
        /// </summary>
        public static string GetRunningAssemblyDiretory()
        {
            return Path.GetDirectoryName(typeof(SystemFunctions).Assembly.Location);
        }
    }
}
