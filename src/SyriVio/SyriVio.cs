/*
 * A Windows service whose work runs on one long-running task, which is stopped through a shared
 * ManualResetEventSlim. OnStart gives the stop event and the start arguments to an
 * InternalAlvelioService and runs its Start on that task. If a task is still recorded, OnStart
 * first runs OnStop. OnStop sets the event and waits in one-second steps until the task ends,
 * asking the service control manager for more time after each miss, then disposes and forgets the
 * task. Start runs the same startup path without the control manager.
 */
using SyriVio.Communication;
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Csis.Utilities;

namespace SyriVio
{
    public class SyriVio : System.ServiceProcess.ServiceBase
    {
        internal static readonly ILog Log = LogManager.GetLogger(typeof(SyriVio));
        private Task task;
        private readonly ManualResetEventSlim stop;
        private System.ComponentModel.IContainer components;

        public SyriVio()
        {
            // Each InternalAlvelioService this instance creates shares this event, and OnStop
            // signals it.
            stop = new ManualResetEventSlim(false);

            // Unhandled exceptions in the AppDomain are logged as fatal; logging them does not
            // keep the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            InitializeComponent();
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var exception = (Exception)unhandledExceptionEventArgs.ExceptionObject;
            Log.Fatal("CurrentDomai n TaskScheduler_OnUnobservedTaskException exception", exception);
        }

        public void Start()
        {
            // Runs the same startup path as the service control manager, with no arguments.
            this.OnStart(new string[0]);
        }

        protected override void OnStart(string[] args)
        {
            // A recorded task means an earlier start was never stopped, so it is stopped before a
            // second task begins.
            if (task != null)
            {
                Log.Info("'task' is not null. A stop is forced, and the service is started again.");
                OnStop();
            }

            // LongRunning hints the scheduler to give the work its own thread instead of a pool
            // thread. The stored task is the one returned by WithExceptionHandling, and OnStop
            // waits on it.
            task = Task.Factory.StartNew(new InternalAlvelioService(stop, args).Start, TaskCreationOptions.LongRunning)
                        .WithExceptionHandling(Log.DefaultExceptionLogger(),
                                               status => Log.DebugFormat("End status for 'task' is: {0}", status))
                        ;
            // This continuation logs only when the task ran to completion; faults and
            // cancellations produce no entry here.
            task.ContinueWith(t => Log.InfoFormat("Task status {0}", t.Status),
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        protected override void OnStop()
        {
            Log.DebugFormat("DM.Windows.WIAMonitor.WIAMonitorService.OnStop called");
            RequestAdditionalTime(5000);
            var counter = 1;

            // The event is set before the wait so the worker can see the stop request while OnStop
            // waits.
            stop.Set();
            var stopped = false;
            while (!stopped && task != null)
            {
                try
                {
                    // Wait throws if the task faulted or was cancelled, and the catch below treats
                    // that as stopped.
                    var waitSucceeded = task.Wait(TimeSpan.FromMilliseconds(1000));

                    if (!waitSucceeded)
                    {
                        // The extra time grows with each missed wait: 6100 ms after the first
                        // miss, 7200 after the second and 8300 after the third.
                        RequestAdditionalTime(counter++*1100 + 5000);
                        Log.DebugFormat("waitSucceeded was false, ending wait, and trying again");
                    }
                    stopped = waitSucceeded;
                }
                catch (Exception e)
                {
                    Log.Debug("Possible ILogger Error", e);
                    stopped = true;
                }
            }

            try
            {
                // Task.Dispose throws on a task that has not completed, so the call is wrapped in
                // a catch.
                if (task != null)
                    task.Dispose();
            }
            catch (Exception e)
            {
                Log.Debug("Possible ILogger Error", e);
            }

            // Clearing the field lets the next OnStart create a task without forcing another stop.
            task = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Mono's ServiceBase does not implement RequestAdditionalTime; OnStop must still go on.
        private new void RequestAdditionalTime(int milliseconds)
        {
            try
            {
                base.RequestAdditionalTime(milliseconds);
            }
            catch (NotImplementedException)
            {
            }
        }

        private void InitializeComponent()
        {
            ServiceName = "ServiceName";
        }
    }
}
