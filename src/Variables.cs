/*
 * Resolves license-server and user settings on each access. Each server setting comes from the
 * organization config file when it holds settings for that server kind, and otherwise from the
 * user's registry. An organization-enabled server of one kind switches the other kind off. Only
 * the local port keeps a cached value.
 */
using System;
using rensaRen.Utils;

namespace rensaRen
{
    /// <summary>
    /// Переменные
    /// </summary>
    public static class Variables
    {
        /// <summary>
        /// Caches the port parsed from the registry. It is assigned only by ??= below, so it keeps
        /// its first value for the life of the process.
        /// </summary>
        private static int? _localLicenseServerPort;

        /// <summary>
        /// UserId
        /// </summary>
        public static int UserId => RegistryUtils.GetValue<int>(nameof(UserId));

        /// <summary>
        /// Использование сервера лицензий по локальной сети
        /// </summary>
        public static bool IsLocalLicenseServerEnable
        {
            get
            {
                // Включенный веб-сервер лицензий исключает локальный сервер
                if (OrganizationConfigFile.IsWebLicenseServerSettingsSet
                    && OrganizationConfigFile.IsWebLicenseServerEnable)
                    return false;

                // The registry flag is used only when the organization file has no local server
                // settings.
                if (!OrganizationConfigFile.IsLocalLicenseServerSettingsSet)
                    return RegistryUtils.GetValue<bool>(nameof(IsLocalLicenseServerEnable));
                return OrganizationConfigFile.IsLocalLicenseServerEnable;
            }
        }

        /// <summary>
        /// Использование веб-сервера лицензий
        /// </summary>
        public static bool IsWebLicenseServerEnable
        {
            get
            {
                // Mirrors the local flag: a local server enabled by the organization file turns
                // the web server off, whatever the registry says.
                if (OrganizationConfigFile.IsLocalLicenseServerSettingsSet
                    && OrganizationConfigFile.IsLocalLicenseServerEnable)
                    return false;

                if (!OrganizationConfigFile.IsWebLicenseServerSettingsSet)
                    return RegistryUtils.GetValue<bool>(nameof(IsWebLicenseServerEnable));
                return OrganizationConfigFile.IsWebLicenseServerEnable;
            }
        }

        /// <summary>
        /// IP адрес локального сервера лицензий
        /// </summary>
        public static string LocalLicenseServerIpAddress
        {
            get
            {
                if (!OrganizationConfigFile.IsLocalLicenseServerSettingsSet)
                    return RegistryUtils.GetValue(nameof(LocalLicenseServerIpAddress));
                return OrganizationConfigFile.LocalLicenseServerIpAddress;
            }
        }

        /// <summary>
        /// Порт локального сервера лицензий
        /// </summary>
        public static int? LocalLicenseServerPort
        {
            get
            {
                if (!OrganizationConfigFile.IsLocalLicenseServerSettingsSet)
                {
                    // A missing or non-numeric registry value caches 0, not null, so this branch
                    // never returns null.
                    _localLicenseServerPort ??= int.TryParse(RegistryUtils.GetValue(nameof(LocalLicenseServerPort)), out int p) ? p : 0;
                    return _localLicenseServerPort;
                }
                // The organization value is read on every access and is not cached.
                return OrganizationConfigFile.LocalLicenseServerPort;
            }
        }

        /// <summary>
        /// GUID пользователя веб-сервера лицензий
        /// </summary>
        public static Guid WebLicenseServerGuid
        {
            get
            {
                // Same organization-first rule as the other web server settings.
                if (!OrganizationConfigFile.IsWebLicenseServerSettingsSet)
                    return RegistryUtils.GetValue<Guid>(nameof(WebLicenseServerGuid));
                return OrganizationConfigFile.WebLicenseServerGuid;
            }
        }

        /// <summary>
        /// Email пользователя веб-сервера лицензий
        /// </summary>
        public static string WebLicenseServerUserEmail => RegistryUtils.GetValue<string>(nameof(WebLicenseServerUserEmail));
    }
}
