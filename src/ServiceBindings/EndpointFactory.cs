/*
 * Builds the WCF bindings and the service certificate that the service hosts use. Each property
 * creates a new object on every read. The pipe and TCP bindings both use transport security that
 * encrypts and signs, with send and receive timeouts at their maximum. The certificate is loaded
 * from an embedded resource.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;

namespace ServiceBindings
{
    static class EndpointFactory
    {
        public static Binding CreatePipeBinding
        {
            get
            {
                var namedPipeBinding = new NetNamedPipeBinding();
                // Transport mode protects messages at the pipe level; no message-level security is
                // configured.
                namedPipeBinding.Security.Mode = NetNamedPipeSecurityMode.Transport;
                namedPipeBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
                // Maximum timeouts keep the binding's time limits from ending idle connections or
                // long calls.
                namedPipeBinding.ReceiveTimeout = TimeSpan.MaxValue;
                namedPipeBinding.SendTimeout = TimeSpan.MaxValue;

                return namedPipeBinding;
            }
        }

        public static Binding CreateTcpBinding
        {
            get
            {
                var netTcpBinding = new NetTcpBinding();
                netTcpBinding.Security.Mode = SecurityMode.Transport;
                netTcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
                // Clients authenticate with an X.509 certificate at the transport level.
                netTcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
                netTcpBinding.ReceiveTimeout = TimeSpan.MaxValue;
                netTcpBinding.SendTimeout = TimeSpan.MaxValue;
                // This setting only matters when reliable sessions are on, and NetTcpBinding
                // leaves them off unless enabled, which is not done here.
                netTcpBinding.ReliableSession.InactivityTimeout = TimeSpan.MaxValue;

                return netTcpBinding;
            }
        }

        public static X509Certificate2 LoadServiceCertificate
        {
            get
            {
                // The embedded certificate is loaded again on every access, so each caller gets
                // its own instance.
                return new X509Certificate2(global::SyriVio.Properties.Resource.CertTest, "", X509KeyStorageFlags.Exportable);
            }
        }
    }
}
