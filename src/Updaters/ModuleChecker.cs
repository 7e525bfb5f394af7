/*
 * Checks whether the server offers a newer version than this assembly's own and, if so, returns
 * one item describing its installer. A registry value under the current user holds the time update
 * data was last received. Within four hours of that time the check returns nothing, so a failed
 * download or launch is not retried on every run. Finding an update rewrites that time; finding
 * none deletes the local Temp folder where installers are looked for.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using rensaRen.Enums;
using rensaRen.Utils;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Web.Dto;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Updater for updater!!!
    /// </summary>
    public class ModuleChecker : IUpdateChecker
    {
        /// <summary>
        /// Registry value name that holds the last receive time as text in current-culture format.
        /// </summary>
        private const string RegName = "LastReceivedUpdateData";
        private readonly List<ComponentDto> _components;

        public ModuleChecker(List<ComponentDto> components)
        {
            _components = components;
        }

        public List<BaseUpdateItem> CheckForUpdates()
        {
            var result = new List<BaseUpdateItem>();
            var updaterTempDirPath = Path.Combine(UpdaterSettings.CurDir, "Temp");
            LocalLogger.Add("Module update check started");

            // AutoUpdater
            var autoUpdaterComponent = _components.FirstOrDefault(c => c.ComponentType == ComponentType.AutoUpdater);
            if (autoUpdaterComponent != null)
            {
                // Регистр хранит время последнего успешного ответа сервера об апдейте модуля (чтобы не уйти в бесконечный цикл)
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus\AutoUpdater");
                // A missing key or value gives an empty string. That fails to parse, and the check
                // goes ahead.
                var lastReceivedUpdateDataString = key?.GetValue(RegName)?.ToString() ?? string.Empty;
                if (DateTime.TryParse(lastReceivedUpdateDataString, out var lastReceivedUpdatedData))
                {
                    // Only a stored time between 0 and 4 hours in the past throttles the check.
                    // Stored 10:00 with now 12:30 is 2.5 h and skips; now 15:00 is 5 h and
                    // proceeds. A future stored time gives a negative difference and does not
                    // throttle.
                    if ((DateTime.Now - lastReceivedUpdatedData).TotalHours < 4 &&
                        (DateTime.Now - lastReceivedUpdatedData).TotalHours >= 0)
                    {
                        // so, the last update data was received less than 4 hours ago
                        LocalLogger.Add($"Module check skipped: update data was received {(DateTime.Now - lastReceivedUpdatedData).TotalHours:0.##} h ago " +
                            "(throttling to avoid update loop)");
                        return result;
                    }
                }

                // Equal versions count as up to date, so only a strictly newer server version
                // yields an item.
                var localVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                if (autoUpdaterComponent.Version > localVersion)
                {
                    // Есть обновление
                    var item = new UpdaterUpdateItem
                    {
                        Name = "AutoUpdater",
                        LocalName = Language.GetPluginLocalName("AutoUpdater"),
                        Version = autoUpdaterComponent.Version.ToString(),
                        Url = $"https://files.example/AutoUpdater/AutoUpdater_{autoUpdaterComponent.Version}.mpif",
                        InstallationFileName = $"AutoUpdater_{autoUpdaterComponent.Version}.mpif"
                    };
                    // An installer that is already in Temp is marked as downloaded through
                    // DownloadedInstallationFile.
                    var destinationFilePath = Path.Combine(updaterTempDirPath, item.InstallationFileName);
                    if (File.Exists(destinationFilePath))
                        item.DownloadedInstallationFile = destinationFilePath;
                    result.Add(item);
                    LocalLogger.Add($"Module update found: AutoUpdater {autoUpdaterComponent.Version} (local: {localVersion})" +
                        (item.DownloadedInstallationFile != null ? ", installer already downloaded" : string.Empty));

                    // Set receive data date to registry:
                    // если файл не скачался или программа не смогла запуститься, чтобы не уйти в бесконечный цикл
                    key?.SetValue(RegName, DateTime.Now.ToString(CultureInfo.CurrentCulture));
                }
                else
                {
                    LocalLogger.Add($"Module is up to date (remote: {autoUpdaterComponent.Version}, local: {localVersion})");
                    try
                    {
                        // Cleanup is best effort: a failure is logged and the method still returns
                        // its empty result.
                        if (Directory.Exists(updaterTempDirPath))
                        {
                            Directory.Delete(updaterTempDirPath, true);
                        }
                    }
                    catch (Exception exception)
                    {
                        LocalLogger.Add("Could not delete Temp folder: " + exception.GetType().Name + ": " + exception.Message);
                    }
                }
            }
            else
            {
                LocalLogger.Add("Module check: no AutoUpdater component data received from server");
            }

            return result;
        }
    }
}
