/*
 * Tests of the service's start and stop, of the supervisor that restarts its endpoint hosts, and
 * of the hosts' pipe, certificate and throttling. Other tests cover the registry values the
 * service reads and writes, the debug flags and the installer. Log messages and registry names are
 * matched by their string ids through StringLookup, and private members are reached through
 * Private. Dispose removes the two registry values that the tests write.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IdentityModel.Tokens;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using Agent.ServiceCore.Configuration;
using Belrabex.Utilities;
using Belrabex.Utilities.Configuration.DebugFlags;
using BZyGCP4M1v99iXunfk;
using Hosting;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using ServiceBindings;
using SyriVio.Communication;
using Xunit;

namespace SyriVio.Tests
{
    /// <summary>
    /// The service's life, the supervisor and its endpoints, and the registry values they read.
    /// </summary>
    public class SupervisorTests : IDisposable
    {
        /// <summary>
        /// The names of InternalAlvelioService's ten host fields, read in this order by Hosts;
        /// index 0, keepAliveHost, is the host that the supervisor test stops.
        /// </summary>
        private static readonly string[] HostFields =
            {
                "keepAliveHost", "removalToolHost", "loggingHost", "scannerHost", "configHost", "patcherHost",
                "downloaderHost", "sysMonHost", "updaterHost", "blackBoardHost"
            };

        /// <summary>
        /// Registry.GetValue and SetValue need the hive written into the path, unlike
        /// LocalMachine.CreateSubKey below.
        /// </summary>
        private static readonly string AgentKey = @"HKEY_LOCAL_MACHINE\" + StringLookup.HiFSBPfCLY(1352);

        public void Dispose()
        {
            using (var agentKey = Registry.LocalMachine.CreateSubKey(StringLookup.HiFSBPfCLY(1352)))
            {
                // Passing false makes a value that is already absent no error, so Dispose works
                // whichever test ran.
                agentKey.DeleteValue(StringLookup.HiFSBPfCLY(1446), false);
                agentKey.DeleteValue(StringLookup.HiFSBPfCLY(1464), false);
            }
        }

        [Fact]
        public void StartRunsTheComponentsAndOnStopStopsThemBeforeItReturns()
        {
            var log = new MemoryAppender();
            // The MemoryAppender is attached to the root logger of SyriVio's repository, and it is
            // removed again in the finally block so later tests do not keep collecting events.
            var root = ((Hierarchy)LogManager.GetRepository(typeof(SyriVio).Assembly)).Root;
            root.AddAppender(log);
            try
            {
                var service = new SyriVio();
                service.Start();
                // The first message may come only after the service has started its parts, hence
                // the 30-second wait. The stop message must already be logged when OnStop returns,
                // which shows that the stop is synchronous.
                Assert.True(SpinWait.SpinUntil(() => Logged(log, 2608), 30000));

                Private.Call(typeof(SyriVio), service, "OnStop");

                Assert.True(Logged(log, 1702));
            }
            finally
            {
                root.RemoveAppender(log);
            }
        }

        [Fact]
        public void TheSupervisorStartsEveryHostAgainWhenOneIsNotOk()
        {
            var stop = new ManualResetEventSlim(false);
            var service = new InternalAlvelioService(stop, new string[0]);
            // The supervisor loop blocks until the stop event is set, so it runs on a thread of
            // its own.
            var supervisor = new Thread(service.Start);
            supervisor.Start();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => Hosts(service).All(h => h != null && h.IsOk()), 30000));
                var first = Hosts(service);
                first[0].Stop();

                // Stopping just one host must bring new objects for all ten hosts. The supervisor
                // checks every ten seconds, so 30 seconds allows for more than one round.
                Assert.True(SpinWait.SpinUntil(() => Hosts(service).All(h => h.IsOk() && !first.Contains(h)), 30000));
            }
            finally
            {
                stop.Set();
                // Join waits for the supervisor to end, and the check below shows that its exit
                // also stopped the hosts.
                supervisor.Join();
            }

            Assert.False(Hosts(service)[0].IsOk());
        }

        [Fact]
        public void AHostServesItsPipeWithTheTestCertificateAndItsThrottling()
        {
            var host = new ManagedServiceHost<ConfigService, IConfigService>("endpoint-test");
            host.Start();
            try
            {
                Assert.True(host.IsOk());
                var serviceHost = Private.Get<System.ServiceModel.ServiceHost>(typeof(AlvelioServiceHostBase), host, "serviceHost");
                Assert.Equal("net.pipe://localhost/endpoint-test", serviceHost.Description.Endpoints.Single().Address.Uri.ToString());
                Assert.True(serviceHost.Credentials.ServiceCertificate.Certificate.HasPrivateKey);
                var throttling = serviceHost.Description.Behaviors.Find<ServiceThrottlingBehavior>();
                // MaxConcurrentCalls, MaxConcurrentSessions and MaxConcurrentInstances must each
                // be 100.
                Assert.Equal(new[] { 100, 100, 100 }, new[] { throttling.MaxConcurrentCalls, throttling.MaxConcurrentSessions, throttling.MaxConcurrentInstances });
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void TheCertificateValidatorRefusesAnyOtherCertificate()
        {
            // The validator must reject even the certificate that EndpointFactory loads.
            Assert.Throws<SecurityTokenValidationException>(() => new CertificateValidator().Validate(EndpointFactory.LoadServiceCertificate));
        }

        [Fact]
        public void TheAgentVersionIsWrittenAndOnlyATrueLaunchFlagSwitchesTheArguments()
        {
            // With a launch flag of "False", the arguments given to the constructor stay as they
            // were, and the agent version is still written to the registry.
            Registry.SetValue(AgentKey, StringLookup.HiFSBPfCLY(1464), "False");
            Assert.Equal(new[] { "given" }, StartUserProcessLauncher());
            Assert.Equal(new AgentInfo().Version, Registry.GetValue(AgentKey, StringLookup.HiFSBPfCLY(1446), null));

            Registry.SetValue(AgentKey, StringLookup.HiFSBPfCLY(1464), "True");
            // A flag of "True" replaces the arguments with two fixed strings.
            Assert.Equal(new[] { StringLookup.HiFSBPfCLY(1570), StringLookup.HiFSBPfCLY(1584) }, StartUserProcessLauncher());
        }

        [Fact]
        public void AssumeSetRunsItsActionOnlyWhenTheRegistryFlagIsSet()
        {
            // This switch is static and is never turned off, so it stays on for every later test
            // in the process.
            DebugFlagsCtrl.UseRegistryDebugFlags();
            var runs = 0;
            using (var flags = Registry.LocalMachine.CreateSubKey(CommonAlvelioData.Registry.DebugFlagsKey))
            {
                try
                {
                    // The value does not exist yet, so this action is skipped. Only the second
                    // call runs, which makes runs equal 1.
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => runs++);
                    flags.SetValue(CommonAlvelioData.Registry.TimingDebugKey, "True");
                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => runs++);
                }
                finally
                {
                    // Removes the whole branch, DebugFlags included; passing false makes a branch
                    // that is already missing no error.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Alvelio", false);
                }
            }

            Assert.Equal(1, runs);
        }

        [Fact]
        public void TheInstallerRunsTheAutomaticServiceInstaller()
        {
            // Single throws unless exactly one type in SyriVio's assembly carries
            // RunInstaller(true).
            var installer = (Installer)Activator.CreateInstance(typeof(SyriVio).Assembly.GetTypes()
                .Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)));
            Assert.Equal(ServiceStartMode.Automatic, installer.Installers.OfType<ServiceInstaller>().Single().StartType);

            var state = new Hashtable();
            installer.Context = new InstallContext();
            // Install and Uninstall share one state table and register a real service, so this
            // test needs the rights to do that.
            installer.Install(state);
            installer.Uninstall(state);
        }

        private static string[] StartUserProcessLauncher()
        {
            // The launcher reads the launch flag and may replace the args field, which is read
            // back after Stopping.
            var service = new InternalAlvelioService(new ManualResetEventSlim(false), new[] { "given" });
            Private.Call(typeof(InternalAlvelioService), service, "StartUserProcessLauncher");
            service.Stopping();
            return Private.Get<string[]>(typeof(InternalAlvelioService), service, "args");
        }

        private static AlvelioServiceHostBase[] Hosts(InternalAlvelioService service)
        {
            // The hosts come back in the order of HostFields, so an index means the same host on
            // every call.
            return HostFields.Select(f => Private.Get<AlvelioServiceHostBase>(typeof(InternalAlvelioService), service, f)).ToArray();
        }

        private static bool Logged(MemoryAppender log, int stringId)
        {
            // The rendered message must equal the id's string exactly.
            return log.GetEvents().Any(e => e.RenderedMessage == StringLookup.HiFSBPfCLY(stringId));
        }
    }
}
