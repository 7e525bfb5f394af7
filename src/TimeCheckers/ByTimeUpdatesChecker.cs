/*
 * Runs the periodic update check: waits the interval of UpdaterSettings.UpdateCheckTime, read anew
 * before each wait so that a settings change takes effect, then starts an update pass in the
 * background, until the shared token is cancelled.
 */
using System;
using System.Threading.Tasks;

namespace rensaRen.TimeCheckers
{
    /// <summary>
    /// Проверка обновлений по времени
    /// </summary>
    public class ByTimeUpdatesChecker
    {
        /// <summary>
        /// The method returns at its first await, so callers cannot observe when the loop ends or
        /// whether it fails.
        /// </summary>
        public async void StartLoop()
        {
            await Task.Run(async () =>
            {
                LocalLogger.Add("[BYTIMEUPDATESCHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(UpdaterSettings.UpdateCheckInterval, ct);

                        // A pass that is running or a window that is open skips this turn.
                        if (UpdaterHelpers.IsAnyWindowOpen() || UpdaterHelpers.IsUpdatingProcess)
                            continue;

                        LocalLogger.Add("[BYTIMEUPDATESCHECKER] Interval elapsed, triggering update check");
                        await Updater.RunInBackground(false, "BYTIMEUPDATESCHECKER", ct);
                    }
                    catch (Exception exception)
                    {
                        if (!(exception is OperationCanceledException))
                        {
                            LocalLogger.Add($"[BYTIMEUPDATESCHECKER] ERROR: {exception}");
                            ErrorsLogger.AddException(exception);
                        }
                    }
                }
            });
        }
    }
}
