/*
 * Every 3 seconds, refreshes the tray icon from the state of the dependent host applications until
 * the shared cancellation token is set.
 */
using System;
using System.Timers;

namespace rensaRen.TimeCheckers
{
    /// <summary>
    /// Checks running dependent apps
    /// </summary>
    public class RunningDependentAppsChecker
    {
        /// <summary>
        /// A System.Timers.Timer with AutoReset, so ticks arrive on thread-pool threads. A slow
        /// tick can overlap the next one.
        /// </summary>
        private readonly Timer _timer;

        public RunningDependentAppsChecker()
        {
            _timer = new Timer();
            _timer.Interval = TimeSpan.FromSeconds(3).TotalMilliseconds;
            _timer.AutoReset = true;
            _timer.Elapsed += TimerOnElapsed;
        }

        /// <summary>
        /// Start checker timer
        /// </summary>
        public void Start()
        {
            _timer.Start();
            LocalLogger.Add("[RUNNINGDEPENDENTAPPSCHECKER] Timer started");
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped here rather than by its owner, so cancellation takes effect on
            // the first tick after it is requested.
            if (UpdaterHelpers.CancellationTokenSource.Token.IsCancellationRequested)
            {
                _timer.Stop();
                LocalLogger.Add("[RUNNINGDEPENDENTAPPSCHECKER] Cancellation requested, timer stopped");
                return;
            }

            try
            {
                // While an update runs, or while downloaded files wait to be installed, the icon
                // is left alone.
                if (UpdaterHelpers.IsUpdatingProcess)
                    return;

                if (UpdaterHelpers.HasNotInstalledDownloadedInstallFiles)
                    return;

                TryIconChanger.CheckDependAppsAndChangeTryIcon(false);
            }
            catch (Exception exception)
            {
                // Every failure is caught so that a single bad tick is logged and the timer keeps
                // running.
                LocalLogger.Add($"[RUNNINGDEPENDENTAPPSCHECKER] ERROR: {exception}");
                ErrorsLogger.AddException(exception);
            }
        }
    }
}
