/*
 * Every hour, keeps the general extension files current between update passes through
 * ExtFilesUpdate, as the update pass does. Started only when the program folder is writable.
 */
using System;
using System.Threading.Tasks;
using rensaRen.Updaters;
using rensaRen.Web;

namespace rensaRen.TimeCheckers
{
    /// <summary>
    /// Периодически обновляет общие файлы расширений
    /// </summary>
    public class ExtFilesChecker
    {
        public Task StartLoopAsync()
        {
            return Task.Run(async () =>
            {
                LocalLogger.Add("[EXTFILESCHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromHours(1), ct);

                        // A pass that is running or a window that is open skips this turn.
                        if (UpdaterHelpers.IsAnyWindowOpen() || UpdaterHelpers.IsUpdatingProcess)
                            continue;

                        using var storageClient = StorageApiClient.CreateClient();
                        using var apiClient = await UpdateApiClient.CreateClientAsync(60);
                        var updated = await new ExtFilesUpdate().UpdateExtGeneralFiles(apiClient, storageClient);
                        LocalLogger.Add($"[EXTFILESCHECKER] Extension general files updated: {updated}");
                    }
                    catch (Exception exception)
                    {
                        if (!(exception is OperationCanceledException))
                        {
                            LocalLogger.Add($"[EXTFILESCHECKER] ERROR: {exception}");
                            ErrorsLogger.AddException(exception);
                        }
                    }
                }
            });
        }
    }
}
