// ReSharper disable UnusedMethodReturnValue.Local
namespace rensaRen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Hardcodet.Wpf.TaskbarNotification;
    using Microsoft.Win32;
    using Microsoft.VisualBasic.FileIO;
    using ModPlus.Models.Common;
    using mp.Core;
    using mp.Core.Relay;
    using mp.Core.TrayIconBuster;
    using rensaRen.Models.PluginManager;
    using rensaRen.TimeCheckers;
    using rensaRen.Utils;
    using mpConfig.Helpers;
    using SupportedProducts.Products;

    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App
    {
        // ReSharper disable once InconsistentNaming
        private readonly List<string> _standardFolders = new List<string> { "Functions", "Data", "Languages", "Extensions" };

        /// <inheritdoc />
        protected override void OnStartup(StartupEventArgs e)
        {
            // Every startup step runs inside this one try. An exception that no inner handler
            // catches ends up here: it is logged, shown in a message box and recorded. The
            // remaining steps are then skipped, including the tray icon and all background
            // checkers.
            try
            {
                // The version is read from the executing assembly's metadata, so the log shows
                // which build started.
                LocalLogger.Add($"[APP] Updater starting (version {Assembly.GetExecutingAssembly().GetName().Version})");

                CoreLibraryInfo.WriteToLog();

                // Startup stops when the executable's folder path contains "Rar$EX", which the
                // message treats as the archiver's temporary folder. This check runs before any
                // migration touches the registry or the disk.
                if (new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName
                    .Contains("Rar$EX"))
                {
                    LocalLogger.Add("[APP] Started from archiver temp folder - aborting");
                    // The message names a folder under the roaming ApplicationData path as the
                    // place to unpack the archive.
                    MessageBox.Show(
                        "Running the application from the archiver's temporary folder is not allowed! " +
                        $"Please unpack the contents of the archive into the \"" +
                        $"{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModPlus")}" +
                        "\" folder",
                        "ModPlus updater",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    // Environment.Exit ends the process at once, without the WPF shutdown
                    // sequence, so nothing below runs.
                    Environment.Exit(0);
                }

                // A stored "true" marks a restart after an update. A missing or unparseable value
                // counts as false.
                if (bool.TryParse(RegistryUtils.GetValue("IsRestarting"), out var isRestarting)
                    && isRestarting)
                {
                    LocalLogger.Add("[APP] Restarting after update, waiting 3s");
                    // The flag is reset before the pause, so the wait happens only on the first
                    // start after each update.
                    RegistryUtils.SetValue("IsRestarting", "false");
                    // The 3 second pause comes before the duplicate check below, so an instance
                    // that is still closing has time to leave the process list instead of making
                    // this one exit.
                    Thread.Sleep(3000);
                }

                // Only processes in the same session count, so each signed-in user can run one
                // instance of their own.
                if (HasSameProcess())
                {
                    LocalLogger.Add("[APP] Another instance is already running - exiting");
                    Environment.Exit(0);
                }

                // The old data folder is moved first, because every later step reads or writes
                // paths under the data directory.
                RenameAppDataDirectory();

                RegistryMoveHelper.Move();

                // The token source is created before any background work starts. The startup
                // update check waits on its token, and OnExit cancels it.
                UpdaterHelpers.CancellationTokenSource = new CancellationTokenSource();

                // On failure, Shutdown is requested; the return is needed because Shutdown does
                // not stop the current method.
                if (!Language.Initialize())
                {
                    LocalLogger.Add("[APP] Language initialization failed - shutting down");
                    Current.Shutdown();
                    return;
                }

                // The cache is started with a 5 minute interval and is disposed in OnExit.
                PluginFileCache.Instance.Start(TimeSpan.FromMinutes(5));

                Language.SetLanguageProvider(Current.Resources);

                // Проверка прав доступа к папке ModPlus для группы Все
                UpdaterHelpers.CheckAccessToModPlusFolder();

                // Выгрузка библиотеки из ресурсов приложения для работы с Json
                var jsonDll = Path.Combine(UpdaterSettings.CurDir, "ModPlus.Newtonsoft.Json.dll");
                // The Json library is loaded from the data directory by path. If the file is
                // missing, LoadFrom throws and the outer catch ends startup.
                Assembly.LoadFrom(jsonDll);

                // Удаляем, если найдена Hardcodet.Wpf.TaskbarNotification.dll
                var hWpfTaskBarNotificationDll = Path.Combine(UpdaterSettings.CurDir, "Hardcodet.Wpf.TaskbarNotification.dll");
                // The copy of the tray icon library in the data directory is removed with retries.
                // Unauthorized access does not throw here, so a locked or protected file does not
                // stop startup.
                if (File.Exists(hWpfTaskBarNotificationDll))
                    FileUtil.DeleteFileWithRetry(hWpfTaskBarNotificationDll, 5, 100, throwOnFailure: false);

                // Перенос данных из mpcf в реестр
                ConfigFileToRegistry();

                // DWG BASE
                MoveDwgBase();

                // The configuration, DwgBase and uninstall record migrations all run before
                // settings are loaded and startup registration is done.
                MoveUninstallRecordInRegistry();

                // ReSharper disable once RedundantBaseQualifier
                base.OnStartup(e);

                // Загрузка конфигурации и проверка на допустимость обновления
                UpdaterSettings.LoadSettings();

                // Автозапуск - создание задачи или ключа в реестре
                UpdaterHelpers.RegisterInStartup(true);

                // Создание папок в %AppData%\ModPlus, если не существуют
                foreach (var folder in _standardFolders)
                    UpdaterSettings.EnsureDirectory(Path.Combine(UpdaterSettings.CurDir, folder));

                // Перед открытием ToolBar'a проверяем наличие ресурса
                if (!(TryFindResource("NotifyIcon") is TaskbarIcon notifyIcon))
                {
                    // Without the TaskbarIcon resource there is no tray UI. The return is needed
                    // because Shutdown does not stop the current method.
                    LocalLogger.Add("[APP] FATAL: NotifyIcon resource is not available - shutting down");
                    Current.Shutdown();
                    return;
                }

                // View model ToolBar'а
                IconViewModel = new NotifyIconViewModel(notifyIcon);
                // Binding the icon to the view model connects its menu and commands. The same
                // instance is kept in the static IconViewModel property, and OnExit disposes it.
                notifyIcon.DataContext = IconViewModel;

                // Running helper processes in this session are killed before their files are
                // deleted, because the file of a running executable cannot be deleted.
                UpdaterHelpers.KillProcessesInCurrentSession("updHelper");

                // Удаление файлов от updHelper
                var updHelper = Path.Combine(UpdaterSettings.CurDir, "updHelper.exe");
                var updHelperConfig = Path.Combine(UpdaterSettings.CurDir, "updHelper.exe.config");
                var updMsg = Path.Combine(UpdaterSettings.CurDir, "updMsg.txt");
                // Any leftover helper file or updMsg.txt means an update has just run. In that
                // case stale tray icons are cleared first, and failures there are ignored so
                // startup goes on.
                if (File.Exists(updHelper) || File.Exists(updHelperConfig) || File.Exists(updMsg))
                {
                    // При обновлении, обновиться могут UpdaterHelper или час
                    // в обоих случаях, рекомендуется сделать сброс призрачных иконок
                    try
                    {
                        TrayIconBuster.RemovePhantomIcons();
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Each helper file is deleted separately, so one that is missing does not stop the
                // other from being removed.
                if (File.Exists(updHelper))
                    FileUtil.DeleteFileWithRetry(updHelper, 5, 100, throwOnFailure: false);
                if (File.Exists(updHelperConfig))
                    FileUtil.DeleteFileWithRetry(updHelperConfig, 5, 100, throwOnFailure: false);

                // updMsg.txt is the signal to show the localized "msg2" tip, unless quiet mode is
                // on. The file is deleted afterwards, so the tip appears only once per update.
                if (File.Exists(updMsg))
                {
                    if (!UpdaterSettings.QuietMode)
                        NotificationService.ShowTip("ModPlus", Language.GetItem("msg2"), BalloonIcon.Info);
                    FileUtil.DeleteFileWithRetry(updMsg, 5, 100, throwOnFailure: false);
                }

                // Running mpConfig processes in this session are closed before the configuration
                // steps that follow.
                UpdaterHelpers.KillProcessesInCurrentSession("mpConfig");

                // SupportProductInteraction gets its directory, exception handlers and localized
                // error texts before the connector is extracted. The texts come from Language, so
                // this block must come after language initialization.
                SupportProductInteraction.ExtensionsDirectory = UpdaterSettings.ExtensionsDirectory;
                SupportProductInteraction.ShowExceptionAction = exception => ErrorsLogger.AddException(exception);
                // This handler discards exceptions without logging them.
                SupportProductInteraction.ShowExceptionActionWithoutLog = exception => { };
                SupportProductInteraction.RengaConnectionApplicationNotFound = Language.GetItem("errNoRengaConnector");
                SupportProductInteraction.RengaConnectionModPlusModuleNotFound = Language.GetItem("errNoRengaModule");
                SupportProductInteraction.RengaConnectionSdkNotFound = Language.GetItem("errNoRengaSdk");
                ExtractRengaConnector();
                ExtractUserAccountApp();

                // The relay service is given the proxy setup and the log callback. It is the first
                // thing OnExit stops.
                RelayService.Start(Proxy.SetProxy, LocalLogger.Add);

                // Each checker below is started without awaiting it and runs on its own loop.
                // OnStartup therefore finishes right after starting them.
                new RunningDependentAppsChecker().Start();

                // Проверим по таймеру
                CheckUpdatesOnStartup();

                // Обновление по времени
                new ByTimeUpdatesChecker().StartLoop();

                new NewsChecker().StartLoopAsync();

                // The extension file checker starts only when the earlier folder access check
                // found access.
                if (UpdaterHelpers.HasAccessToModPlusFolder)
                {
                    new ExtFilesChecker().StartLoopAsync();
                }

                new NewProductsChecker().StartLoopAsync();

                new SubscribeChecker().StartLoopAsync();

                new SettingsChecker().StartLoopAsync();

                new UpdateAfterClosingChecker().StartLoop();

                CurrentGeneralVersionWatcher.StartWatch();

                // Статистика по запуску утилиты
                Statistic.SendUpdaterStarting();
                
                // Reaching this line means every step above ran without an exception reaching the
                // outer catch.
                LocalLogger.Add("[APP] Startup completed, background checkers are running");
            }
            catch (Exception exception)
            {
                // The full exception text, including inner exceptions and the stack trace, goes to
                // the local log before the user sees the message.
                LocalLogger.Add($"[APP] FATAL ERROR during startup: {exception}");
                // ReSharper disable once LocalizableElement
                MessageBox.Show("Error loading AutoUpdate Module: " + Environment.NewLine + exception.Message +
                                Environment.NewLine + exception.StackTrace);
                ErrorsLogger.AddException(exception);
            }
        }

        /// <inheritdoc />
        protected override void OnExit(ExitEventArgs e)
        {
            // Shutdown order: stop the relay, cancel pending work, save settings, then release the
            // watcher, the cache and the tray icon.
            LocalLogger.Add("[APP] Application exiting");

            RelayService.Stop();
            
            // Cancel(false) runs every registered callback before throwing any errors. The null
            // check covers the case where startup failed before the source was created.
            UpdaterHelpers.CancellationTokenSource?.Cancel(false);
            UpdaterSettings.SaveSettings();
            CurrentGeneralVersionWatcher.StopWatch();
            PluginFileCache.Instance.Dispose();
            IconViewModel?.Dispose();

            // ReSharper disable once RedundantBaseQualifier
            base.OnExit(e);

            LocalLogger.Add("[APP] Application exited, terminating process");
            // Environment.Exit ends the process even if background threads started by the checkers
            // are still running.
            Environment.Exit(0);
        }

        /// <summary>
        /// Exctracting app from resources
        /// </summary>
        public static void ExtractUserAccountApp()
        {
            // extracting User Account app in %appdata%\ModPlus
            try
            {
                // Both files are overwritten on every start from embedded resources. If the first
                // write fails, the second is skipped, and the error is only logged.
                File.WriteAllBytes(
                    Path.Combine(UpdaterSettings.CurDir, "ModPlus User Account.exe"), EmbeddedApps.UserAccountExe);
                File.WriteAllBytes(
                    Path.Combine(UpdaterSettings.CurDir, "ModPlus User Account.exe.config"), EmbeddedApps.UserAccountConfig);
            }
            catch
            {
                LocalLogger.Add("[APP] ERROR extracting User Account app");
            }
        }

        /// <summary>View model для работы в трее</summary>
        public static NotifyIconViewModel IconViewModel { get; private set; }

        /// <summary>
        /// Counts processes named rensaRen in the current session. The count includes this
        /// process, so more than one means a second instance. Example: the same user running two
        /// copies gives 2, and the newer copy exits. Two different users running one copy each see
        /// 1 apiece, and both keep running.
        /// </summary>
        private bool HasSameProcess()
        {
            var currentSessionId = Process.GetCurrentProcess().SessionId;
            // ReSharper disable once RedundantAssignment
            return Process.GetProcessesByName("rensaRen").Count(p => p.SessionId == currentSessionId) > 1;
        }

        /// <summary>
        /// Проверка обновлений с учетом отложенного запуска
        /// </summary>
        private static async void CheckUpdatesOnStartup()
        {
            // The method is async void, so OnStartup goes on at the first await. All exceptions
            // are caught inside the lambda, so none escape to the caller.
            await Task.Run(async () =>
            {
                try
                {
                    // ReSharper disable once InlineTemporaryVariable
                    // ReSharper disable once RedundantAssignment
                    var immediatelyRun = true;
                    // CreateSubKey opens the key, or creates it if it is missing.
                    using (var updaterSubKey = Registry.CurrentUser.CreateSubKey("Software\\ModPlus\\AutoUpdater"))
                    {
                        // A missing value defaults to "False". A value stored with a non-string
                        // registry type turns into null through the "as string" cast, so it also
                        // takes the delayed path.
                        if (bool.TryParse(updaterSubKey?.GetValue("ImmediatelyRunCheck", "False") as string, out var imr) &&
                            imr)
                        {
                            // The flag is cleared as it is used, so only the next start skips the
                            // delay. Later starts wait again.
                            updaterSubKey?.SetValue("ImmediatelyRunCheck", "False");
                            immediatelyRun = false;
                        }
                    }

                    if (immediatelyRun)
                    {
                        LocalLogger.Add("[APP] Startup update check scheduled (after delay)");
                        // The 60 second wait uses the shared token. Cancelling it in OnExit throws
                        // OperationCanceledException, which is handled below without an error
                        // entry.
                        await Task.Delay(60000, UpdaterHelpers.CancellationTokenSource.Token);
                    }
                    else
                    {
                        LocalLogger.Add("[APP] Startup update check scheduled (immediate, ImmediatelyRunCheck flag)");
                    }

                    LocalLogger.Add("[APP] Triggering startup update check");
                    Updater.RunInBackground(false, "APP", default);
                }
                catch (OperationCanceledException)
                {
                    LocalLogger.Add("[APP] Startup update check cancelled (application exiting)");
                    // ignore
                }
                catch (Exception exception)
                {
                    // Any other failure is written to both the local log and the error log.
                    LocalLogger.Add($"[APP] ERROR in startup update check: {exception}");
                    ErrorsLogger.AddException(exception);
                }
            });
        }

        /// <summary>
        /// Копирование значений из файла конфигурации в реестр
        /// </summary>
        private static void ConfigFileToRegistry()
        {
            // The legacy XML file is read into memory, migrated sections are removed from it, and
            // the file is rewritten. The next start then finds nothing left to move. The read
            // stream is closed before FileMode.Create truncates the file for writing.
            try
            {
                var configFilePath = Path.Combine(UpdaterSettings.UserDataDirectory, "mpConfig.mpcf");
                if (File.Exists(configFilePath))
                {
                    XElement configFileXel;
                    using (var fs = new FileStream(configFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        configFileXel = XElement.Load(fs);
                    // The transfer has its own catch, so the file is saved even after a partial
                    // failure. Sections removed before the error stay removed, and later sections
                    // stay in the file.
                    TransferDataFromFileToRegistry(ref configFileXel);
                    using (var fs = new FileStream(configFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        configFileXel.Save(fs);
                }
            }
            catch
            {
                LocalLogger.Add("[APP] ERROR migrating config file to registry");
            }
        }

        /// <summary>
        /// Works through three sections: User, Config/Functions and Settings/MainSet. Each present
        /// section is copied to the registry and then removed from the XML.
        /// </summary>
        private static void TransferDataFromFileToRegistry(ref XElement configFileXel)
        {
            try
            {
                var elUser = configFileXel.Element("User");
                if (elUser != null)
                {
                    // value names
                    var names = new[] { "UserAuthToken", "UserInfoHash", "email" };
                    // These user values are copied as strings, and only when the attribute exists.
                    foreach (var name in names)
                    {
                        var attr = elUser.Attribute(name);
                        if (attr != null)
                        {
                            RegistryUtils.SetValue(name, attr.Value);
                        }
                    }

                    var uidAttr = elUser.Attribute("UserId");
                    // UserId is written as an integer only if it parses. A value that does not
                    // parse is dropped, because the User element is removed anyway.
                    if (uidAttr != null && int.TryParse(uidAttr.Value, out var uid))
                        RegistryUtils.SetValue("UserId", uid);

                    elUser.Remove();
                }

                var elConfig = configFileXel.Element("Config");
                if (elConfig != null)
                {
                    var elFunctions = elConfig.Element("Functions");
                    if (elFunctions != null)
                    {
                        foreach (var xElement in elFunctions.Elements("function"))
                        {
                            // OnOff and CanAddToRibbon default to true when they are missing or
                            // unparseable. For example, "false" gives false, while an absent
                            // attribute or "abc" gives true.
                            new Plugin(
                                    xElement.Attribute("Name")?.Value,
                                    xElement.Attribute("AvailProductExternalVersion")?.Value,
                                    !bool.TryParse(xElement.Attribute("OnOff")?.Value, out var boolEl) || boolEl,
                                    !bool.TryParse(xElement.Attribute("CanAddToRibbon")?.Value, out boolEl) || boolEl)
                                .SavePluginData(true, true);
                        }
                    }

                    // The whole Config element is removed, including any children other than
                    // Functions.
                    elConfig.Remove();
                }

                // Only MainSet is removed. The Settings element and any other children it has
                // remain in the file.
                var elSettingsMainSet = configFileXel.Element("Settings")?.Element("MainSet");
                if (elSettingsMainSet != null)
                {
                    var names = new []
                    {
                        "CurrentLanguage", "PluginStyle", "NewsItemNotificationStateIds", "IsLocalLicenseServerEnable", "IsWebLicenseServerEnable",
                        "WebLicenseServerGuid", "WebLicenseServerUserEmail", "LocalLicenseServerIpAddress", "LocalLicenseServerPort",
                        "LocalLicenseServerPort", "DrawingsAlone", "DrawingsCollapseTo", "DrawingsWinLeft", "DrawingsWinTop", "FloatingMenuLeft",
                        "FloatingMenuTop", "FloatMenu", "FloatMenuCollapseTo", "Palette", "PaletteDrawings", "PaletteFunctions", "Ribbon", "Separator",
                        "ChkDrwsOnMnu", "ChkQuietLoading", "nanoCADQuietLoading", "nanoCADPalette", "nanoCADPluginsInPalette", "nanoCADDrawingsInPalette",
                        "nanoCADFloatMenu", "nanoCADFloatMenuCollapseTo", "nanoCADDrawingsInFloatMenu", "nanoCADDrawingsFloatMenu", "nanoCADDrawingsFloatMenuCollapseTo"
                    };

                    // Each listed attribute that exists is copied as a string. Names without an
                    // attribute are skipped.
                    foreach (var name in names)
                    {
                        var attr = elSettingsMainSet.Attribute(name);
                        if (attr != null)
                        {
                            RegistryUtils.SetValue(name, attr.Value);
                        }
                    }
                    
                    elSettingsMainSet.Remove();
                }
            }
            catch (Exception exception)
            {
                // The error is shown and the method returns normally, so the caller still rewrites
                // the file.
                LocalLogger.Add($"[APP] ERROR transferring data from file to registry: {exception}");
                // ReSharper disable once LocalizableElement
                MessageBox.Show("Error Transfer Data From File To Registry: " + Environment.NewLine + exception.Message +
                                Environment.NewLine + exception.StackTrace);
            }
        }

        /// <summary>
        /// Перемещение папки DwgBase из папки с установленной программой в AppData
        /// См. #DWGBASE_LOCATION_OLD
        /// </summary>
        private static void MoveDwgBase()
        {
            // #DWGBASE_LOCATION
            var folder = Path.Combine(UpdaterSettings.CurDir, "Data", "DwgBase");
            // The move happens only while the old Data\DwgBase folder exists. Because the move
            // removes that folder, the migration runs once.
            if (Directory.Exists(folder))
            {
                try
                {
                    var path = UpdaterSettings.DwgBaseDirectory;
                    // Any existing target folder is deleted with all its contents first, so the
                    // moved folder fully replaces it.
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }

                    FileSystem.MoveDirectory(folder, path);
                }
                catch (Exception exception)
                {
                    // Failures are logged and recorded, and startup continues.
                    LocalLogger.Add($"[APP] ERROR moving DwgBase directory: {exception}");
                    ErrorsLogger.AddException(exception);
                }
            }
        }

        /// <summary>
        /// Copies the uninstall record from the machine-wide key to the per-user key, then tries to
        /// remove the old values and the old key.
        /// </summary>
        private static void MoveUninstallRecordInRegistry()
        {
            // #54
            // earlier it was HKLM -- now HKCU
            try
            {
                // OpenSubKey returns null when the old key is absent. In that case nothing is
                // copied.
                var oldKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ModPlus for AutoCAD and Revit");
                using var currentKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ModPlus");
                if (oldKey != null && currentKey != null)
                {
                    using (oldKey)
                        using (currentKey)
                        {
                            // copy values
                            foreach (var valueName in oldKey.GetValueNames())
                            {
                                // Values that already exist in the per-user key are kept. For
                                // example, if both keys hold DisplayName, the per-user value stays
                                // and only values missing there are copied.
                                if (currentKey.GetValue(valueName) == null)
                                {
                                    currentKey.SetValue(valueName, oldKey.GetValue(valueName));
                                }

                                // Each old value is deleted after its copy step. A failed delete
                                // is ignored, so the copy loop still finishes.
                                try
                                {
                                    oldKey.DeleteValue(valueName);
                                }
                                catch
                                {
                                }
                            }

                            try
                            {
                                // The false argument means a missing key does not throw. Any other
                                // failure is ignored.
                                Registry.LocalMachine.DeleteSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ModPlus for AutoCAD and Revit", false);
                            }
                            catch
                            {
                            }
                        }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[APP] ERROR moving uninstall record in registry: {exception}");
                // Unlike the other migrations, a failure here shows the full exception text to the
                // user.
                MessageBox.Show(
                    exception.ToString(),
                    "ModPlus Updater", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Moves every file from the old AppData folder into the new one, keeping relative paths,
        /// then deletes the old subfolders.
        /// </summary>
        private void RenameAppDataDirectory()
        {
            try
            {
                var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var oldFolder = Path.Combine(appDataFolder, "ModPlus");
                var newFolder = Path.Combine(appDataFolder, "ModPlus Data");
                // The old folder counts as application data only if it holds the icon file or a
                // UserData folder. This keeps an unrelated folder with the same name from being
                // moved.
                if (Directory.Exists(oldFolder)
                    && (File.Exists(Path.Combine(oldFolder, "ModPlus.ico"))
                        || Directory.Exists(Path.Combine(oldFolder, "UserData"))))
                {
                    Directory.CreateDirectory(newFolder);
                    // The directory tree is recreated first, because File.Move needs each
                    // destination folder to exist.
                    CreateSubDirectories(oldFolder, newFolder);
                    foreach (var file in Directory.GetFiles(oldFolder, "*", System.IO.SearchOption.AllDirectories))
                    {
                        // Builds the destination by swapping the folder prefix. For example,
                        // oldFolder\UserData\a.xml becomes newFolder\UserData\a.xml.
                        var newFileName = file.Replace(oldFolder, newFolder);
                        // Attributes are reset to Normal before the move.
                        File.SetAttributes(file, FileAttributes.Normal);
                        // File.Move throws if the destination already exists. The outer catch then
                        // stops the migration, and the remaining files stay in the old folder.
                        File.Move(file, newFileName);
                    }

                    var icoFile = Path.Combine(newFolder, "ModPlus.ico");
                    if (File.Exists(icoFile))
                    {
                        // The uninstall entry's DisplayIcon is pointed at the moved icon file.
                        using (var uninstallString = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ModPlus"))
                        {
                            uninstallString?.SetValue("DisplayIcon", icoFile);
                        }
                    }

                    // Only top-level subfolders are deleted, each recursively, and a failed delete
                    // is ignored. The old root folder itself is left in place.
                    foreach (var dir in Directory.GetDirectories(oldFolder, "*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
                LocalLogger.Add("[APP] ERROR renaming AppData directory");
                // ignore
            }
        }

        /// <summary>
        /// Recreates the folder structure depth-first, one level per call. No files are copied.
        /// </summary>
        private void CreateSubDirectories(string fromDirectory, string destDirectory)
        {
            foreach (var dir in Directory.GetDirectories(fromDirectory, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                var dirName = Path.GetFileName(dir);
                var newDir = Path.Combine(destDirectory, dirName);
                Directory.CreateDirectory(newDir);
                CreateSubDirectories(dir, newDir);
            }
        }

        private static void ExtractRengaConnector()
        {
            // extracting Renga connector in %appdata%\ModPlus
            try
            {
                // Both connector files are overwritten on every start from embedded resources. If
                // the first write fails, the second is skipped, and the error is only logged.
                File.WriteAllBytes(
                    Path.Combine(UpdaterSettings.CurDir, "ModPlus-Renga Connector.exe"), EmbeddedApps.RengaConnectorExe);
                File.WriteAllBytes(
                    Path.Combine(UpdaterSettings.CurDir, "ModPlus-Renga Connector.exe.config"), EmbeddedApps.RengaConnectorConfig);
            }
            catch
            {
                LocalLogger.Add("[APP] ERROR extracting Renga connector");
            }
        }
    }
}
