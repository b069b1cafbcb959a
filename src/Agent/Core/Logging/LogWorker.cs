using Csis.Utilities;
using log4net;

namespace Agent.Core.Logging
{
    /// <summary>
    /// The agent's one log worker. It configures logging when nothing has done so yet.
    /// </summary>
    public class LogWorker
    {
        private static readonly object Sync = new object();
        private static LogWorker instance;

        private LogWorker()
        {
        }

        public static LogWorker Instance()
        {
            lock (Sync)
            {
                if (instance == null)
                {
                    if (!LogManager.GetRepository(typeof(LogWorker).Assembly).Configured)
                    {
                        Log4NetSetup.Setup("SyriVio", false);
                    }

                    instance = new LogWorker();
                }

                return instance;
            }
        }

        /// <summary>
        /// Flushes what the appenders still buffer.
        /// </summary>
        public void Ping()
        {
            LogManager.Flush(5000);
        }
    }
}
