/*
 * Runs the agent's service core as a supervision loop. Start checks on each pass whether every
 * hosted service endpoint exists and reports OK; if any does not, it rebuilds the whole component
 * set, then waits on the caller's stop event. StartComponents fixes the startup order: the logging
 * worker, licensing monitoring, the policy worker, the service hosts, a blackboard logon
 * subscription, the user-session process launcher, an update check and the SecDNS worker. The
 * Start helpers stop any earlier worker before creating its replacement, and CreateServiceHosts
 * passes each old host to NewHost. When the stop event is signalled, the loop ends and Stopping
 * shuts the workers and hosts down in a fixed order.
 */
#pragma warning disable 1591
namespace SyriVio
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.ServiceProcess;
    using System.Threading;

    using Agent.Core.Licensing;
    using Agent.Core.Logging;
    using Agent.Core.Policy;
    using Agent.Core.SecDNS;
    using Agent.Core.Updating;
    using Agent.ServiceCore.BlackBoardService;

    using BZyGCP4M1v99iXunfk;

    using Belrabex.Utilities;
    using Belrabex.Utilities.BlackBoard;
    using Belrabex.Utilities.Configuration.DebugFlags;

    using global::SyriVio.Communication;

    using log4net;

    using Microsoft.Win32;

    using Agent.ServiceCore.Configuration;
    using Agent.ServiceCore.Downloading;
    using Agent.ServiceCore.KeepAlive;
    using Agent.ServiceCore.Logging;
    using Agent.ServiceCore.Patching;
    using Agent.ServiceCore.RemovalTools;
    using Agent.ServiceCore.Scanning;
    using Agent.ServiceCore.Updating;
    using Agent.ServiceCore.Monitoring;

    /// <summary>
    /// Holds the stop event and arguments supplied by the caller, plus one field per running
    /// component; these fields stay null until the first StartComponents pass and are reused on
    /// later passes.
    /// </summary>
    public class InternalAlvelioService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InternalAlvelioService));
        /// <summary>
        /// Replaced on every StartUserProcessLauncher call, and the previous launcher is stopped
        /// first.
        /// </summary>
        private UserSessionLauncher.UserProcessLauncher userProcessLauncher;
        /// <summary>
        /// The host fields are checked by AreHostsHealthy, rebuilt by CreateServiceHosts and shut
        /// down by Stopping.
        /// </summary>
        private AlvelioServiceHostBase configHost;
        private AlvelioServiceHostBase downloaderHost;
        private AlvelioServiceHostBase keepAliveHost;
        private AlvelioServiceHostBase loggingHost;
        private AlvelioServiceHostBase patcherHost;
        private AlvelioServiceHostBase removalToolHost;
        private AlvelioServiceHostBase scannerHost;
        private AlvelioServiceHostBase sysMonHost;
        private AlvelioServiceHostBase updaterHost;
        /// <summary>
        /// Owned by the caller; Start resets it and waits on it, so setting it from another thread
        /// ends the loop within one check interval.
        /// </summary>
        private ManualResetEventSlim stopEvent;
        private SecDNSWorker2 secDnsWorker;
        /// <summary>
        /// Starts as the constructor's arguments, but StartUserProcessLauncher can overwrite it,
        /// and the new value is kept for every later restart pass.
        /// </summary>
        private string[] args;
        private AlvelioServiceHostBase blackBoardHost;
        private LicensingMonitoringWorker licensingMonitoringWorker;

        private PolicyWorker policyWorker;

        /// <summary>
        /// Only stores its inputs; no component runs until Start is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public InternalAlvelioService(ManualResetEventSlim stopEvent, string[] args)
        {
#pragma warning restore 1591
            this.stopEvent = stopEvent;
            this.args = args;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            // Clearing the event here discards any stop signal raised before Start, so the loop
            // always completes at least one health check and one wait.
            this.stopEvent.Reset();

            var loop = true;
            while (loop)
            {
                // On the first pass every host field is null, so the check fails and everything
                // starts; later passes restart the full set if any one host is missing or not OK.
                if (!this.AreHostsHealthy())
                {
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        // An exception from StartComponents leaves Start after the finally block
                        // runs, so the loop ends and Stopping is not called on that path.
                        this.StartComponents();
                    }
                    finally
                    {
                        sw.Stop();
                        // The finally block makes sure the startup duration is reported to the
                        // timing debug flag even when startup throws.
                        DebugFlagsCtrl.AssumeSet(
                            CommonAlvelioData.Registry.TimingDebugKey,
                            () =>
                            {
                                Log.DebugFormat(StringLookup.HiFSBPfCLY(5066), sw.Elapsed);
                            });
                    }
                }

                // Wait returns true once the event is set, which makes loop false; if the interval
                // passes with no signal, Wait returns false and the loop checks host health again.
                loop = !this.stopEvent.Wait(CommonAlvelioData.ServiceStateCheckInterval);

                if (this.stopEvent.IsSet)
                {
                    Log.DebugFormat(StringLookup.HiFSBPfCLY(1072));
                }
            }

            Log.DebugFormat(StringLookup.HiFSBPfCLY(1154));
            // Reached only on a normal loop exit through the stop event.
            this.Stopping();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreHostsHealthy()
        {
            // Only these ten hosts decide health; the launcher and the licensing, policy and
            // SecDNS workers are not checked, so a failure in one of them does not trigger a
            // restart.
            var hosts = new[]
                    {
                        this.keepAliveHost, this.removalToolHost, this.loggingHost, this.scannerHost, this.configHost, this.patcherHost,
                        this.downloaderHost, this.sysMonHost, this.updaterHost, this.blackBoardHost
                    };
            // All stops at the first host that fails, so only that host is logged. For a null host
            // the whole array is joined for the warning, and string.Join writes null entries as
            // empty text.
            return
                hosts.All(s =>
                        {
                            var isNull = s == null;
                            var notOk = isNull || !s.IsOk();
                            if (isNull)
                            {
                                Log.WarnFormat(StringLookup.HiFSBPfCLY(5180), string.Join(StringLookup.HiFSBPfCLY(5224), (object[])hosts));
                            }
                            else if (notOk)
                            {
                                Log.WarnFormat(StringLookup.HiFSBPfCLY(5230), s);
                            }

                            // Counts a host as healthy only when it is present and its IsOk check
                            // passes.
                            return !isNull && !notOk;
                        });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartComponents()
        {
            // Any failure is logged and rethrown, so the caller sees it and Start's timing finally
            // block still runs.
            try
            {
                //// LoggingWorker - should start first to capture a log of everything else
                LogWorker.Instance();

                //// Anything requiring logging must start after this point.

                DebugFlagsCtrl.TimeIt(
                    () =>
                    {
                        // Licensing monitoring and the policy worker start before the service
                        // hosts, so both already exist when the hosts begin serving.
                        this.StartLicensingMonitoring();
                    },
                    (e) =>
                    {
                        Log.DebugFormat(StringLookup.HiFSBPfCLY(1870), e.Elapsed);
                    });

                DebugFlagsCtrl.TimeIt(
                    () =>
                    {
                        this.StartPolicyWorker();
                    },
                    (e) =>
                    {
                        Log.DebugFormat(StringLookup.HiFSBPfCLY(1946), e.Elapsed);
                    });

                DebugFlagsCtrl.TimeIt(
                    () =>
                    {
                        // Hosts are built after those workers and before the user process
                        // launcher, which starts later in this method.
                        this.CreateServiceHosts();
                    },
                    (e) =>
                    {
                        Log.DebugFormat(StringLookup.HiFSBPfCLY(2214), e.Elapsed);
                    });

                BlackBoard.Instance.Subscribe<String>(
                    CommonAlvelioData.BlackBoard.EventKeys.ClientLoggedOnEvent,
                    (change, key, value) =>
                        {
                            // Each time the client logged-on event is posted to the blackboard,
                            // the log worker is pinged.
                            Log.DebugFormat(StringLookup.HiFSBPfCLY(2284));
                            LogWorker.Instance().Ping();
                        });

                Log.Info(StringLookup.HiFSBPfCLY(1206));

                DebugFlagsCtrl.TimeIt(
                    () =>
                    {
                        // The launcher starts only after every host is created.
                        this.StartUserProcessLauncher();
                    },
                    (e) =>
                    {
                        Log.DebugFormat(StringLookup.HiFSBPfCLY(2356), e.Elapsed);
                    });

                DebugFlagsCtrl.TimeIt(
                    () =>
                    {
                        UpdateWorker.Instance.CheckForUpdate(false);
                    },
                    (e) =>
                    {
                        Log.DebugFormat(StringLookup.HiFSBPfCLY(2426), e.Elapsed);
                    });

                DebugFlagsCtrl.TimeIt(() => this.StartSecDnsWorker(), (e) =>
                {
                    Log.DebugFormat(StringLookup.HiFSBPfCLY(2608), e.Elapsed);
                });
            }
            catch (Exception ex)
            {
                // Rethrowing keeps the failure visible to Start instead of letting a partial
                // startup look successful.
                Log.Error(StringLookup.HiFSBPfCLY(1278), ex);
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartUserProcessLauncher()
        {
            // CreateSubKey opens the key under the local machine hive, or creates it if absent,
            // with write access, which the value write and delete below need.
            using (var reg = Registry.LocalMachine.CreateSubKey(StringLookup.HiFSBPfCLY(1352)))
            {
                var agentVersion = new AgentInfo().Version;
                Log.DebugFormat(StringLookup.HiFSBPfCLY(1398), new OSInfo());

                try
                {
                    // A failed version write is ignored, so the launcher still starts.
                    reg.SetValue(StringLookup.HiFSBPfCLY(1446), agentVersion);
                }
                catch
                {
                }

                try
                {
                    var flag = false;
                    // The stored value is read as text and parsed with Boolean.TryParse, which
                    // accepts "True" or "false" in any letter case; a value such as "1" fails to
                    // parse, so flag stays false and the arguments are left alone.
                    var tVal = reg.GetValue(StringLookup.HiFSBPfCLY(1464));
                    if (tVal != null)
                    {
                        if (Boolean.TryParse(tVal.ToString(), out flag))
                        {
                            if (flag)
                            {
                                Log.Debug(StringLookup.HiFSBPfCLY(1484));
                                // When the flag is true, the caller's arguments are replaced by a
                                // fixed two-element array, and a registry value is deleted, so a
                                // later pass finds no true flag and keeps this array.
                                this.args = new[] { StringLookup.HiFSBPfCLY(1570), StringLookup.HiFSBPfCLY(1584) };
                                reg.DeleteValue(StringLookup.HiFSBPfCLY(1598));
                            }
                        }
                    }
                }
                catch
                {
                }

                reg.Close();
                Log.Debug(StringLookup.HiFSBPfCLY(1618) + agentVersion);
            }

            // The previous launcher is stopped before a new one is created, so a restart pass does
            // not leave two launchers running.
            if (this.userProcessLauncher != null)
            {
                this.userProcessLauncher.Stop();
            }

            this.userProcessLauncher = new UserSessionLauncher.UserProcessLauncher();
            // The launcher receives the current arguments, including any override set above, and
            // its keep-alive monitor starts after that.
            this.userProcessLauncher.StartWithArguments(this.args);
            this.userProcessLauncher.StartKeepAliveMonitor();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stopping()
        {
            // Every step first checks for null, so this can run before any startup pass; an
            // exception from one Stop is logged and skips the stops after it without being
            // rethrown.
            try
            {
                if (this.secDnsWorker != null)
                {
                    DebugFlagsCtrl.TimeIt(
                        () =>
                        {
                            this.secDnsWorker.Stop();
                        },
                        (e) =>
                        {
                            Log.DebugFormat(StringLookup.HiFSBPfCLY(2676), e.Elapsed);
                        });
                }

                // The SecDNS worker stops first. The hosts then stop in the same order
                // AreHostsHealthy lists them, and the launcher stops last.
                if (this.keepAliveHost != null)
                {
                    DebugFlagsCtrl.TimeIt(
                        () =>
                        {
                            this.keepAliveHost.Stop();
                        },
                        (e) =>
                        {
                            Log.DebugFormat(StringLookup.HiFSBPfCLY(2756), e.Elapsed);
                        });
                }

                if (this.removalToolHost != null)
                {
                    this.removalToolHost.Stop();
                }

                if (this.loggingHost != null)
                {
                    this.loggingHost.Stop();
                }

                if (this.scannerHost != null)
                {
                    this.scannerHost.Stop();
                }

                if (this.configHost != null)
                {
                    this.configHost.Stop();
                }

                if (this.patcherHost != null)
                {
                    this.patcherHost.Stop();
                }

                if (this.downloaderHost != null)
                {
                    this.downloaderHost.Stop();
                }

                if (this.sysMonHost != null)
                {
                    this.sysMonHost.Stop();
                }

                if (this.updaterHost != null)
                {
                    this.updaterHost.Stop();
                }

                if (this.blackBoardHost != null)
                {
                    this.blackBoardHost.Stop();
                }

                if (this.userProcessLauncher != null)
                {
                    this.userProcessLauncher.Stop();
                }

                Log.Info(StringLookup.HiFSBPfCLY(1702));
            }
            catch (Exception ex)
            {
                Log.Error(StringLookup.HiFSBPfCLY(1788), ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartLicensingMonitoring()
        {
            // The old worker is stopped and the field cleared first; if the constructor below
            // throws, the field stays null, so the next pass does not stop the same worker twice.
            if (this.licensingMonitoringWorker != null)
            {
                this.licensingMonitoringWorker.Stop();
                this.licensingMonitoringWorker = null;
            }

            this.licensingMonitoringWorker = new LicensingMonitoringWorker(null, null);
            this.licensingMonitoringWorker.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartPolicyWorker()
        {
            // Uses the same stop, clear and recreate order as the licensing worker, so each
            // restart pass keeps one policy worker.
            if (this.policyWorker != null)
            {
                this.policyWorker.Stop();
                this.policyWorker = null;
            }

            this.policyWorker = new PolicyWorker(null, null, null, null, null);
            this.policyWorker.Start();
        }

        /// <summary>
        /// Each call receives the current field, which is null on the first pass, and its result
        /// replaces that field; all ten hosts are rebuilt on every restart, not only the failed
        /// one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateServiceHosts()
        {
            //// Create WCF Services
            this.keepAliveHost = Extensions.NewHost<KeepAliveService, IKeepAliveService>(
                this.keepAliveHost, StringLookup.HiFSBPfCLY(2016));
            this.removalToolHost = Extensions.NewHost<RemovalToolService, IRemovalToolService>(
                this.removalToolHost, StringLookup.HiFSBPfCLY(2038));
            this.loggingHost = Extensions.NewHost<LoggingService, ILoggingService>(
                this.loggingHost, StringLookup.HiFSBPfCLY(2064));
            this.scannerHost = Extensions.NewHost<ScannerService, IScannerService>(
                this.scannerHost, StringLookup.HiFSBPfCLY(2080));
            this.configHost = Extensions.NewHost<ConfigService, IConfigService>(
                this.configHost, StringLookup.HiFSBPfCLY(2098));
            this.patcherHost = Extensions.NewHost<PatcherService, IPatcherService>(
                this.patcherHost, StringLookup.HiFSBPfCLY(2114));
            this.downloaderHost = Extensions.NewHost<DownloaderService, IDownloaderService>(
                this.downloaderHost, StringLookup.HiFSBPfCLY(2132));
            this.sysMonHost = Extensions.NewHost<SysMonService, ISysMonService>(
                this.sysMonHost, StringLookup.HiFSBPfCLY(2156));
            this.updaterHost = Extensions.NewHost<UpdaterService, IUpdaterService>(
                this.updaterHost, StringLookup.HiFSBPfCLY(2172));
            this.blackBoardHost = Extensions.NewHost<BlackBoardService, IBlackBoardService>(
                this.blackBoardHost, StringLookup.HiFSBPfCLY(2190));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSecDnsWorker()
        {
            // An error while stopping or disposing the old worker is logged at debug level and
            // ignored, so a new worker is still created below.
            if (this.secDnsWorker != null)
            {
                try
                {
                    this.secDnsWorker.Stop();
                    this.secDnsWorker.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Debug(StringLookup.HiFSBPfCLY(2526), ex);
                }
            }

            // The field always ends up holding a new instance, whether or not the old one shut
            // down cleanly.
            this.secDnsWorker = new SecDNSWorker2(null, null);
        }
    }
}
