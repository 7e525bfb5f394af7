/*
 * Every 5 seconds, checks whether a postponed update can start. It waits until no updater window
 * is open, no update is running, UpdaterHelpers.UpdateAfterClosing is set and no dependent
 * application is open, then starts the update in the background.
 */
using rensaRen.Utils;
using System;
using System.Threading.Tasks;

namespace rensaRen.TimeCheckers
{
    /// <summary>
    /// Отслеживает закрытие блокирующих обновление приложений и запускает отложенное обновление,
    /// как только блокирующих приложений больше нет
    /// </summary>
    public class UpdateAfterClosingChecker
    {
        /// <summary>
        /// The method returns at its first await, so callers cannot observe when the loop ends or
        /// whether it fails.
        /// </summary>
        public async void StartLoop()
        {
            await Task.Run(async () =>
            {
                LocalLogger.Add("[UPDATEAFTERCLOSINGCHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // The delay is inside the try, so cancellation is caught here, and the
                        // while condition then ends the loop.
                        await Task.Delay(TimeSpan.FromSeconds(5), ct);

                        if (UpdaterHelpers.IsAnyWindowOpen() || UpdaterHelpers.IsUpdatingProcess)
                            continue;

                        if (!UpdaterHelpers.UpdateAfterClosing)
                            continue;

                        if (DependencyAppsWorkStatus.GetInfo().IsAnyOpen)
                            continue;

                        // The flag is cleared before launching, so the next tick does not start a
                        // second update.
                        UpdaterHelpers.UpdateAfterClosing = false;
                        LocalLogger.Add("[UPDATEAFTERCLOSINGCHECKER] Blocking apps closed, triggering pending update");
                        Updater.RunInBackground(false, "UPDATEAFTERCLOSINGCHECKER", ct);
                    }
                    catch (Exception exception)
                    {
                        // Cancellation is kept out of the local log and the error logger.
                        if (!(exception is OperationCanceledException))
                        {
                            LocalLogger.Add($"[UPDATEAFTERCLOSINGCHECKER] ERROR: {exception}");
                            ErrorsLogger.AddException(exception);
                        }
                    }
                }
            });
        }
    }
}
