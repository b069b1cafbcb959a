/*
 * Base for hosts that own a WCF ServiceHost in a protected field. Subclasses create and tear down
 * that host in Start and Stop, and IsOk reports health from the host's state.
 */
using System;
using log4net;

namespace SyriVio.Communication
{
    public abstract class AlvelioServiceHostBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AlvelioServiceHostBase));
        protected System.ServiceModel.ServiceHost serviceHost;

        public bool IsOk()
        {
            try
            {
                // Opening also counts as healthy, so a host that is still opening is not reported
                // as failed; Created, Closing, Closed and Faulted give false.
                return serviceHost != null
                        && (serviceHost.State.Equals(System.ServiceModel.CommunicationState.Opened)
                            || serviceHost.State.Equals(System.ServiceModel.CommunicationState.Opening));
            }
            catch (Exception e)
            {
                Log.Warn("Error occurend while trying to check servicehost state", e);
                return false;
            }
        }

        public abstract void Start();
        public abstract void Stop();
    }
}
