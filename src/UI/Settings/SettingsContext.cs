/*
 * Gathers the settings window's pages and passes the updater parameters through to the static
 * UpdaterSettings. Each updater property reads and writes UpdaterSettings directly and keeps no
 * copy, so a value set here is seen at once by all other readers of UpdaterSettings.
 */
using System;
using System.Collections.Generic;

namespace rensaRen.UI.Settings
{
    /// <summary>
    /// Контекст окна настроек: страницы настроек и параметры автообновления
    /// </summary>
    internal class SettingsContext
    {
        /// <summary>
        /// Each page object is created once with the context and cannot be replaced, only changed.
        /// </summary>
        public GeneralSettings General { get; } = new GeneralSettings();

        public NotificationSettings Notifications { get; } = new NotificationSettings();

        public ProxySettings Proxy { get; } = new ProxySettings();

        public LicenseServerSettings LicenseServer { get; } = new LicenseServerSettings();

        /// <summary>
        /// Параметры автообновления заданы файлом организации и не сохраняются
        /// </summary>
        public bool IsUsedOrganizationOverrides => UpdaterSettings.IsUsedOrganizationOverrides;

        /// <summary>
        /// The inverse of IsUsedOrganizationOverrides: true exactly when no organization file sets
        /// the updater parameters.
        /// </summary>
        public bool IsEnabledUpdaterSettings => !UpdaterSettings.IsUsedOrganizationOverrides;

        /// <summary>
        /// The list is returned as UpdaterSettings holds it, without a copy.
        /// </summary>
        public IReadOnlyList<TimeSpan> UpdateCheckIntervals => UpdaterSettings.UpdateCheckIntervals;

        /// <summary>
        /// The value is written into UpdaterSettings as given; no range check is made here.
        /// </summary>
        public int UpdateCheckTime
        {
            get => UpdaterSettings.UpdateCheckTime;
            set => UpdaterSettings.UpdateCheckTime = value;
        }

        public bool GetStandardCui
        {
            get => UpdaterSettings.GetStandardCui;
            set => UpdaterSettings.GetStandardCui = value;
        }

        public bool ShowProgressDialog
        {
            get => UpdaterSettings.ShowProgressDialog;
            set => UpdaterSettings.ShowProgressDialog = value;
        }

        public bool ShowResultDialog
        {
            get => UpdaterSettings.ShowResultDialog;
            set => UpdaterSettings.ShowResultDialog = value;
        }

        public bool NotShowNotificationsForUnimportantUpdates
        {
            get => UpdaterSettings.NotShowNotificationsForUnimportantUpdates;
            set => UpdaterSettings.NotShowNotificationsForUnimportantUpdates = value;
        }

        public bool ShowHtmlExceptionMessage
        {
            get => UpdaterSettings.ShowHtmlExceptionMessage;
            set => UpdaterSettings.ShowHtmlExceptionMessage = value;
        }

        public bool AutoInstallNewPlugins
        {
            get => UpdaterSettings.AutoInstallNewPlugins;
            set => UpdaterSettings.AutoInstallNewPlugins = value;
        }
    }
}
