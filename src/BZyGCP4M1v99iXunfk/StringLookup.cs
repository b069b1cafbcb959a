using System.Globalization;

namespace BZyGCP4M1v99iXunfk
{
    /// <summary>
    /// The program's strings are kept from the reader behind ids, and their texts are not part of
    /// this source. Each id stands for itself, as its own digits, so every id still names a
    /// distinct endpoint, registry value or log message.
    /// </summary>
    internal static class StringLookup
    {
        internal static string HiFSBPfCLY(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
