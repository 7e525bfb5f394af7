using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using mp.Core.FileSystem;
using rensaRen.Enums;
using rensaRen.Models;
using rensaRen.UI;
using rensaRen.Updaters;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using rensaRen.Web;
using rensaRen.Web.Dto;
using rensaRen.Web.Models.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SupportedProducts;
using SupportedProducts.Products;

namespace rensaRen
{
    public class Updater
    {
        #region private class

        private class TimeLogger
        {
            private readonly Stopwatch _timer = Stopwatch.StartNew();
            private readonly StringBuilder _log = new StringBuilder();

            public void Add(string message)
            {
                _log.AppendLine($"{message}: {_timer.Elapsed}");
            }

            public void Save()
            {
                var dir = Path.Combine(UpdaterSettings.UserDataDirectory, "_logs");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "AutoUpdater_UpdateTime.log");

                try
                {
                    File.WriteAllText(path, _log.ToString());
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        #endregion

        private readonly UpdateMessage _updateMessage;
        private readonly ProductStorage _productStorage;
        private static readonly UpdateItemsData UpdateItemsData = new UpdateItemsData();

        public Updater()
        {
            _productStorage = new ProductStorage();
            _updateMessage = new UpdateMessage(_productStorage);
        }

        public static Task RunInBackground(bool byClick, string source, CancellationToken cancellationToken = default)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await StartCheckAndUpdateAll(byClick);
                }
                catch (Exception exception)
                {
                    LocalLogger.Add($"[{source}] ERROR: update check crashed or could not start: {exception}");
                    ErrorsLogger.AddException(exception, $"CheckAndUpdateAll ({source})");
                }
            }, cancellationToken);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Task StartCheckAndUpdateAll(bool byClick) => new Updater().CheckAndUpdateAll(byClick);

