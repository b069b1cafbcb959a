// Stand-ins for the rest of the agent product's workers and the servers they talk to: the licence
// server (which always refuses), the policy server, the secure DNS filter and the update server.
// They log what they are asked and do nothing more.
using log4net;

namespace Agent.Core.Licensing
{
    public class LicensingMonitoringWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LicensingMonitoringWorker));

        public LicensingMonitoringWorker(object licenseStore, object notifier)
        {
        }

        public void Start()
        {
            Log.Warn("Licence check refused: the licence server stand-in refuses every licence");
        }

        public void Stop()
        {
            Log.Debug("Licensing monitoring stopped");
        }
    }
}

namespace Agent.Core.Policy
{
    public class PolicyWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PolicyWorker));

        public PolicyWorker(object a, object b, object c, object d, object e)
        {
        }

        public void Start()
        {
            Log.Debug("Policy worker started (policy server stand-in)");
        }

        public void Stop()
        {
            Log.Debug("Policy worker stopped");
        }
    }
}

namespace Agent.Core.SecDNS
{
    public class SecDNSWorker2
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SecDNSWorker2));

        public SecDNSWorker2(object x, object y)
        {
            Log.Debug("Secure DNS worker started (stand-in)");
        }

        public void Stop()
        {
            Log.Debug("Secure DNS worker stopped");
        }

        public void Dispose()
        {
        }
    }
}

namespace Agent.Core.Updating
{
    public class UpdateWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateWorker));
        private static readonly UpdateWorker instance = new UpdateWorker();

        public static UpdateWorker Instance
        {
            get { return instance; }
        }

        public void CheckForUpdate(bool force)
        {
            Log.DebugFormat("Update check asked (force: {0}); the update server stand-in has no update", force);
        }
    }
}
