/*
 * Runs one full update pass in the background: it checks the preconditions, then checks the server
 * for updater, core, plugin and new-plugin updates, downloads and installs them, rebuilds menus,
 * writes the uninstall record and tells the user the outcome. The static UpdateItemsData holds the
 * pending items across passes, so items postponed while dependency apps are open are picked up by
 * the next pass. One Updater instance shares its product storage and result message between the
 * checkers, the installer and the menu rebuild. A retry loop wraps the server work, and a final
 * block always closes the progress window, flushes logs and releases the running flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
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
using SupportedProducts;
using SupportedProducts.Products;

namespace rensaRen
{
    /// <summary>
    /// Выполняет процесс обновлений
    /// </summary>
    public partial class Updater
    {
        /// <summary>
        /// Экземпляр класса для управления обновлениями
        /// </summary>
        private static readonly UpdateItemsData UpdateItemsData = new UpdateItemsData();

        private static readonly object UpdatingProcessLock = new object();

        /// <summary>
        /// Collects the result text and the important-updates flag; the checkers, the installer and
        /// the menu rebuild all write to it, and it is read once at the end for the final
        /// notification.
        /// </summary>
        private readonly UpdateMessage _updateMessage;
        /// <summary>
        /// Shared with the result message, the new-plugins checker and IsProductFound, so all of
        /// them see the same list of host installations found on this machine.
        /// </summary>
        private readonly ProductStorage _productStorage;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Updater"/>
        /// </summary>
        public Updater()
        {
            // Created first because the result message takes the storage in its constructor.
            _productStorage = new ProductStorage();
            _updateMessage = new UpdateMessage(_productStorage);
        }

        /// <summary>
        /// Runs the check and update process on the thread pool.
        /// <see cref="StartCheckAndUpdateAll"/> is not inlined, so the updater object
        /// is created only when the process really starts.
        /// Exceptions of the process go to the local log and to the errors log.
        /// </summary>
        /// <param name="byClick">Is check began by user</param>
        /// <param name="source">Call source name (used for diagnostics)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The task of the check and update process</returns>
        public static Task RunInBackground(bool byClick, string source,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Any exception that escapes the pass, including a failure to construct the Updater,
            // is logged here instead of being lost on an unobserved task; the source name tags the
            // log entry so the caller can be identified.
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
        private static Task StartCheckAndUpdateAll(bool byClick)
        {
            // A fresh instance per pass, so the product storage and result message start empty
            // each time, while UpdateItemsData, being static, carries over.
            return new Updater().CheckAndUpdateAll(byClick);
        }

        /// <summary>
        /// Выполняет процесс проверки и обновления
        /// </summary>
        /// <param name="byClick">Было ли проверка доступности обновлений начата пользователем</param>
        /// <returns>Task</returns>
        public async Task CheckAndUpdateAll(bool byClick)
        {
            // Computed once from the click flag and reused everywhere below, so a change to the
            // settings during the pass does not switch modes halfway through.
            var quiet = UpdaterSettings.IsQuietFor(byClick);
            LocalLogger.Add($"=== Check and update started (byClick: {byClick}, quiet: {quiet}) ===");
            // The guards below return before IsUpdatingProcess is set, so an aborted start leaves
            // the flag untouched and needs no cleanup.
            if (!UpdaterSettings.AreWorkingDirectoriesAvailable())
            {
                LocalLogger.Add("Aborted: working directories are not available");
                return;
            }

            // Cleaning runs both before the work and again in the finally block.
            Cleaner.Clean();

            if (!UpdaterHelpers.HasAccessToModPlusFolder)
            {
                LocalLogger.Add("Aborted: no access to ModPlus folder");
                return;
            }

            // if any quavevex window is open then cancel process
            if (UpdaterHelpers.IsAnyWindowOpen())
            {
                LocalLogger.Add("Aborted: another updater window is open");
                return;
            }

            // Задача на обновление уже выполняется
            lock (UpdatingProcessLock)
            {
                if (UpdaterHelpers.IsUpdatingProcess)
                {
                    LocalLogger.Add("Aborted: update process is already running");
                    return;
                }

                // From here on every exit goes through the finally block, which resets this flag, so a
                // crash cannot leave later passes blocked.
                UpdaterHelpers.IsUpdatingProcess = true;
            }

            ProgressWindow? progressWindow = null;

            var log = new TimeLogger();
            log.Add($"Start date: {DateTime.Now}");
            try
            {
                // Paired with the call with false after a successful pass; on failure the busy
                // icon is set instead.
                TryIconChanger.CheckDependAppsAndChangeTryIcon(true);

                // Starts at -1 so the first attempt is numbered 0. With the limit of 3 in the
                // catch, attempts 0, 1, 2 and 3 run, four in total, and a failure on attempt 3 is
                // rethrown to the outer catch.
                var tryCount = -1;
                while (true)
                {
                    tryCount++;
                    log.Add($"Try count: {tryCount}");
                    LocalLogger.Add($"Attempt #{tryCount}");
                    try
                    {
                        // A failed check is not retried. Item1 false leads to the network-problem
                        // branch after this block, and Item2 is passed to the notification.
                        var connectionCheck = await WebUtils.HasAllConnectionAsync(3, 2000);
                        if (connectionCheck.Item1)
                        {
                            log.Add("Check connection");
                            LocalLogger.Add("Connection check passed");

                            Language.DownloadLanguages(out var hasAnyLocalLanguageFiles);

                            log.Add("Download languages");
                            LocalLogger.Add("Languages downloaded");

                            // Both clients live until the end of this try block, so a retry
                            // creates new ones and the old ones are disposed even when an
                            // exception is thrown.
                            using var storageClient = StorageApiClient.CreateClient();
                            using var apiClient = await UpdateApiClient.CreateClientAsync(60);

                            // May be null; the log line and the checkers receive it as is.
                            var components = await apiClient.GetAllComponents();
                            log.Add("Get components data from server");
                            LocalLogger.Add($"Components received from server: {components?.Count ?? 0}");

                            // Функции, с которыми будет работать апдейтер
                            UpdaterSettings.RemotePlugins = await apiClient.GetAllFunctions();

                            log.Add("Get functions data from server");
                            LocalLogger.Add($"Functions received from server: {UpdaterSettings.RemotePlugins?.Count ?? 0}");

                            // Must run before the checkers, which read the same RemotePlugins
                            // list.
                            PluginUtils.FillCanAddToRibbonProperty(UpdaterSettings.RemotePlugins);

                            // После первого получения обновлений по API читаем сохраненное значение
                            _updateMessage.HasImportantUpdates = UpdateItemsData.HasImportantUpdates;

                            // Проверка обновлений программы
                            var moduleChecker = new ModuleChecker(components);
                            // Only the first returned item is used, and only when it is an updater
                            // item; anything else leaves adUpd null and the updater install is
                            // skipped.
                            var applicationUpdates = moduleChecker.CheckForUpdates();
                            log.Add("Check module updates");
                            LocalLogger.Add("Module updates checked");
                            var adUpd = applicationUpdates.FirstOrDefault() as UpdaterUpdateItem;

                            if (adUpd != null)
                            {
                                // The updater update is installed on its own before plugin checks,
                                // then the pass continues with the plugin updates.
                                LocalLogger.Add($"Module update found ({adUpd.Version}), installing module");
                                await new ModuleInstaller().Install(storageClient, apiClient, adUpd);

                                // естественная задержка - ждем пока проц закончится
                                await Task.Delay(TimeSpan.FromSeconds(3));
                                LocalLogger.Add("Module installer finished");
                            }

                            // Проверка плагинов
                            var newPluginsForShow = new List<PluginInstallItem>();
                                // CheckUpdates is a lazy iterator, so each checker runs only as
                                // this loop reaches it, and its timing entry is written right
                                // after its items have been processed here.
                                foreach (var updateItem in CheckUpdates(UpdaterSettings.RemotePlugins, components, log))
                                {
                                    // Matching is by installation file name, so one file name
                                    // holds at most one pending item.
                                    var item = UpdateItemsData.UpdateItems.FirstOrDefault(i =>
                                        i.InstallationFileName == updateItem.InstallationFileName);

                                    // обновление плагина, но не модуля
                                    if (item != null)
                                    {
                                        if (Version.Parse(item.Version) == Version.Parse(updateItem.Version))
                                            continue;

                                        UpdateItemsData.Remove(item);
                                    }

                                    // события для новых плагинов, которые не будут обновлены сразу,
                                    // а только после согласия пользователя
                                    if (updateItem is PluginInstallItem pii)
                                    {
                                        // A renamed plugin is still added to the pending items
                                        // below; it is only left out of the list offered to the
                                        // user for confirmation.
                                        if (!ItPluginRename(pii))
                                        {
                                            newPluginsForShow.Add(pii);
                                        }
                                    }

                                    UpdateItemsData.Add(updateItem);
                                }

                                // Обработка новых плагинов
                                await NewPluginsShowService.Request(newPluginsForShow, quiet);
                            
                            log.Add("Ask for install new plugins");
                            LocalLogger.Add($"New plugins install request processed (count: {newPluginsForShow.Count})");

                            // Read once here; the later branches that set UpdateAfterClosing read
                            // the status again, so they see apps opened or closed during the pass.
                            var dependencyAppsOpen = DependencyAppsWorkStatus.GetInfo().IsAnyOpen;

                            // Created before the branch so that the same installer, with its
                            // result message and quiet mode, is used for both download and
                            // install.
                            var updatesInstaller = new UpdatesInstaller(storageClient, apiClient, _updateMessage, quiet);
                            if (dependencyAppsOpen)
                            {
                                // Do not download & install while any dependency app is running
                                UpdateItemsData.ReleaseStreams();
                                // With apps open nothing is downloaded. Streams are released so
                                // the pending items hold no open data, and the important flag is
                                // saved to be restored by the next pass.
                                if (UpdateItemsData.UpdateItems.Any())
                                {
                                    LocalLogger.Add($"Dependency apps are open - download and installation postponed until they close " +
                                                    $"(pending items: {UpdateItemsData.UpdateItems.Count})");
                                    UpdateItemsData.HasImportantUpdates = _updateMessage.HasImportantUpdates;
                                    TryIconChanger.ChangeTryIconByUpdateItemsCount(UpdateItemsData.UpdateItems);
                                    UpdaterHelpers.HasNotInstalledDownloadedInstallFiles = true;
                                    // Asks for a new pass after the dependency apps close, when
                                    // the postponed items can be downloaded and installed.
                                    UpdaterHelpers.UpdateAfterClosing = true;
                                }
                                else
                                {
                                    UpdaterHelpers.HasNotInstalledDownloadedInstallFiles = false;
                                }
                            }
                            else
                            {
                                // Если есть обновления и не запрошены галочкой "не показывать окно с информацией после обновлений"
                                var isNeedShowProgress = UpdateItemsData.UpdateItems.Any() && !quiet && (byClick ||
                                                         (_updateMessage.HasImportantUpdates &&
                                                          UpdaterSettings.ShowProgressDialog));
                                // The window needs pending items and non-quiet mode, and then
                                // either a user click or important updates with the dialog setting
                                // on. Example: a background pass with important updates and
                                // ShowProgressDialog on shows it; the same pass with only minor
                                // updates does not.
                                LocalLogger.Add($"Progress window {(isNeedShowProgress ? "will be shown" : "skipped")} " +
                                                $"(items: {UpdateItemsData.UpdateItems.Count}, byClick: {byClick}, " +
                                                $"important updates: {_updateMessage.HasImportantUpdates}, quiet: {quiet}, " +
                                                $"ShowProgressDialog setting: {UpdaterSettings.ShowProgressDialog})");
                                if (isNeedShowProgress)
                                {
                                    try
                                    {
                                        // Created and shown on the UI thread because a WPF window
                                        // can only be used from the thread that owns it; the
                                        // captured variable is then read from this thread and
                                        // passed to the installer.
                                        await UiThread.InvokeAsync(() =>
                                        {
                                            progressWindow = new ProgressWindow();
                                            progressWindow.Show();
                                        });
                                    }
                                    catch (Exception uiException)
                                    {
                                        // the updates must go on even if the progress window cannot be shown
                                        progressWindow = null;
                                        // Throttled by the key so that repeated failures across
                                        // passes do not flood the local log.
                                        LocalLogger.AddThrottled("updater:progress-window",
                                            "Progress window cannot be shown, continuing without it: " +
                                            $"{uiException.GetType().Name}: {uiException.Message}", null);
                                    }
                                }

                                // Download runs even when the window is null; the installer gets
                                // the window only for progress text.
                                await updatesInstaller.Download(UpdateItemsData, progressWindow);
                                log.Add("Download updates");
                                LocalLogger.Add("Updates downloaded");
                                // Reset here so the "downloaded but not installed" tip cannot
                                // appear after a pass that did download.
                                UpdaterHelpers.HasNotInstalledDownloadedInstallFiles = false;
                            }

                            // Установка обновлений
                            var installationPerformed = !dependencyAppsOpen && UpdateItemsData.HasUpdatesToInstall();
                            // False when apps are open, since then nothing was downloaded, or when
                            // no pending item is ready to install.
                            if (installationPerformed)
                            {
                                await updatesInstaller.Install(UpdateItemsData, progressWindow);
                                log.Add("Install updates");
                                LocalLogger.Add("Updates installed");
                            }
                            else
                            {
                                // No installation will run, so the progress window must not stay open
                                await UiThread.InvokeAsync(() => progressWindow?.Close());
                                progressWindow = null;
                            }

                            // Only after a real installation: an item that has data but is not
                            // marked installed is reported once as a user error, which later also
                            // enables the result notification.
                            if (installationPerformed &&
                                UpdateItemsData.UpdateItems.Any(i => i.HasStream() && !i.IsInstalled))
                            {
                                LocalLogger.Add("ERROR: not all updates were installed");
                                ErrorsLogger.AddUserError(Language.GetItem("err8"));
                            }

                            // Новые плагины для обновления меню
                            var pluginInstallItems = UpdateItemsData.UpdateItems.OfType<PluginInstallItem>().ToList();
                                var extGeneralFilesUpdated = await new ExtFilesUpdate()
                                    .UpdateExtGeneralFiles(apiClient, storageClient, components);
                                log.Add("Update extensions");
                                LocalLogger.Add(
                                    $"Extension general files updated: {extGeneralFilesUpdated}");

                                // В зависимости от того, включена ли галочка "стандартная CUI" - выбираем способ обновления
                                log.Add("Invoke update CUI");
                                // True only when menu rebuilding is turned off in settings and new
                                // plugins were installed; every other path returns false.
                                var menuNotBuild = await UpdateCui(pluginInstallItems, dependencyAppsOpen, quiet,
                                    progressWindow, log);
                                log.Add("Update CUI");
                                LocalLogger.Add($"CUI updated (menu needs manual rebuild: {menuNotBuild})");

                                // Closed before the final message so the result is not shown
                                // behind an open progress window.
                                await UiThread.InvokeAsync(() => progressWindow?.Close());
                                progressWindow = null;

                                // Сообщение о обновлениях для отобоажения после завершения обновлений
                                var resultMessage = _updateMessage.GetResultMessage();

                                // Runs on every successful pass, whether or not anything was
                                // installed.
                                RecreateRevitAddinFiles();

                            // Запись данных для обновления в записях реестра в ветке Control Panel
                            UpdateControlPanelData(UpdaterSettings.RemotePlugins);
                            log.Add("Update Control Panel data");
                            LocalLogger.Add("Control Panel data updated");

                            // Показ сообщения
                            if (byClick)
                            {
                                // если проверка была инициализирована пользователем,
                                // то оповещаем про любой результат

                                await NotificationService.ShowUpdateResult(resultMessage, menuNotBuild, extGeneralFilesUpdated);
                            }
                            else
                            {
                                // Decision table for a background pass: quiet shows nothing;
                                // important updates with ShowResultDialog on show the result;
                                // otherwise the result is shown only when ShowResultDialog is on
                                // and unimportant notifications are allowed or user errors exist.
                                // Every branch that shows nothing sets UpdateAfterClosing while
                                // dependency apps are open.
                                if (quiet)
                                {
                                    // Фоновая проверка: в тихом режиме окно с результатом не показывается никогда
                                    LocalLogger.Add($"Final message skipped: quiet mode (has result: {!string.IsNullOrEmpty(resultMessage)}, " +
                                                    $"has user errors: {ErrorsLogger.HasUserErrors})");

                                    if (DependencyAppsWorkStatus.GetInfo().IsAnyOpen)
                                        UpdaterHelpers.UpdateAfterClosing = true;
                                }
                                else
                                {
                                    // если важные обновления и разрешено показывать результат
                                    if (_updateMessage.HasImportantUpdates && UpdaterSettings.ShowResultDialog)
                                    {
                                        await NotificationService.ShowUpdateResult(resultMessage, menuNotBuild, extGeneralFilesUpdated);
                                    }
                                    else // если обновления не важные
                                    {
                                        if (!UpdaterSettings.NotShowNotificationsForUnimportantUpdates ||
                                            ErrorsLogger.HasUserErrors)
                                        {
                                            // разрешено показывать результат и 
                                            // не запрещено либо есть игнорируемые ошибки
                                            if (UpdaterSettings.ShowResultDialog)
                                            {
                                                await NotificationService.ShowUpdateResult(resultMessage, menuNotBuild, extGeneralFilesUpdated);
                                            }
                                            else
                                            {
                                                // Если есть открытые программы, от которых зависят обновления
                                                if (DependencyAppsWorkStatus.GetInfo().IsAnyOpen)
                                                    UpdaterHelpers.UpdateAfterClosing = true;
                                            }
                                        }
                                        else
                                        {
                                            // Если есть открытые программы, от которых зависят обновления
                                            if (DependencyAppsWorkStatus.GetInfo().IsAnyOpen)
                                                UpdaterHelpers.UpdateAfterClosing = true;
                                        }
                                    }
                                }
                            }

                            // Если нет рекомендаций и обновлений
                            if (!ErrorsLogger.HasUserErrors && string.IsNullOrEmpty(resultMessage) && byClick)
                            {
                                // Only for a user-started pass with no result and no errors; the
                                // tips are tried in order: extension files updated, installation
                                // postponed, items with no data, and otherwise the plain "no
                                // updates" tip.
                                LocalLogger.Add("No available updates");
                                if (extGeneralFilesUpdated)
                                {
                                    await NotificationService.ShowTip("ModPlus", Language.GetItem("h39"), BalloonIcon.Info);
                                }
                                else if (UpdaterHelpers.HasNotInstalledDownloadedInstallFiles)
                                {
                                    await NotificationService.ShowTip("ModPlus", Language.GetItem("msg44"), BalloonIcon.Info);
                                }
                                else if (UpdateItemsData.UpdateItems.Any(i => !i.HasStream()))
                                {
                                    await NotificationService.ShowTip("ModPlus", Language.GetItem("h129"), BalloonIcon.Warning);
                                }
                                else
                                {
                                    await NotificationService.ShowTip("ModPlus", Language.GetItem("msg35"), BalloonIcon.Info);
                                }
                            }

                            // Done after all notifications, so the tray icon reflects the state
                            // once the pass has finished.
                            TryIconChanger.CheckDependAppsAndChangeTryIcon(false);
                            log.Add("Refresh try icons");

                            // Форсируем расчет общей версии до очистки UpdateItems,
                            // чтобы уже установленные плагины все еще учитывались в расчете.
                            await CurrentGeneralVersionWatcher.ForceCalculateGeneralVersion();
                            
                            // Walks backwards so that each removal shifts only indexes already
                            // visited. Items not installed stay pending for the next pass.
                            for (var fi = UpdateItemsData.UpdateItems.Count - 1; fi >= 0; fi--)
                            {
                                if (UpdateItemsData.UpdateItems[fi].IsInstalled)
                                    UpdateItemsData.Remove(UpdateItemsData.UpdateItems[fi]);
                            }

                            // Leaves the retry loop after a full pass; the connection-failure path
                            // below leaves it too, without a retry.
                            break;
                        }

                        // Reached only when the connection check fails; a background pass just
                        // sets the busy icon, while a user-started one also shows the network
                        // message.
                        LocalLogger.Add("Connection check failed: no access to internet or updates.example");
                        TryIconChanger.SetBusyIcon();
                        if (byClick)
                        {
                            await NotificationService.ShowNetworkProblem(connectionCheck.Item2);
                        }

                        break;
                    }
                    catch (Exception exception)
                    {
                        // Example: a failure with HTTP status 503 on attempt 1 waits five minutes
                        // and then three seconds before attempt 2; any other failure waits only
                        // three seconds.
                        if (tryCount < 3)
                        {
                            LocalLogger.Add($"ERROR on attempt #{tryCount}, will retry: {exception}");
                            if (exception is ClientException { HttpStatusCode: >= 500 } ||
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
                            // Rethrow keeps the original stack for the outer catch, which skips
                            // the unblocking and the timing log below.
                            throw;
                        }
                    }
                }

                // Runs only after the loop ends through a break, which happens both after a full
                // pass and after a failed connection check.
                FileUnblocker.UnblockPath(UpdaterSettings.CurDir);
                log.Add("Unblock files");
                LocalLogger.Add("Files unblocked");
                log.Save();
                LocalLogger.Add("=== Check and update finished successfully ===");
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"FATAL ERROR in update process: {exception}");
                TryIconChanger.SetBusyIcon();
                if (byClick)
                {
                    if (NetworkErrorUtils.IsNetworkProblem(exception))
                    {
                        await NotificationService.ShowNetworkProblem(exception);
                    }
                    else
                    {
                        await NotificationService.ShowTip(Language.GetItem("h32"),
                            exception.Message, BalloonIcon.Error, exception);
                    }
                }

                ErrorsLogger.AddException(exception);
            }
            finally
            {
                // Runs before the window close and log clearing below.
                if (!quiet)
                    NotificationService.ShowHtmlException();

                // Защита от зависшего прогресса, если обновления/установка не дошли до закрытия окна
                await UiThread.InvokeAsync(() => progressWindow?.Close());

                // Order matters: the errors log is sent before Clear empties it, and the running
                // flag is released last, after all cleanup.
                Cleaner.Clean();
                // Not awaited, so the pass finishes without waiting for the send.
                ErrorsLogger.SendLogAsync();
                ErrorsLogger.Clear();

                UpdaterHelpers.IsUpdatingProcess = false;
                LocalLogger.Add("=== Check and update process finalized ===");
            }
        }

        #region Методы для обновления

        /// <summary>
        /// Yields the core updates, then the plugin updates, then new plugins, all from checkers
        /// sharing the same result message; each timing entry is written only once its checker's
        /// items have been consumed.
        /// </summary>
        private IEnumerable<BaseUpdateItem> CheckUpdates(List<PluginDto>? remoteFunctions, List<ComponentDto>? components, TimeLogger log)
        {
            var crChecker = new CoreUpdateChecker(components, _updateMessage);
            var puChecker = new PluginsUpdateChecker(remoteFunctions, _updateMessage);
            var npChecker = new NewPluginsChecker(remoteFunctions, _productStorage, _updateMessage);
            foreach (var baseUpdateItem in crChecker.CheckForUpdates())
            {
                yield return baseUpdateItem;
            }
            log.Add("Check core updates");
            LocalLogger.Add("Core updates checked");

            foreach (var baseUpdateItem in puChecker.CheckForUpdates())
            {
                yield return baseUpdateItem;
            }
            log.Add("Check plugins updates");
            LocalLogger.Add("Plugins updates checked");

            foreach (var baseUpdateItem in npChecker.CheckForUpdates())
            {
                yield return baseUpdateItem;
            }
            log.Add("Check new plugins");
            LocalLogger.Add("New plugins checked");
        }

        /// <summary>
        /// Обновляет CUI
        /// </summary>
        /// <param name="pluginInstallItems">Установленные плагины</param>
        /// <param name="dependencyAppsOpen">Открыто ли ПО, от которого зависят обновления</param>
        /// <param name="quiet">Фоновая проверка</param>
        /// <param name="progressWindow">Окно с прогрессом для обновления его текста</param>
        /// <param name="timeLogger">Лог времени</param>
        /// <returns>В том случае, если CUI не обновлялся необходимо вернуть значение True, чтобы вывести информационное сообщение</returns>
        private async Task<bool> UpdateCui(IList<PluginInstallItem> pluginInstallItems, bool dependencyAppsOpen, bool quiet,
            ProgressWindow? progressWindow, TimeLogger timeLogger)
        {
            // В тихом режиме или при включенном признаке стандартной CUI меню пересобирается
            var getStandardCui = quiet || UpdaterSettings.GetStandardCui;
            // Only plugins installed in this pass count; new plugins the user declined or that
            // failed to install do not trigger a rebuild.
            var installedPlugins = pluginInstallItems.Where(p => p.IsInstalled).ToList();
            var hasInstalledPlugins = installedPlugins.Count != 0;
            timeLogger.Add($"    Has installed plugins: {hasInstalledPlugins}");
            timeLogger.Add($"    Always rebuild menu: {getStandardCui} (quiet: {quiet})");

            // One-time: only for this updater version (16.0.0.0).
            // Marks the machine in the registry so the whole menu set is rebuilt once.
            var updateOnSwitchableRelease = false;
            // Runs at most once per machine: the registry marker is written at once, so later
            // passes with this version skip the branch even if the rebuild below fails.
            if (Assembly.GetExecutingAssembly().GetName().Version == Version.Parse("16.0.0.0") &&
                string.IsNullOrEmpty(RegistryUtils.GetValue("SwitchableMenuUpdateOnRelease")))
            {
                updateOnSwitchableRelease = true;
                RegistryUtils.SetValue("SwitchableMenuUpdateOnRelease", "True");
            }

            // Quiet passes always take the rebuild path, since quiet forces getStandardCui to
            // true.
            if (!getStandardCui)
            {
                // full-menu rebuild disabled in settings - forget any pending rebuild
                PendingMenuRebuild.Clear();

                // Пользователю не сообщаем о том, что меню может и не обновиться:
                // надо только узнать: если новые плагины, то вернуть true
                if (hasInstalledPlugins)
                {
                    LocalLogger.Add("New plugins installed, but menu rebuilding is disabled in settings");
                }

                return hasInstalledPlugins;
            }

            // only products of the plugins that were actually installed now
            var installedProducts = installedPlugins.Select(p => p.ProductFor).Distinct().ToList();

            // The one-time release update: the full menu set instead
            IReadOnlyList<ProductFor> triggeredProducts = updateOnSwitchableRelease
                ? PendingMenuRebuild.MenuProducts
                : installedProducts;

            // New products join the pending set
            PendingMenuRebuild.Add(triggeredProducts);
            // Holds groups carried over from earlier failed or postponed rebuilds as well as the
            // new ones. Example: one group left pending from a failed pass plus a new plugin for
            // another group gives two groups to rebuild.
            var pendingProducts = PendingMenuRebuild.Get();

            // Nothing new was installed and nothing is left over, so there is nothing to rebuild.
            if (pendingProducts.Count == 0)
                return false; // menu is already up to date

            // never rebuild the menu while a dependency app is open
            if (dependencyAppsOpen)
            {
                LocalLogger.Add("Menu rebuild postponed until dependency apps close " +
                                $"(pending: {string.Join(", ", pendingProducts)})");
                // Pending groups are kept and a new pass is requested after the apps close; false
                // is returned because the rebuild is deferred, not refused.
                UpdaterHelpers.UpdateAfterClosing = true;
                return false;
            }

            timeLogger.Add("    Menu rebuilding started");
            LocalLogger.Add("Menu rebuilding started (pending: " + string.Join(", ", pendingProducts) + ")");

            if (progressWindow != null)
            {
                // Text is set through the UI thread because the window belongs to it.
                await UiThread.InvokeAsync(() => { progressWindow.TbProgress.Text = Language.GetItem("msg8"); });
            }

            // every product builds independently; pending flag cleared per success
            foreach (var productFor in PendingMenuRebuild.MenuProducts.Where(pendingProducts.Contains))
            {
                // A group with no installation on this machine is dropped from pending for good,
                // since rebuilding could never succeed.
                if (!IsProductFound(productFor))
                {
                    PendingMenuRebuild.Remove(productFor);
                    timeLogger.Add($"    There is no {productFor} programms");
                    LocalLogger.Add($"No {productFor} products - menu rebuild skipped, pending flag removed");
                    continue;
                }

                var success = await MenuUtils.SetStandardMenu(productFor);
                if (success)
                {
                    PendingMenuRebuild.Remove(productFor);
                    _updateMessage.AddMessageAboutRebuildMenu(productFor.ToString());
                    LocalLogger.Add($"{productFor} menu rebuilt");
                }
                else
                {
                    // Keep the flag so a later check retries automatically
                    LocalLogger.Add($"{productFor} menu was not rebuilt, will retry on the next update check");
                    // A user error is added only for groups triggered in this pass; a group left
                    // over from an earlier pass fails with only a log entry, so the user is not
                    // told again.
                    if (updateOnSwitchableRelease || installedProducts.Contains(productFor))
                    {
                        ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    }
                }
            }

            // never show the manual "set standard CUI" prompt anymore
            return false;
        }

        /// <summary>
        /// Is at least one host product of <paramref name="productFor"/> installed on this PC (not "is pending")
        /// </summary>
        /// <param name="productFor">Product group</param>
        /// <returns>True - at least one installation is found by the product storage</returns>
        private bool IsProductFound(ProductFor productFor) => productFor switch
        {
            ProductFor.AutoCAD => _productStorage.Autocad.Count != 0,
            ProductFor.Revit => _productStorage.Revit.Count != 0,
            ProductFor.nanoCAD => _productStorage.Nanocad.Count != 0,
            _ => false
        };

        /// <summary>
        /// Пересоздание addin-файлов Revit для всех установленных диспетчеров
        /// </summary>
        public static void RecreateRevitAddinFiles()
        {
            // The try wraps the whole loop, so an exception for one version stops the pass for the
            // versions after it; the error goes only to the local log.
            try
            {
                foreach (var revitVersion in ProductHelpers.SupportedRevitVersions)
                {
                    var addInFolder = RevitAddinsLocation.GetAddinFolder(revitVersion, false);
                    // Only versions that already have the suite's addin file are rewritten;
                    // versions without it are left alone.
                    if (File.Exists(Path.Combine(addInFolder, "ModPlus.addin")))
                        ProductHelpers.TryAttachModPlusToRevit(addInFolder, revitVersion, true);
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR while recreating Revit addin files: {exception}");
            }
        }

        /// <summary>
        /// Запись необходимых данных для Control Panel
        /// </summary>
        /// <param name="remotePlugins">Плагины с сервера</param>
        public static void UpdateControlPanelData(List<PluginDto>? remotePlugins)
        {
            try
            {
                // Opened writable because values are written; the per-user uninstall key is where
                // Windows lists user-installed programs.
                using var controlPanel = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true);
                if (controlPanel == null)
                {
                    LocalLogger.Add("Control Panel data update skipped: uninstall registry key does not exist in HKCU");
                    return;
                }

                using var modPlus = controlPanel.OpenSubKey("ModPlus", true);
                if (modPlus == null)
                {
                    LocalLogger.Add("Control Panel data update skipped: no 'ModPlus' uninstall record in HKCU");
                    return;
                }

                // Written as a string, since Windows shows DisplayVersion as text in the
                // installed-programs list; the version is derived from the plugin list returned
                // for the server plugins.
                modPlus.SetValue("DisplayVersion", 
                    VersionUtils.GetGeneralVersion(
                        UpdaterHelpers.GetMissedPlugins(
                            remotePlugins).ToList()).ToString(), RegistryValueKind.String);

                // Stored as a DWORD, the kind Windows reads for EstimatedSize.
                modPlus.SetValue("EstimatedSize", VersionUtils.GetSize(), RegistryValueKind.DWord);
            }
            catch (Exception exception)
            {
                // Both loggers receive the error, and the pass continues, because this method
                // catches everything itself.
                LocalLogger.Add($"ERROR while updating Control Panel data: {exception}");
                ErrorsLogger.AddException(exception);
            }
        }

        /// <summary>
        /// Проверка, что новый плагин является переименованным уже установленным плагином
        /// </summary>
        /// <param name="pluginInstallItem">Новый плагин</param>
        /// <returns>Истина - если плагин был переименован</returns>
        public static bool ItPluginRename(PluginInstallItem pluginInstallItem)
        {
            // Each check pairs a new plugin name with the folder of its earlier name under a
            // product-group folder in Functions; if that old folder exists, the new plugin counts
            // as a rename. Any name not listed returns false.
            if (pluginInstallItem.Name == "mprViewIn3D" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "ostViewIn3D")))
                return true;

            
            if (pluginInstallItem.Name == "mprRebarSolidAndVisible" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mmRebarSolidAndVisible")))
                return true;

            if (pluginInstallItem.Name == "mprScheduleLookup" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "whshScheduleLookup")))
                return true;

            if (pluginInstallItem.Name == "mprNumbering" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mmOrderMarking")))
                return true;

            if (pluginInstallItem.Name == "mprRenameInFamily" &&
                Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "zfiFamilyRenameTool")))
                return true;

            return false;
        }

        #endregion

        /// <summary>
        /// Secondary diagnostic log with per-step timing, written to UpdateTime.log
        /// </summary>
        private class TimeLogger
        {
            /// <summary>
            /// Started at construction, so every entry carries the total time since the pass began,
            /// not the length of its own step.
            /// </summary>
            private readonly Stopwatch _timer = Stopwatch.StartNew();
            private readonly StringBuilder _log = new StringBuilder();

            public void Add(string message)
            {
                // Example entry: "Download updates: 00:00:12.3456789" means twelve seconds after
                // the pass started.
                _log.AppendLine($"{message}: {_timer.Elapsed}");
            }

            public void Save()
            {
                // Directory creation is outside the try, so an error there reaches the caller,
                // while a failed write is ignored.
                var dir = Path.Combine(UpdaterSettings.UserDataDirectory, "_logs");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "AutoUpdater_UpdateTime.log");
                try
                {
                    // Overwrites the file on each save, so it holds only the timings of the latest
                    // successful pass.
                    File.WriteAllText(file, _log.ToString());
                }
                catch (Exception)
                {
                    //ignore
                }
            }
        }
    }
}
