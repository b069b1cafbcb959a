/*
 * Hosts one WCF service type on a named-pipe endpoint, with throttling limits taken from its
 * properties. The constructor stores the endpoint address and sets defaults of 100 for each limit
 * and a local net.pipe base address, which callers may change before Start reads them. Start
 * builds the ServiceHost into the inherited field, adds the endpoint with the pipe binding, wires
 * client-certificate checking and the service certificate, adds throttling and opens the host. If
 * any of that throws, Start tears the host down and only logs at debug level. Stop closes and
 * disposes the host.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using log4net;
using SyriVio.Communication;
using ServiceBindings;

namespace Hosting
{
    /// <summary>
    /// Provides a type-safe <see cref="ServiceHost"/> for specifying various runtime properties
    /// </summary>
    class ManagedServiceHost<TService, TServiceContract>
        : AlvelioServiceHostBase
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Endpoint address passed to AddServiceEndpoint, where WCF resolves a relative value
        /// against BaseAddress; it also names the host in the fault log message.
        /// </summary>
        private readonly string endpointString;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedServiceHost{TService, TServiceContract}"/> class.
        /// </summary>
        public ManagedServiceHost(string endpointString)
        {
            this.endpointString = endpointString;
            // These defaults only reach the service when Start has to add its own throttling
            // behavior.
            MaxConcurrentCalls = 100;
            MaxConcurrentSessions = 100;
            MaxConcurrentInstances = 100;
            BaseAddress = new Uri("net.pipe://localhost");
        }

        public int MaxConcurrentCalls { get; set; }
        public int MaxConcurrentSessions { get; set; }
        public int MaxConcurrentInstances { get; set; }
        public Uri BaseAddress { get; set; }

        /// <summary>
        /// Starts the host.
        /// </summary>
        public override void Start()
        {
            try
            {
                // Each Start creates a new host and stores it in the inherited field, which IsOk
                // and Stop read.
                serviceHost = new System.ServiceModel.ServiceHost(typeof(TService), BaseAddress);

                serviceHost.AddServiceEndpoint(typeof(TServiceContract), EndpointFactory.CreatePipeBinding, endpointString);
                // Custom mode hands client certificate checks to CertificateValidator, which
                // accepts a single thumbprint.
                serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                serviceHost.Credentials.ClientCertificate.Authentication.CustomCertificateValidator = new CertificateValidator();
                serviceHost.Credentials.ServiceCertificate.Certificate = EndpointFactory.LoadServiceCertificate;

                // A throttling behavior already on the description is kept as it is, and the three
                // Max properties are then ignored.
                var throttlingBehaviour = serviceHost.Description.Behaviors.Find<ServiceThrottlingBehavior>();
                if (throttlingBehaviour == null)
                {
                    throttlingBehaviour = new ServiceThrottlingBehavior
                    {
                        MaxConcurrentCalls = MaxConcurrentCalls,
                        MaxConcurrentSessions = MaxConcurrentSessions,
                        MaxConcurrentInstances = MaxConcurrentInstances
                    };
                    serviceHost.Description.Behaviors.Add(throttlingBehaviour);
                }

                // Subscribing before Open means a fault during or after opening is logged.
                serviceHost.Faulted += OnServiceHostFaulted;
                serviceHost.Open();
            }
            catch (Exception e)
            {
                if (serviceHost != null)
                {
                    // Close is tried first for a graceful shutdown; if it throws, for example on a
                    // Faulted host, Abort forces the host down, and it is disposed either way.
                    try
                    {
                        serviceHost.Close();
                    }
                    catch (Exception)
                    {
                        serviceHost.Abort();
                    }
                    (serviceHost as IDisposable).Dispose();
                }

                // The exception is swallowed, so Start returns normally and callers see the
                // failure only through IsOk.
                Log.Debug(e);
                Log.DebugFormat("ServiceHost could not start. " +
                    "This is OK if it is a service not running on this machine. (service: {0}, contract: {1})",
                    typeof(TService), typeof(TServiceContract));
            }
        }
        /// <summary>
        /// This handler only logs; the faulted host is not replaced, and IsOk returns false from
        /// then on.
        /// </summary>
        private void OnServiceHostFaulted(object sender, EventArgs e)
        {
            Log.Debug(endpointString + " faulted.");
        }

        /// <summary>
        /// Stops the host.
        /// </summary>
        public override void Stop()
        {
            // Locking the instance makes concurrent Stop calls close and dispose the host one at a
            // time.
            lock (this)
            {
                serviceHost.Close();
                (serviceHost as IDisposable).Dispose();
            }
        }
    }
}
