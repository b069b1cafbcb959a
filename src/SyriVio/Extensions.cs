/*
 * Replaces a host. The extension stops the given host if there is one, ignoring any error from
 * Stop. It then creates and starts a ManagedServiceHost for the given service and contract on the
 * named endpoint, and returns it.
 */
using System;
using SyriVio.Communication;
using log4net;
using Hosting;

namespace SyriVio
{
    public static class Extensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Extensions));

        public static AlvelioServiceHostBase NewHost<TService, TServiceContract>(this AlvelioServiceHostBase existingHost, string endpointName)
        {
            if (existingHost != null)
            {
                Log.DebugFormat("Trying to stop service {0} for new host on {1}", existingHost, endpointName);
                try
                {
                    // All exceptions are swallowed, so a broken old host does not block creating
                    // the new one.
                    existingHost.Stop();
                }
                catch (Exception)
                { 

                }
            }
            var host = new ManagedServiceHost<TService, TServiceContract>(endpointName);
            // Start logs instead of throwing on failure, so the returned host may not be open;
            // IsOk tells whether it is.
            host.Start();
            return host;
        }
    }
}
