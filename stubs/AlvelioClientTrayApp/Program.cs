// Stand-in for the tray program AlvelioClientTrayApp.exe, which SyriVio starts in the user's
// session. It only shows that it ran and with which arguments: on the console and in
// AlvelioClientTrayApp.log in the temp folder, outside the folder that SyriVio guards.
using System;
using System.IO;

namespace AlvelioClientTrayApp
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var line = string.Format("{0:o} AlvelioClientTrayApp ran with arguments: {1}", DateTime.Now, string.Join(" ", args));
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "AlvelioClientTrayApp.log"), line + Environment.NewLine);
        }
    }
}
