/*
 * Reloads the updater settings from storage every 30 minutes on a background task until the shared
 * token is cancelled.
 */
using System;
using System.Threading.Tasks;

namespace rensaRen.TimeCheckers
{
    /// <summary>
    /// Периодически перечитывает настройки
    /// </summary>
    internal class SettingsChecker
    {
        public Task StartLoopAsync()
        {
            return Task.Run(async () =>
            {
                LocalLogger.Add("[SETTINGSCHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                while (!ct.IsCancellationRequested)
                {
                    // The first reload comes a full interval after start. Cancelling during the
                    // wait throws and ends the task.
                    await Task.Delay(TimeSpan.FromMinutes(30), ct);
                    try
                    {
                        // A failed reload is logged, and the loop keeps going to try again next
                        // interval.
                        UpdaterSettings.LoadSettings();
                        LocalLogger.Add("[SETTINGSCHECKER] Settings reloaded");
                    }
                    catch (Exception exception)
                    {
                        LocalLogger.Add($"[SETTINGSCHECKER] ERROR while reloading settings: {exception}");
                        ErrorsLogger.AddException(exception);
                    }
                }
            });
        }
    }
}
