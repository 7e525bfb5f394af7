/*
 * Every 10 minutes, looks for host product versions on the machine that were not there before.
 * When one appears, an update pass runs in the background: NewPluginsChecker finds the plugins
 * for the new version and the pass installs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SupportedProducts.Products;

namespace rensaRen.TimeCheckers
{
    /// <summary>
    /// Отслеживает появление новых версий продуктов
    /// </summary>
    public class NewProductsChecker
    {
        private static readonly string[] ProductNames = { "autocad", "nanocad", "revit", "renga" };

        public Task StartLoopAsync()
        {
            return Task.Run(async () =>
            {
                LocalLogger.Add("[NEWPRODUCTSCHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                var knownVersions = GetInstalledVersions();
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(10), ct);

                        // A pass that is running or a window that is open skips this turn; a new
                        // version stays unknown, so the next turn finds it again.
                        if (UpdaterHelpers.IsAnyWindowOpen() || UpdaterHelpers.IsUpdatingProcess)
                            continue;

                        var installedVersions = GetInstalledVersions();
                        var newVersions = installedVersions.Except(knownVersions).ToList();
                        knownVersions = installedVersions;
                        if (!newVersions.Any())
                            continue;

                        LocalLogger.Add($"[NEWPRODUCTSCHECKER] New product versions: {string.Join(", ", newVersions)}, triggering update");
                        await Updater.RunInBackground(false, "NEWPRODUCTSCHECKER", ct);
                    }
                    catch (Exception exception)
                    {
                        if (!(exception is OperationCanceledException))
                        {
                            LocalLogger.Add($"[NEWPRODUCTSCHECKER] ERROR: {exception}");
                            ErrorsLogger.AddException(exception);
                        }
                    }
                }
            });
        }

        private static List<string> GetInstalledVersions()
        {
            var productStorage = new ProductStorage();
            return ProductNames
                .SelectMany(p => productStorage.GetExternalVersions(p, true).Select(v => $"{p} {v}"))
                .ToList();
        }
    }
}
