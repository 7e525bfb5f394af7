/*
 * Holds the updater's settings and working folders as static, process-wide state. Folder
 * properties rebuild their path on each read and try to create the folder through EnsureDirectory,
 * which logs and swallows failures, so a returned path may not exist. The temporary folder moves
 * from the system temp path to a per-user local folder once the first proves unusable.
 * LoadSettings fills the options from the organization file when it has an AutoUpdater section,
 * otherwise from the user's registry, and falls back to defaults on failure. SaveSettings writes
 * them back only after a load and never in organization mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModPlus.Helpers;
using rensaRen.UI.Settings;
using rensaRen.Utils;
using rensaRen.Web.Dto;
using Microsoft.Win32;

namespace rensaRen
{
    public static class UpdaterSettings
    {
        /// <summary>
        /// Default level, an index into UpdateCheckIntervals: 3 selects the four-hour entry.
        /// </summary>
        public const int DefaultUpdateCheckTime = 3;

        /// <summary>
        /// The one open settings window, or null; ShowSettings reuses it and its Closed handler
        /// clears it.
        /// </summary>
        private static SettingsWindow _settingsWindow;
        /// <summary>
        /// Backing level for UpdateCheckTime. The setter keeps it inside the array's bounds, so
        /// UpdateCheckInterval can index the array without checking.
        /// </summary>
        private static int _updateCheckTime = DefaultUpdateCheckTime;
        private static bool _quietMode;
        /// <summary>
        /// Set at the start of LoadSettings, even if loading then fails. SaveSettings refuses to
        /// write before this is set, so defaults cannot overwrite stored values when startup stops
        /// before a load.
        /// </summary>
        private static bool _settingsLoaded;
        /// <summary>
        /// Levels 0..4 map to these intervals in order. Count is the exclusive upper bound that
        /// UpdateCheckTime enforces.
        /// </summary>
        public static readonly IReadOnlyList<TimeSpan> UpdateCheckIntervals = new[]
        {
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(8)
        };

        public static string AppDataDirectory
        {
            get
            {
                string appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string customDir = Path.Combine(appdataPath, "ModPlus");
                // An existing roaming ModPlus folder is used only if it holds the icon file or a
                // UserData subfolder; an empty or unrelated folder of that name is skipped.
                if (Directory.Exists(customDir))
                {
                    if (File.Exists(Path.Combine(customDir, "ModPlus.ico")) ||
                        Directory.Exists(Path.Combine(customDir, "UserData")))
                    {
                        // This branch returns without calling EnsureDirectory, since the folder is
                        // already known to exist.
                        return customDir;
                    }
                }

                // The fallback folder is created or confirmed on every read of this property.
                return EnsureDirectory(Path.Combine(appdataPath, "ModPlus Data"));
            }
        }

        /// <summary>
        /// Base directory for installation
        /// </summary>
        public static string InstallationDirectory
        {
            // Nested under TemporaryDirectory, so it follows that property's switch to the local
            // fallback.
            get { return EnsureDirectory(Path.Combine(TemporaryDirectory, "InstallationFiles")); }
        }

        /// <summary>
        /// Base directory storing user specific data
        /// </summary>
        public static string UserDataDirectory
        {
            // Sits under whichever AppData folder AppDataDirectory picked; created on each read.
            get { return EnsureDirectory(Path.Combine(AppDataDirectory, "UserData")); }
        }

        /// <summary>
        /// Папка с kb-файлами
        /// </summary>
        public static string DwgBaseDirectory
        {
            get { return EnsureDirectory(Path.Combine(AppDataDirectory, "DwgBase")); }
        }

        /// <summary>
        /// Рабочая временная папка.
        /// Предпочитается системная временная папка @TMP.
        /// </summary>
        public static string TemporaryDirectory
        {
            get
            {
                // системная временная папка
                if (!_systemTemporaryDirectoryUnusable)
                {
                    // A null path or a failed create marks the system folder unusable below.
                    var systemTmp = TryGetSystemTemporaryDirectory();
                    if (systemTmp != null && TryCreateDirectory(systemTmp))
                    {
                        return systemTmp;
                    }
                    // Once set, the flag stays for the life of the process, so later reads go
                    // straight to the fallback without retrying or logging again.
                    _systemTemporaryDirectoryUnusable = true;
                    LocalLogger.Add(
                        $"[SETTINGS] System temporary folder is unusable, falling back to %LocalAppData%\\ModPlus\\Temp");
                }

                // Fallback: в постоянном каталоге пользователя.
                var fallback = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ModPlus", "Temp");
                // The fallback can also fail to create; EnsureDirectory logs that and still
                // returns the path.
                return EnsureDirectory(fallback);
            }
        }

        /// <summary>
        /// Current directory
        /// </summary>
        public static string CurDir => AssemblyDirectory;

        /// <summary>
        /// Extensions directory
        /// </summary>
        public static string ExtensionsDirectory => EnsureDirectory(Path.Combine(CurDir, "Extensions"));

        public static string CurrentGeneralVersion { get; set; }

        public static Exception CurrentGeneralVersionCalculateException { get; set; }

        public static List<PluginDto> RemotePlugins { get; set; }

        /// <summary>Check updates interval (уровень 0..4 ~ 30 мин..8 ч).</summary>
        public static int UpdateCheckTime
        {
            get => _updateCheckTime;
            set
            {
                // Accepts only valid indexes into UpdateCheckIntervals. For example, 2 selects two
                // hours, while 120 is out of range, gets logged and becomes 3.
                if (value >= 0 && value < UpdateCheckIntervals.Count)
                {
                    _updateCheckTime = value;
                }
                else
                {
                    // Планка защиты от опечатки: значения "минуты вместо уровня"
                    // (например 30/120/480) не должны превращаться в проверку каждые часы.
                    LocalLogger.Add($"[SETTINGS] UpdateCheckTime = {value} вне диапазона 0..{UpdateCheckIntervals.Count - 1}, " +
                                    $"применено значение по умолчанию {DefaultUpdateCheckTime}. " +
                                    $"IsUsedOrganizationOverrides = {IsUsedOrganizationOverrides}");
                    _updateCheckTime = DefaultUpdateCheckTime;
                }
            }
        }

        /// <summary>Интервал проверки обновлений, отвечающий сохраненному уровню.</summary>
        public static TimeSpan UpdateCheckInterval => UpdateCheckIntervals[_updateCheckTime];

        /// <summary>
        /// Install standard CUI files
        /// </summary>
        public static bool GetStandardCui { get; set; }

        /// <summary>
        /// Show progress dialog
        /// </summary>
        public static bool ShowProgressDialog { get; set; }

        /// <summary>
        /// Do not show notifications for unimportant updates
        /// </summary>
        public static bool NotShowNotificationsForUnimportantUpdates { get; set; }

        /// <summary>
        /// Show message about html request exception. Only for organization mode
        /// </summary>
        public static bool ShowHtmlExceptionMessage { get; set; }

        /// <summary>
        /// Automatically install new plugins
        /// </summary>
        public static bool AutoInstallNewPlugins { get; set; }

        /// <summary>
        /// Show result dialog
        /// </summary>
        public static bool ShowResultDialog { get; set; }

        /// <summary>
        /// Show news
        /// </summary>
        public static bool ShowNews { get; set; }

        /// <summary>
        /// Тихий режим: фоновые проверки не показывают окон и уведомлений
        /// </summary>
        public static bool QuietMode
        {
            get => _quietMode;
            set
            {
                // Assigning the same value returns early, so the event fires only on a real
                // change. LoadSettings assigns through here and can raise it.
                if (_quietMode == value)
                    return;
                _quietMode = value;
                // The sender is null because both the property and the event are static.
                QuietModeChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Тихий режим изменен
        /// </summary>
        public static event EventHandler QuietModeChanged;

        /// <summary>
        /// Тихий ли проход обновления: начатый пользователем проход тихим не бывает
        /// </summary>
        /// <param name="byClick">Проверка начата пользователем</param>
        public static bool IsQuietFor(bool byClick) => !byClick && QuietMode;

        /// <summary>
        /// Assembly directory
        /// </summary>
        public static string AssemblyDirectory => Path.GetDirectoryName(typeof(UpdaterSettings).Assembly.Location);

        /// <summary>
        /// Идентификаторы элементов с новостью, о которых оповещен пользователь
        /// </summary>
        public static List<int> NewsItemNotificationStateIds
        {
            get
            {
                // Stored as one comma-separated string; for example "5, 7,x" reads back as [5, 7]
                // because entries are trimmed and unparsable ones skipped.
                string val = RegistryUtils.GetValue("NewsItemNotificationStateIds");
                // A missing or empty value yields [-1] instead of an empty list.
                if (string.IsNullOrEmpty(val))
                    return new List<int> { -1 };

                var list = new List<int>();
                foreach (string s in val.Split(','))
                {
                    if (int.TryParse(s.Trim(), out int i))
                        list.Add(i);
                }

                // If no entry parsed, [-1] is returned as well, so the getter never returns an
                // empty list.
                if (list.Any())
                    return list;
                return new List<int> { -1 };
            }
            set
            {
                // Joins the ids with bare commas, the same form the getter splits.
                RegistryUtils.SetValue("NewsItemNotificationStateIds", string.Join(",", value));
            }
        }

        /// <summary>
        /// Mark for using the organization override file
        /// </summary>
        public static bool IsUsedOrganizationOverrides { get; private set; }

        /// <summary>
        /// Loading settings
        /// </summary>
        public static void LoadSettings()
        {
            // Set before anything is read, so SaveSettings is unlocked even when loading ends in
            // the defaults below.
            _settingsLoaded = true;
            try
            {
                // QuietMode always comes from the registry, whatever the organization file says. A
                // missing key or value, or unparsable text, gives false.
                QuietMode = bool.TryParse(
                    Registry.GetValue(@"HKEY_CURRENT_USER\Software\ModPlus\AutoUpdater", "QuietMode", null)?.ToString(), out bool quiet) && quiet;

                // Организационный файл имеет приоритетное значение.
                IsUsedOrganizationOverrides = OrganizationConfigFile.SectionExist("AutoUpdater");

                // A successful load returns here. A false result from either loader falls through
                // to the defaults after the try block.
                if (IsUsedOrganizationOverrides ? LoadSettingsFromOrganizationFile() : LoadSettingsFromRegistry())
                    return;
            }
            catch (Exception e) when (IoErrorUtils.IsFileInUse(e))
            {
                // Занятый IT-файл — временная внешняя причина, а не повод перезаписывать
                // настройки значениями по умолчанию.
                LocalLogger.AddThrottled("load-settings:org-file-in-use",
                    $"[SETTINGS] Organization settings file is in use by another process, settings left unchanged: {e.Message}");
                // Returns without touching any option, so values from an earlier load stay in
                // place.
                return;
            }

            // Only these four options are reset. The others keep their current values, including
            // any that a loader set before it failed.
            UpdateCheckTime = DefaultUpdateCheckTime;
            GetStandardCui = true;
            ShowProgressDialog = true;
            ShowResultDialog = true;
        }

        /// <summary>
        /// Save settings
        /// </summary>
        public static void SaveSettings()
        {
            // В организационном режиме записывать ничего не нужно:
            // настройки принудительно заданы в файле организации.
            // Without a load in this start (the start stopped earlier) the defaults would overwrite the user's settings.
            if (IsUsedOrganizationOverrides || !_settingsLoaded)
                return;

            // CreateSubKey opens the key or creates it, so saving also works when nothing was
            // stored before.
            var baseKey = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus");
            using (baseKey)
            {
                var settingsKey = baseKey?.CreateSubKey("AutoUpdater");
                using (settingsKey)
                {
                    // Seven options are written here. QuietMode is stored by SaveQuietMode, and
                    // ShowNews is not written.
                    settingsKey?.SetValue("UpdateCheckTime", UpdateCheckTime);
                    settingsKey?.SetValue("GetStandardCui", GetStandardCui);
                    settingsKey?.SetValue("ShowProgressDialog", ShowProgressDialog);
                    settingsKey?.SetValue("NotShowNotificationsForUnimportantUpdates", NotShowNotificationsForUnimportantUpdates);
                    settingsKey?.SetValue("ShowHtmlExceptionMessage", ShowHtmlExceptionMessage);
                    settingsKey?.SetValue("AutoInstallNewPlugins", AutoInstallNewPlugins);
                    settingsKey?.SetValue("ShowResultDialog", ShowResultDialog);
                }
            }
        }

        /// <summary>
        /// Save quiet mode beside the other settings
        /// </summary>
        public static void SaveQuietMode()
        {
            // Unlike SaveSettings, this writes even in organization mode and without a prior load.
            using (var settingsKey = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus\AutoUpdater"))
                settingsKey?.SetValue("QuietMode", QuietMode);
        }

        /// <summary>
        /// Полный путь к установочной папке
        /// </summary>
        public static string GetRandomInstallationDirectory()
        {
            // Each call creates a new GUID-named subfolder, so separate installation runs get
            // separate folders.
            return EnsureDirectory(Path.Combine(InstallationDirectory, Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// Проверка доступности рабочих папок
        /// </summary>
        public static bool AreWorkingDirectoriesAvailable()
        {
            // Reading each property also tries to create its folder, so this both creates and
            // checks. It stops at the first folder that is missing.
            return IsDirectoryAvailable(ExtensionsDirectory)
                   && IsDirectoryAvailable(UserDataDirectory)
                   && IsDirectoryAvailable(TemporaryDirectory);
        }

        /// <summary>
        /// Проверка доступности папки
        /// </summary>
        public static bool IsDirectoryAvailable(string directory)
        {
            // Null, empty or whitespace paths count as unavailable without touching the disk.
            return !string.IsNullOrWhiteSpace(directory)
                && Directory.Exists(directory);
        }

        /// <summary>
        /// Returns the path whether or not creation succeeded, so a caller must check existence
        /// itself when it matters.
        /// </summary>
        public static string EnsureDirectory(string path)
        {
            TryCreateDirectory(path);
            return path;
        }

        public static void ShowSettings(int tabIndex = 0)
        {
            // Allows one settings window at a time. A second call only activates the open window
            // and ignores tabIndex.
            if (_settingsWindow == null)
            {
                _settingsWindow = new SettingsWindow(tabIndex)
                {
                    DataContext = new SettingsContext()
                };

                // Clearing the field on close lets the next call build a fresh window.
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;

                _settingsWindow.Show();
            }
            else
                _settingsWindow.Activate();
        }

        private static bool TryCreateDirectory(string path)
        {
            try
            {
                // CreateDirectory also succeeds when the folder already exists, which is why every
                // path read goes through here.
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                // Throttled under a per-path key, so repeated reads of one broken folder do not
                // flood the log.
                LocalLogger.AddThrottled("ensure-directory:" + path,
                    $"[SETTINGS] Directory is not available: {path}: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// @TMP - стандартная рабочая папка для временных файлов перед установкой ModPlus.
        /// </summary>
        /// <returns><see langword="null"/>, если путь к системной временной папке некорректен</returns>
        private static string TryGetSystemTemporaryDirectory()
        {
            try
            {
                // Any exception while resolving the temp path becomes null, which
                // TemporaryDirectory treats as unusable.
                return Path.Combine(Path.GetTempPath(), "ModPlus");
            }
            catch (Exception e)
            {
                LocalLogger.AddThrottled("system-temporary-directory",
                    $"[SETTINGS] System temporary folder path is invalid: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>Системная временная папка непригодна для использования.</summary>
        private static bool _systemTemporaryDirectoryUnusable;

        /// <returns>Return true if section exist</returns>
        private static bool LoadSettingsFromRegistry()
        {
            // Becomes true only if every option below is read without an exception.
            bool exist = false;
            // CreateSubKey creates the key if it is absent, so a first run reads the defaults
            // instead of failing.
            var baseKey = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus");
            if (baseKey == null)
                return false;

            // Besides reading options, this records the current program folder as TopDir, writing
            // only when the stored value differs.
            using (baseKey)
            {
                // Путь к папке программы
                string topDirValue = baseKey.GetValue("TopDir", string.Empty).ToString();
                // Запись производится только при изменении
                if (CurDir != topDirValue)
                    baseKey.SetValue("TopDir", CurDir);

                // The AutoUpdater subkey is also created if absent, and then every GetValue below
                // returns its supplied default.
                var settingsKey = baseKey.CreateSubKey("AutoUpdater");
                if (settingsKey == null)
                    return false;
                using (settingsKey)
                {
                    try
                    {
                        // A missing or unparsable value counts as true: "abc" gives true, and only
                        // text that parses as False gives false.
                        GetStandardCui = !bool.TryParse(settingsKey.GetValue("GetStandardCui", "true").ToString(), out bool bVal) || bVal;
                        ShowProgressDialog = !bool.TryParse(settingsKey.GetValue("ShowProgressDialog", "true").ToString(), out bVal) || bVal;
                        ShowResultDialog = !bool.TryParse(settingsKey.GetValue("ShowResultDialog", "true").ToString(), out bVal) || bVal;
                        // A non-numeric value becomes 3. A numeric value outside 0..4 passes
                        // TryParse and is then corrected by the UpdateCheckTime setter.
                        UpdateCheckTime = int.TryParse(settingsKey.GetValue("UpdateCheckTime", DefaultUpdateCheckTime.ToString()).ToString(), out int iVal) ? iVal : DefaultUpdateCheckTime;
                        NotShowNotificationsForUnimportantUpdates = !bool.TryParse(settingsKey.GetValue("NotShowNotificationsForUnimportantUpdates", "true").ToString(), out bVal) || bVal;
                        ShowHtmlExceptionMessage = !bool.TryParse(settingsKey.GetValue("ShowHtmlExceptionMessage", "true").ToString(), out bVal) || bVal;
                        // This option has the opposite default: only text parsing as True enables
                        // it. TryParse sets bVal to false on failure, so the & gives false.
                        AutoInstallNewPlugins = bool.TryParse(settingsKey.GetValue("AutoInstallNewPlugins", "false").ToString(), out bVal) & bVal;
                        exist = true;
                    }
                    catch (Exception exception)
                    {
                        // After an exception, options read before it keep their new values while
                        // exist stays false, so LoadSettings resets four of them to defaults.
                        ErrorsLogger.AddException(exception);
                    }
                }
            }

            // ShowNews has no registry value and is set true on every registry load, even when
            // reading failed.
            ShowNews = true;
            return exist;
        }

        private static bool LoadSettingsFromOrganizationFile()
        {
            try
            {
                // Each action reads one element under AutoUpdater. A missing element gives null to
                // TryParse, so it gets the same default as in the registry path.
                OrganizationConfigFile.InvokeActions(new List<Action<System.Xml.Linq.XElement>>
                {
                    doc =>
                    {
                        GetStandardCui = !bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("GetStandardCui")?.Value, out bool val) || val;
                    },
                    doc =>
                    {
                        ShowProgressDialog = !bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("ShowProgressDialog")?.Value, out bool val) || val;
                    },
                    doc =>
                    {
                        ShowResultDialog = !bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("ShowResultDialog")?.Value, out bool val) || val;
                    },
                    doc =>
                    {
                        // As in the registry path, a numeric but out-of-range level is corrected
                        // by the setter.
                        UpdateCheckTime = int.TryParse(
                            doc.Element("AutoUpdater")?.Element("UpdateCheckTime")?.Value, out int val) ? val : DefaultUpdateCheckTime;
                    },
                    doc =>
                    {
                        NotShowNotificationsForUnimportantUpdates = !bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("NotShowNotificationsForUnimportantUpdates")?.Value, out bool val) || val;
                    },
                    doc =>
                    {
                        ShowHtmlExceptionMessage = !bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("ShowHtmlExceptionMessage")?.Value, out bool val) || val;
                    },
                    doc =>
                    {
                        AutoInstallNewPlugins = bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("AutoInstallNewPlugins")?.Value, out bool val) & val;
                    },
                    doc =>
                    {
                        // ShowNews can be turned off only through the organization file.
                        ShowNews = !bool.TryParse(
                            doc.Element("AutoUpdater")?.Element("ShowNews")?.Value, out bool val) || val;
                    }
                });
                return true;
            }
            catch (Exception exception) when (!IoErrorUtils.IsFileInUse(exception))
            {
                // In-use errors skip this handler and reach LoadSettings, which leaves settings
                // unchanged. Other errors are logged here, and the false result leads to defaults.
                ErrorsLogger.AddException(exception);
                return false;
            }
        }
    }
}
