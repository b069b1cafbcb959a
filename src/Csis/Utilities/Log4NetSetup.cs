using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Csis.Utilities
{
    /// <summary>
    /// Configures log4net in code. The log file lies under the common application data folder,
    /// away from the install folder and its parent, where every new file is deleted.
    /// </summary>
    public static class Log4NetSetup
    {
        public static void Setup(string applicationName, bool appendToFile)
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();

            var appender = new FileAppender
            {
                File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), applicationName, applicationName + ".log"),
                AppendToFile = appendToFile,
                Layout = layout
            };
            appender.ActivateOptions();

            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), appender);
        }
    }
}
