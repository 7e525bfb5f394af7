/*
 * Fetches the install packages (.mpif) for a list of update items, unpacks them and records what
 * was installed. Download runs two passes: storage first, then the update server, which only picks
 * up items that still have no stream. Install then walks every item that holds data and picks an
 * unpack path by item type: app component, plugin update or new plugin. New plugins are also
 * written to the registry. Each step reports progress to an optional ProgressWindow through
 * UiThread. A failure in one item is logged and the loop goes on, so one bad package does not stop
 * the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using rensaRen.Models;
using rensaRen.Models.PluginManager;
using rensaRen.UI;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Web;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Downloads and installs update items: components, plugins, first (new) plugins
    /// </summary>
    public class UpdatesInstaller
    {
        /// <summary>
        /// Client for the first download pass.
        /// </summary>
        private readonly StorageApiClient _storageClient;
        /// <summary>
        /// Client for the second download pass, used only for items that the storage pass left
        /// without a stream.
        /// </summary>
        private readonly UpdateApiClient _apiClient;
        /// <summary>
        /// Collects the lines about installed components, plugin updates and new plugins that are
        /// reported to the user later.
        /// </summary>
        private readonly UpdateMessage _updateMessage;
        /// <summary>
        /// When true, a fatal install error is only logged and no balloon tip is shown.
        /// </summary>
        private readonly bool _quiet;

        public UpdatesInstaller(StorageApiClient storageClient, UpdateApiClient apiClient, UpdateMessage updateMessage, bool quiet)
        {
            _storageClient = storageClient;
            _apiClient = apiClient;
            _updateMessage = updateMessage;
            _quiet = quiet;
        }

        /// <summary>
        /// Downloads .mpif for each update item. Storage first, then server for remains.
        /// </summary>
        public async Task Download(UpdateItemsData updateItemsData, ProgressWindow progressWindow)
        {
            // Nothing to fetch, so neither pass runs and no progress window update is made.
            if (!updateItemsData.UpdateItems.Any())
            {
                LocalLogger.Add("Download skipped: no update items");
                return;
            }

            // The order matters: the server pass selects items by HasStream, so everything the
            // storage pass filled in is skipped there.
            await DownloadFromStorage(updateItemsData, progressWindow);
            await DownloadFromServer(updateItemsData, progressWindow);
        }

        private async Task DownloadFromStorage(UpdateItemsData updateItemsData, ProgressWindow progressWindow)
        {
            // Only items without usable data are fetched, so an item whose Stream is already set
            // is never downloaded again.
            var updateItems = updateItemsData.UpdateItems.Where(i => !i.HasStream()).ToList();
            LocalLogger.Add($"Downloading updates from storage (count: {updateItems.Count})");
            if (progressWindow != null)
            {
                // The bar's range is this pass's count, not the full item count; the server pass
                // resets it for its own, usually smaller, list.
                await UiThread.InvokeAsync(() => { progressWindow.ProgressBar.Maximum = updateItems.Count; });
            }

            // The format takes the 1-based position and the total, e.g. "Downloading file: 3/7"
            // for the third of seven items.
            string message = Language.GetItem("h51");
            if (string.IsNullOrEmpty(message))
                message = "Downloading file: {0}/{1}";

            for (int i = 0; i < updateItems.Count; i++)
            {
                var updateItem = updateItems[i];

                if (progressWindow != null)
                {
                    // The lambda captures the shared loop variable i, but the await finishes
                    // before i changes, so the text and bar show the current item.
                    await UiThread.InvokeAsync(() =>
                    {
                        progressWindow.TbProgress.Text = string.Format(message, i + 1, updateItems.Count);
                        progressWindow.ProgressBar.Value = i + 1;
                    });
                }

                try
                {
                    // Items of any other type, such as UpdaterUpdateItem, match no case, keep no
                    // stream and are left to the server pass.
                    switch (updateItem)
                    {
                        case AppUpdateItem _:
                            // Components are looked up by installation file name alone.
                            updateItem.Stream = await _storageClient.DownloadComponentMpif(updateItem.InstallationFileName);
                            break;
                        case PluginInstallItem pluginInstall:
                            // Plugins are looked up by product, product external version, plugin
                            // name and plugin version.
                            updateItem.Stream = await _storageClient.DownloadPluginMpif(
                                pluginInstall.ProductFor.ToString(),
                                pluginInstall.AvailProductExternalVersion,
                                pluginInstall.Name,
                                pluginInstall.Version);
                            break;
                        case PluginUpdateItem pluginUpdate:
                            updateItem.Stream = await _storageClient.DownloadPluginMpif(
                                pluginUpdate.ProductFor.ToString(),
                                pluginUpdate.AvailProductExternalVersion,
                                pluginUpdate.Name,
                                pluginUpdate.Version);
                            break;
                    }

                    // A call can finish without an exception yet return no data; such an item
                    // stays without a stream and the server pass takes it up.
                    if (updateItem.HasStream())
                        LocalLogger.Add($"Downloaded: {updateItem.Name} {updateItem.Version}");
                    else
                        LocalLogger.Add($"Not downloaded from storage: {updateItem.Name} {updateItem.Version}");
                }
                catch (Exception ex)
                {
                    // The error is logged and recorded, and the loop moves on to the next item.
                    LocalLogger.Add($"ERROR downloading {updateItem.Name} {updateItem.Version}: {ex}");
                    ErrorsLogger.AddException(ex);
                }
            }

            LocalLogger.Add("Download from storage finished");
        }

        private async Task DownloadFromServer(UpdateItemsData updateItemsData, ProgressWindow progressWindow)
        {
            // Re-filters the full list, so only items with no data after the storage pass remain.
            var updateItems = updateItemsData.UpdateItems.Where(i => !i.HasStream()).ToList();
            // Every item already has data, so the server pass and its log lines are skipped.
            if (updateItems.Count == 0)
                return;

            LocalLogger.Add($"Downloading updates from server (count: {updateItems.Count})");
            if (progressWindow != null)
            {
                await UiThread.InvokeAsync(() => { progressWindow.ProgressBar.Maximum = updateItems.Count; });
            }

            string message = Language.GetItem("h51");
            if (string.IsNullOrEmpty(message))
                message = "Downloading file: {0}/{1}";

            for (int i = 0; i < updateItems.Count; i++)
            {
                var updateItem = updateItems[i];

                if (progressWindow != null)
                {
                    await UiThread.InvokeAsync(() =>
                    {
                        progressWindow.TbProgress.Text = string.Format(message, i + 1, updateItems.Count);
                        progressWindow.ProgressBar.Value = i + 1;
                    });
                }

                try
                {
                    // The server fetches every item type by InstallationFileName, unlike the
                    // storage pass, which uses plugin keys.
                    updateItem.Stream = await _apiClient.DownloadInstallationFile(updateItem.InstallationFileName);
                    // No data here means both sources failed for this item; Install will skip it
                    // because HasStream is false.
                    if (updateItem.HasStream())
                        LocalLogger.Add($"Downloaded from server: {updateItem.Name} {updateItem.Version}");
                    else
                        LocalLogger.Add($"ERROR: download returned no data (storage and server): {updateItem.Name} {updateItem.Version}");
                }
                catch (Exception ex)
                {
                    LocalLogger.Add($"ERROR downloading from server {updateItem.Name} {updateItem.Version}: {ex}");
                    ErrorsLogger.AddException(ex);
                }
            }

            LocalLogger.Add("Download from server finished");
        }

        /// <summary>
        /// Unpacks stored .mpif into respective folders
        /// </summary>
        public async Task Install(UpdateItemsData updateItemsData, ProgressWindow progressWindow)
        {
            try
            {
                LocalLogger.Add($"Install started (items count: {updateItemsData.UpdateItems.Count})");
                // The bar spans all items, including those that will be skipped for lack of data.
                if (progressWindow != null)
                {
                    await UiThread.InvokeAsync(() => { progressWindow.ProgressBar.Maximum = updateItemsData.UpdateItems.Count; });
                }

                // A 1-based position in the full list, used as the progress bar value.
                int index = 0;
                foreach (var updateItem in updateItemsData.UpdateItems)
                {
                    // Counted before the skip, so the bar keeps its place: with 5 items where the
                    // 3rd has no data, the bar goes 1, 2, 4, 5.
                    index++;
                    if (!updateItem.HasStream())
                        continue;

                    if (progressWindow != null)
                    {
                        await UiThread.InvokeAsync(() => { progressWindow.ProgressBar.Value = index; });
                    }

                    try
                    {
                        switch (updateItem)
                        {
                            case AppUpdateItem appItem:
                                if (progressWindow != null)
                                {
                                    await UiThread.InvokeAsync(() =>
                                    {
                                        progressWindow.TbProgress.Text = Language.GetItem("msg14") + " " + updateItem.LocalName;
                                    });
                                }
                                // One specially named component is unpacked into the app data
                                // directory; all others pass null and go to InstallMpif's own
                                // default location.
                                var dir = updateItem.Name == "DwgBase" ? UpdaterSettings.AppDataDirectory : null;
                                // InstallMpif's bool result decides success; the last argument is
                                // a label naming the item.
                                if (await UpdateInstaller.InstallMpif(updateItem, true, dir, $"Install. Update item: {updateItem.Name} {updateItem.Version}"))
                                {
                                    _updateMessage.AddMessageAboutInstalledComponent(appItem);
                                    updateItem.IsInstalled = true;
                                    LocalLogger.Add($"App component installed: {updateItem.Name} {updateItem.Version}");
                                }
                                else
                                {
                                    ErrorsLogger.AddUserError(Language.GetItem("err13"));
                                    LocalLogger.Add($"ERROR: failed to unpack app component: {updateItem.Name} {updateItem.Version}");
                                }

                                break;
                            case PluginUpdateItem pluginUpdate:
                                if (progressWindow != null)
                                {
                                    await UiThread.InvokeAsync(() =>
                                    {
                                        progressWindow.TbProgress.Text = Language.GetItem("p2") + " " + updateItem.LocalName;
                                    });
                                }
                                if (await UpdateInstaller.InstallMpif(updateItem, true, null, $"Install. Update item: {updateItem.Name} {updateItem.Version}"))
                                {
                                    _updateMessage.AddMessageAboutInstalledPluginUpdate(pluginUpdate);
                                    // The update is counted as installed only if the plugin DLL is
                                    // found at the path built by GetPluginFile. The message about
                                    // it is added as soon as the unpack succeeds.
                                    if (PluginFileExists(pluginUpdate))
                                    {
                                        updateItem.IsInstalled = true;
                                        LocalLogger.Add($"Plugin updated: {updateItem.Name} {updateItem.Version}");
                                    }
                                    else
                                    {
                                        LocalLogger.Add($"WARNING: plugin update unpacked but file not found: {updateItem.Name} {updateItem.Version}");
                                    }
                                }
                                else
                                {
                                    ErrorsLogger.AddUserError(Language.GetItem("err13"));
                                    LocalLogger.Add($"ERROR: failed to unpack plugin update: {updateItem.Name} {updateItem.Version}");
                                }

                                break;
                            case PluginInstallItem pluginInstall:
                                if (progressWindow != null)
                                {
                                    await UiThread.InvokeAsync(() =>
                                    {
                                        progressWindow.TbProgress.Text = Language.GetItem("p3") + " " + updateItem.LocalName;
                                    });
                                }
                                if (await UpdateInstaller.InstallMpif(updateItem, true, null, $"Install. Update item: {updateItem.Name} {updateItem.Version}"))
                                {
                                    _updateMessage.AddMessageAboutInstalledNewPlugin(pluginInstall);
                                    // A failed registry write is reported as a user error, but the
                                    // item is still marked installed because its files were
                                    // unpacked.
                                    if (!AddInstalledPluginToRegistry(pluginInstall))
                                    {
                                        ErrorsLogger.AddUserError(Language.GetItem("err12"));
                                        LocalLogger.Add($"ERROR: failed to write plugin data to registry: {updateItem.Name} {updateItem.Version}");
                                    }

                                    updateItem.IsInstalled = true;
                                    LocalLogger.Add($"Plugin installed: {updateItem.Name} {updateItem.Version}");
                                }
                                else
                                {
                                    ErrorsLogger.AddUserError(Language.GetItem("err13"));
                                    LocalLogger.Add($"ERROR: failed to unpack new plugin: {updateItem.Name} {updateItem.Version}");
                                }

                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches a failure in one item so that the remaining items are still
                        // installed.
                        LocalLogger.Add($"ERROR installing {updateItem.Name} {updateItem.Version}: {ex}");
                        ErrorsLogger.AddException(ex);
                    }
                }

                LocalLogger.Add("Install finished");
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the per-item handler, such as a failure before
                // the loop or while setting up progress.
                LocalLogger.Add($"FATAL ERROR during install: {ex}");
                if (!_quiet)
                {
                    await NotificationService.ShowTip(Language.GetItem("h32"), ex.Message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Error, ex);
                }
                ErrorsLogger.AddException(ex);
            }
        }

        /// <summary>
        /// Builds CurDir\Functions\{productFor}\{name}\{name}_{version}.dll. For example, name
        /// "Foo" and version "2022" give ...\Functions\{productFor}\Foo\Foo_2022.dll. Returns the
        /// path only if that file exists.
        /// </summary>
        public static string GetPluginFile(string name, string availProductExternalVersion, Enums.ProductFor productFor)
        {
            string pluginFile = Path.Combine(
                UpdaterSettings.CurDir,
                "Functions",
                productFor.ToString(),
                name,
                $"{name}_{availProductExternalVersion}.dll");
            if (File.Exists(pluginFile))
                return pluginFile;

            // An empty string, rather than null, means the plugin DLL was not found.
            return string.Empty;
        }

        /// <summary>
        /// Reads the three path keys from any IPluginData item.
        /// </summary>
        private static string GetPluginFile(IPluginData plugin) => GetPluginFile(plugin.Name, plugin.AvailProductExternalVersion, plugin.ProductFor);

        private static bool PluginFileExists(IPluginData plugin)
        {
            // GetPluginFile returns an empty string when the file is missing, and File.Exists of
            // an empty string is false, so a missing file gives false.
            return File.Exists(GetPluginFile(plugin));
        }

        private static bool AddInstalledPluginToRegistry(PluginInstallItem pluginInstallItem)
        {
            try
            {
                // The new plugin is stored switched on.
                var plugin = new Plugin(pluginInstallItem) { OnOff = true };
                plugin.SavePluginData(true, true);
                return true;
            }
            catch (Exception ex)
            {
                // Turns any save failure into a false result so that Install can report it without
                // stopping.
                LocalLogger.Add($"ERROR while saving plugin data to registry ({pluginInstallItem.Name}): {ex}");
                ErrorsLogger.AddException(ex);
                return false;
            }
        }
    }
}
