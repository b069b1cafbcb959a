/*
 * Formats the operating system's version string together with its 32- or 64-bit width as one line.
 */
using System;

namespace Belrabex.Utilities
{
    public class OSInfo
    {
        public override string ToString()
        {
            return string.Format("{0}, {1}-bit", Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem ? 64 : 32);
        }
    }
}