        public async Task CheckAndUpdateAll(bool byClick)
        {
            // 1) general files after
            bool
                extGeneralFilesUpdated = false;

            // 2) menu not build
            bool
                menuNotBuild = false;

            // 3) updates in logger
            string
                resultMessage = null;

            LocalLogger.Add($"=== Check and update started (byClick: {byClick}) ===");

            if (!UpdaterSettings.AreWorkingDirectoriesAvailable())
            {
                LocalLogger.Add("Aborted: working directories are not available");
                return;
            }

            Cleaner.Clean();

            if (!UpdaterHelpers.HasAccessToModPlusFolder)
            {
                LocalLogger.Add("Aborted: no access to ModPlus folder");
                return;
            }

            if (UpdaterHelpers.IsAnyWindowOpen())
            {
                LocalLogger.Add("Aborted: another updater window is open");
                return;
            }

            if (UpdaterHelpers.IsUpdatingProcess)
            {
                LocalLogger.Add("Aborted: update process is already running");
                return;
            }

            UpdaterHelpers.IsUpdatingProcess = true;
            ProgressWindow progressWindow = null;

            // TimeLogger for debug
            var log = new TimeLogger();
            log.Add($"Start date: {DateTime.Now}");

            try
            {
                TryIconChanger.CheckDependAppsAndChangeTryIcon(true);

                int tryCount = -1;
                while (true)
                {
                    tryCount++;

                    log.Add($"Try count: {tryCount}");

                    LocalLogger.Add($"Attempt #{tryCount}");

                    try
                    {
                        var (item1, item2) = await WebUtils.HasAllConnectionAsync();
                        if (item1)
                        {
                            log.Add("Check connection");

                            LocalLogger.Add("Connection check passed");

                            Language.DownloadLanguages(out _);

                            log.Add("Download languages");

                            LocalLogger.Add("Languages downloaded");

                            using (var storageClient = StorageApiClient.CreateClient())
                            using (var apiClient = await UpdateApiClient.CreateClientAsync())
                            {
                                var components = await apiClient.GetAllComponents();

                                log.Add("Get components data from server");

                                LocalLogger.Add(
                                    $"Components received from server: {components?.Count ?? 0}");

                                UpdaterSettings.RemotePlugins = await apiClient.GetAllFunctions();

                                log.Add("Get functions data from server");

                                LocalLogger.Add(
                                    $"Functions received from server: {UpdaterSettings.RemotePlugins?.Count ?? 0}");

                                UpdaterSettings.RemotePlugins.FillCanAddToRibbonProperty();

                                _updateMessage.HasImportantUpdates = UpdateItemsData.HasImportantUpdates;

                                var moduleChecker = new ModuleChecker(components);
                                var updateItems = moduleChecker.CheckForUpdates();

                                log.Add("Check module updates");

                                LocalLogger.Add("Module updates checked");

                                if (updateItems.FirstOrDefault() is UpdaterUpdateItem updaterUpdateItem)
                                {
                                    LocalLogger.Add($"Module update found ({updaterUpdateItem.Version}), installing module");

                                    await new ModuleInstaller().Install(storageClient, apiClient, updaterUpdateItem);
                                    await Task.Delay(TimeSpan.FromSeconds(3));

                                    LocalLogger.Add("Module installer finished");
                                }

                                var newPluginsForShow = new List<PluginInstallItem>();
                                foreach (var updateItem in CheckUpdates(
                                             UpdaterSettings.RemotePlugins,
                                             components,
                                             log))
                                {
                                    // Если уже есть такое в списке, то или пропустить, или удалить существующее и добавить новое
                                    var exist = UpdateItemsData.UpdateItems.FirstOrDefault(i => i.InstallationFileName == updateItem.InstallationFileName);
                                    if (exist != null)
                                    {
                                        // Если одинаковые версии, то пропустить
                                        if (Version.Parse(exist.Version) == Version.Parse(updateItem.Version))
                                            continue;

                                        // Иначе удалить старый и добавить новый
                                        UpdateItemsData.Remove(exist);
                                    }

                                    // нужно добавить проверку, не есть ли новый плагин результатом переименования родственного
                                    if (updateItem is PluginInstallItem pluginInstallItem)
                                    {
                                        if (!ItPluginRename(pluginInstallItem))
                                            newPluginsForShow.Add(pluginInstallItem);
                                    }

                                    UpdateItemsData.Add(updateItem);
                                }

                                await NewPluginsShowService.Request(newPluginsForShow);

                                log.Add("Ask for install new plugins");

                                LocalLogger.Add($"New plugins install request processed (count: {newPluginsForShow.Count})");

                                var dependencyAppsOpen = DependencyAppsWorkStatus.GetInfo().IsAnyOpen;

                                var updatesInstaller = new UpdatesInstaller(storageClient, apiClient, _updateMessage);
                                if (dependencyAppsOpen)
                                {
                                    // Закрыть потоки модулей (потоки уже могли быть открыты, если удалось проверить доступность файлов)
                                    UpdateItemsData.ReleaseStreams();

                                    if (UpdateItemsData.UpdateItems.Any())
                                    {
                                        LocalLogger.Add(
                                            "Dependency apps are open - download and installation postponed until they close " +
                                            $"(pending items: {UpdateItemsData.UpdateItems.Count})");

                                        UpdateItemsData.HasImportantUpdates = _updateMessage.HasImportantUpdates;
                                        TryIconChanger.ChangeTryIconByUpdateItemsCount(UpdateItemsData.UpdateItems);
                                        UpdaterHelpers.HasNotInstalledDownloadedInstallFiles = true;
                                        UpdaterHelpers.UpdateAfterClosing = true;
                                    }
                                    else
                                    {
                                        UpdaterHelpers.HasNotInstalledDownloadedInstallFiles = false;
                                    }
                                }
                                else
                                {
                                    var showProgress = UpdateItemsData.UpdateItems.Any() &&
                                                       (byClick ||
                                                       (_updateMessage.HasImportantUpdates && UpdaterSettings.ShowProgressDialog));

                                    LocalLogger.Add(
                                        $"Progress window {(showProgress ? "will be shown" : "skipped")} " +
                                        $"(items: {UpdateItemsData.UpdateItems.Count}, byClick: {byClick}, " +
                                        $"important updates: {_updateMessage.HasImportantUpdates}, " +
                                        $"ShowProgressDialog setting: {UpdaterSettings.ShowProgressDialog})");

                                    if (showProgress)
                                    {
                                        try
                                        {
                                            await UiThread.InvokeAsync(() =>
                                            {
                                                progressWindow = new ProgressWindow();
                                                progressWindow.Show();
                                            });
                                        }
                                        catch (Exception exception)
                                        {
                                            progressWindow = null;
                                            LocalLogger.AddThrottled(
                                                "updater:progress-window",
                                                $"Progress window cannot be shown, continuing without it: {exception.GetType().Name}: {exception.Message}");
                                        }
                                    }

                                   
                                    await updatesInstaller.Download(UpdateItemsData, progressWindow);

                                    log.Add("Download updates");
                                    
                                    LocalLogger.Add("Updates downloaded");

                                    UpdaterHelpers.HasNotInstalledDownloadedInstallFiles = false;
                                }

                                var installationPerformed = !dependencyAppsOpen && UpdateItemsData.HasUpdatesToInstall();
                                if (installationPerformed)
                                {
                                    await updatesInstaller.Install(UpdateItemsData, progressWindow);

                                    log.Add("Install updates");
                                    
                                    LocalLogger.Add("Updates installed");
                                }
                                else
                                {
                                    // Nothing to install in this pass — close the progress window opened for
                                    // download so it is not left lingering "while checking updates". The
                                    // "all items installed" message below stays correct (it is skipped when
                                    // installation was not performed).
                                    await UiThread.InvokeAsync(() => progressWindow?.Close());
                                    progressWindow = null;
                                }

                                if (installationPerformed)
                                {
                                    // Теперь проверим, по-прежнему ли остались элементы, имеющие потоки
                                    if (UpdateItemsData.UpdateItems.Any(i => i.HasStream() && !i.IsInstalled))
                                    {
                                        LocalLogger.Add("ERROR: not all updates were installed");
                                        ErrorsLogger.AddUserError(Language.GetItem("err8"));
                                    }
                                }

                                var pluginInstallItems = UpdateItemsData.UpdateItems.OfType<PluginInstallItem>().ToList();

                                // Extensions
                                extGeneralFilesUpdated = await new ExtFilesUpdate().UpdateExtGeneralFiles(
                                    apiClient,
                                    storageClient,
                                    components);

                                log.Add("Update extensions");

                                LocalLogger.Add($"Extension general files updated: {extGeneralFilesUpdated}");

                                // Invoke update CUI
                                log.Add("Invoke update CUI");

                                menuNotBuild = await UpdateCui(pluginInstallItems, progressWindow, log);
                                log.Add("Update CUI");

                                LocalLogger.Add($"CUI updated (menu needs manual rebuild: {menuNotBuild})");

                                await UiThread.InvokeAsync(() => progressWindow?.Close());
                                progressWindow = null;

                                resultMessage = _updateMessage.GetResultMessage();

                                RecreateRevitAddinFiles();

                                UpdateControlPanelData(UpdaterSettings.RemotePlugins);
                                log.Add("Update Control Panel data");

                                LocalLogger.Add("Control Panel data updated");

                                // Сообщения об обновлении показываются только тогда, когда обновлялось вручную или
                                // если были обновления с значимыми изменениями
                                async Task ShowResultDialog()
                                {
                                    await NotificationService.ShowUpdateResult(resultMessage, menuNotBuild, extGeneralFilesUpdated);
                                }

                                if (byClick)
                                {
                                    await ShowResultDialog();
                                }
                                else
                                {
                                    if (_updateMessage.HasImportantUpdates && UpdaterSettings.ShowResultDialog)
                                    {
                                        await ShowResultDialog();
                                    }
                                    else
                                    {
                                        if ((!UpdaterSettings.NotShowNotificationsForUnimportantUpdates || ErrorsLogger.HasUserErrors) &&
                                            UpdaterSettings.ShowResultDialog)
                                        {
                                            await ShowResultDialog();
                                        }
                                        else if (DependencyAppsWorkStatus.GetInfo().IsAnyOpen)
                                        {
                                            UpdaterHelpers.UpdateAfterClosing = true;
                                        }
                                    }
                                }

                                if (!ErrorsLogger.HasUserErrors && string.IsNullOrEmpty(resultMessage) && byClick)
                                {
                                    LocalLogger.Add("No available updates");

                                    if (extGeneralFilesUpdated)
                                    {
                                        await NotificationService.ShowTip(
                                            "ModPlus",
                                            Language.GetItem("h39"),
                                            BalloonIcon.Info);
                                    }
                                    else if (UpdaterHelpers.HasNotInstalledDownloadedInstallFiles)
                                    {
                                        await NotificationService.ShowTip(
                                            "ModPlus",
                                            Language.GetItem("msg44"),
                                            BalloonIcon.Info);
                                    }
                                    else if (UpdateItemsData.UpdateItems.Any(i => !i.HasStream()))
                                    {
                                        // Если есть доступные обновления без потоков
                                        await NotificationService.ShowTip(
                                            "ModPlus",
                                            Language.GetItem("h129"),
                                            BalloonIcon.Warning);
                                    }
                                    else
                                    {
                                        await NotificationService.ShowTip(
                                            "ModPlus",
                                            Language.GetItem("msg35"),
                                            BalloonIcon.Info);
                                    }
                                }
                                
                                // Изменим иконку в трее в случае, если доступных обновлений больше не осталось
                                TryIconChanger.CheckDependAppsAndChangeTryIcon();
                                log.Add("Refresh try icons");

                                await CurrentGeneralVersionWatcher.ForceCalculateGeneralVersion();

                                for (var i = UpdateItemsData.UpdateItems.Count - 1; i >= 0; i--)
                                {
                                    if (UpdateItemsData.UpdateItems[i].IsInstalled)
                                        UpdateItemsData.Remove(UpdateItemsData.UpdateItems[i]);
                                }
                            }

                            break;
                        }

                        LocalLogger.Add("Connection check failed: no access to internet or update-server.example");

                        TryIconChanger.SetBusyIcon();
                        if (byClick)
                        {
                            // 1212 — show a user-friendly message instead of the raw ping/connectionState dump
                            await NotificationService.ShowNetworkProblem(item2);
                        }

                        break;
                    }
                    catch (Exception exception)
                    {
                        if (tryCount < 3)
                        {
                            LocalLogger.Add($"ERROR on attempt #{tryCount}, will retry: {exception}");

                            // 1212 — current ModPlus server error
                            if (exception is ClientException clientException &&
                                clientException.HttpStatusCode >= 500 ||
                                exception.Message.Contains("The service is unavailable"))
                            {
                                LocalLogger.Add("Server is unavailable, waiting 5 minutes before retry");
                                await Task.Delay(TimeSpan.FromMinutes(5));
                            }

                            await Task.Delay(TimeSpan.FromSeconds(3));
                        }
                        else
                        {
                            LocalLogger.Add($"ERROR on attempt #{tryCount}, retries exhausted, rethrowing: {exception}");
                            throw;
                        }
                    }
                }

                // All files must be unblocked: new dlls, settings files, v.1.0 functions
                FileUnblocker.UnblockPath(UpdaterSettings.CurDir);

                log.Add("Unblock files");

                LocalLogger.Add("Files unblocked");

                // log time
                log.Save();

                LocalLogger.Add("=== Check and update finished successfully ===");
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"FATAL ERROR in update process: {exception}");
                TryIconChanger.SetBusyIcon();

                if (byClick)
                {
                    // 1212 — map network/state errors to the standard network-problem message
                    if (NetworkErrorUtils.IsNetworkProblem(exception))
                    {
                        await NotificationService.ShowNetworkProblem(exception);
                    }
                    else
                    {
                        await NotificationService.ShowTip(
                            Language.GetItem("h32"),
                            exception.Message,
                            BalloonIcon.Error,
                            exception);
                    }
                }

                ErrorsLogger.AddException(exception);
            }
            finally
            {
                // Покажем запись об ошибке
                NotificationService.ShowHtmlException();
                // Error detection finished at this point — close the progress window explicitly so it does
                // not stay around while the log is being sent.

                await UiThread.InvokeAsync(() => progressWindow?.Close());

                Cleaner.Clean();

                ErrorsLogger.SendLogAsync();
                ErrorsLogger.Clear();
                UpdaterHelpers.IsUpdatingProcess = false;

                LocalLogger.Add("=== Check and update process finalized ===");
            }
        }

        private IEnumerable<BaseUpdateItem> CheckUpdates(
            List<PluginDto> remoteFunctions,
            List<ComponentDto> components,
            TimeLogger log)
        {
            var coreChecker = new CoreUpdateChecker(components, _updateMessage);
            var pluginsChecker = new PluginsUpdateChecker(remoteFunctions, _updateMessage);
            var newPluginsChecker = new NewPluginsChecker(remoteFunctions, _productStorage, _updateMessage);

            foreach (var items in coreChecker.CheckForUpdates())
                yield return items;

            log.Add("Check core updates");

            LocalLogger.Add("Core updates checked");

            foreach (var item in pluginsChecker.CheckForUpdates())
                yield return item;

            log.Add("Check plugins updates");

            LocalLogger.Add("Plugins updates checked");

            foreach (var item in newPluginsChecker.CheckForUpdates())
                yield return item;

            log.Add("Check new plugins");

            LocalLogger.Add("New plugins checked");
        }

        private async Task<bool> UpdateCui(
            IList<PluginInstallItem> pluginInstallItems,
            ProgressWindow progressWindow,
            TimeLogger timeLogger)
        {
            var result = false;
            var hasInstalledPlugins = pluginInstallItems.Any(p => p.IsInstalled);
            timeLogger.Add($"    Has installed plugins: {hasInstalledPlugins}");
            timeLogger.Add($"    Always rebuild menu: {UpdaterSettings.GetStandardCui}");

            var coreVersion = Assembly.GetExecutingAssembly().GetName().Version;

            var needRunForCreateSwitchableMenu = false;

            if (coreVersion == Version.Parse("16.0.0.0"))
            {
                var swMenuRegValue = RegistryUtils.GetValue("SwitchableMenuUpdateOnRelease");
                if (string.IsNullOrEmpty(swMenuRegValue))
                {
                    needRunForCreateSwitchableMenu = true;
                    RegistryUtils.SetValue("SwitchableMenuUpdateOnRelease", "True");
                }
            }

            if (hasInstalledPlugins || needRunForCreateSwitchableMenu)
            {
                if (UpdaterSettings.GetStandardCui)
                {
                    timeLogger.Add("    Menu rebuilding started");

                    LocalLogger.Add("Menu rebuilding started");

                    if (progressWindow != null)
                    {
                        await UiThread.InvokeAsync(() =>
                        {
                            progressWindow.TbProgress.Text = Language.GetItem("msg8");
                        });
                    }

                    if (_productStorage.Autocad.Count != 0 &&
                        pluginInstallItems.Any(i => i.ProductFor == ProductFor.AutoCAD))
                    {
                        var res = await MenuUtils.SetStandardMenu(ProductFor.AutoCAD);
                        if (res)
                        {
                            _updateMessage.AddMessageAboutRebuildMenu("AutoCAD");
                            LocalLogger.Add("AutoCAD menu rebuilt");
                        }
                        else
                        {
                            ErrorsLogger.AddUserError(Language.GetItem("err1"));
                        }
                    }
                    else
                    {
                        timeLogger.Add("    There is no AutoCAD programms");
                        LocalLogger.Add("No AutoCAD products - menu rebuild skipped");
                    }

                    if (_productStorage.Revit.Count != 0 &&
                        pluginInstallItems.Any(i => i.ProductFor == ProductFor.Revit))
                    {
                        var res = await MenuUtils.SetStandardMenu(ProductFor.Revit);
                        if (res)
                        {
                            _updateMessage.AddMessageAboutRebuildMenu("Revit");
                            LocalLogger.Add("Revit menu rebuilt");
                        }
                        else
                        {
                            ErrorsLogger.AddUserError(Language.GetItem("err1"));
                        }
                    }
                    else
                    {
                        timeLogger.Add("    There is no Revit programms");
                        LocalLogger.Add("No Revit products - menu rebuild skipped");
                    }

                    if (_productStorage.Nanocad.Count != 0 &&
                        pluginInstallItems.Any(i => i.ProductFor == ProductFor.nanoCAD))
                    {
                        var res = await MenuUtils.SetStandardMenu(ProductFor.nanoCAD);
                        if (res)
                        {
                            _updateMessage.AddMessageAboutRebuildMenu("nanoCAD");
                            LocalLogger.Add("nanoCAD menu rebuilt");
                        }
                        else
                        {
                            ErrorsLogger.AddUserError(Language.GetItem("err1"));
                        }
                    }
                    else
                    {
                        timeLogger.Add("    There is no nanoCAD programms");
                        LocalLogger.Add("No nanoCAD products - menu rebuild skipped");
                    }
                }
                else if (hasInstalledPlugins)
                {
                    // menu is not rebuilt — tell the caller so it can show
                    // "New plugins installed, but no menu rebuild"
                    result = true;

                    LocalLogger.Add("New plugins installed, but menu rebuilding is disabled in settings");
                }
            }

            return result;
        }

        public static void RecreateRevitAddinFiles()
        {
            try
            {
                foreach (var revitVersion in ProductHelpers.SupportedRevitVersions)
                {
                    var addinFolder = RevitAddinsLocation.GetAddinFolder(revitVersion);
                    if (File.Exists(Path.Combine(addinFolder, "ModPlus.addin")))
                    {
                        ProductHelpers.TryAttachModPlusToRevit(addinFolder, revitVersion);
                    }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR while recreating Revit addin files: {exception}");
            }
        }

        public static void UpdateControlPanelData(List<PluginDto> remotePlugins)
        {
            try
            {
                // HKCU: Control Panel data follows the per-user install
                using (var uninstallKeyPath = Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    if (uninstallKeyPath == null)
                    {
                        LocalLogger.Add("Control Panel data update skipped: uninstall registry key does not exist in HKCU");
                        return;
                    }

                    using (var regKey = uninstallKeyPath.OpenSubKey("ModPlus", true))
                    {
                        // Значит него не было записи в реестре
                        if (regKey == null)
                        {
                            LocalLogger.Add("Control Panel data update skipped: no 'ModPlus' uninstall record in HKCU");
                            return;
                        }

                        regKey.SetValue(
                            "DisplayVersion",
                            VersionUtils.GetGeneralVersion(UpdaterHelpers.GetMissedPlugins(remotePlugins).ToList()).ToString(),
                            RegistryValueKind.String);

                        regKey.SetValue(
                            "EstimatedSize",
                            VersionUtils.GetSize(),
                            RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR while updating Control Panel data: {exception}");
                ErrorsLogger.AddException(exception);
            }
        }

        public static bool ItPluginRename(PluginInstallItem pluginInstallItem)
        {
            // Не нужно выводить в вывод свежих для этих плагинов

            // mprViewIn3D переименован в ostViewIn3D
            if (pluginInstallItem.Name == "mprViewIn3D" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "ostViewIn3D")))
            {
                return true;
            }

            // mprRebarSolidAndVisible переименован в mmRebarSolidAndVisible
            if (pluginInstallItem.Name == "mprRebarSolidAndVisible" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mmRebarSolidAndVisible")))
            {
                return true;
            }

            // mprScheduleLookup переименован в whshScheduleLookup
            if (pluginInstallItem.Name == "mprScheduleLookup" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "whshScheduleLookup")))
            {
                return true;
            }

            // mprNumbering переименован в mmOrderMarking
            if (pluginInstallItem.Name == "mprNumbering" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mmOrderMarking")))
            {
                return true;
            }

            // mprRenameInFamily переименован в zfiFamilyRenameTool
            if (pluginInstallItem.Name == "mprRenameInFamily" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "zfiFamilyRenameTool")))
            {
                return true;
            }

            return false;
        }
    }
}
