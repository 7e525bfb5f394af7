/*
 * Reads an XML configuration file kept in the user data folder, loading it from disk again on
 * every call rather than caching it. The public members check that the file exists and return
 * null, false or nothing when it does not. The internal license server properties call Load
 * without that check and rely on the caller to know the file exists. Every license server value
 * comes from the LicenseServer child of the root, parsed by the settings classes; each property
 * returns its default when that node is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace rensaRen
{
    /// <summary>
    /// Файл конфигурации организации
    /// </summary>
    public static class OrganizationConfigFile
    {
        /// <summary>
        /// At most three attempts with two 200 ms pauses between them, so a locked file delays a
        /// caller by about 400 ms before the error propagates.
        /// </summary>
        private const int ReadAttempts = 3;
        private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromMilliseconds(200);
        private static readonly string FileName;

        static OrganizationConfigFile()
        {
            // The path is fixed when the type is first used, so a later change to
            // UserDataDirectory is not picked up.
            FileName = Path.Combine(UpdaterSettings.UserDataDirectory, "orgConfig.mpcf");
        }

        /// <summary>
        /// Возвращает true, если файл существует.
        /// </summary>
        public static bool Exists => File.Exists(FileName);

        /// <summary>
        /// Вернуть значение указанного свойства.
        /// </summary>
        /// <param name="sectionName">Раздел, в котором находится свойство.</param>
        /// <param name="propertyName">Имя свойства.</param>
        public static string? GetValue(string sectionName, string propertyName)
        {
            if (!Exists)
                return null;

            var root = Load();
            // Null means there is no file; an empty string means the file exists but the section
            // or property does not.
            return root.Element(sectionName)?.Element(propertyName)?.Value ?? string.Empty;
        }

        /// <summary>
        /// Выполнить действия с корневым элементом конфигурации
        /// </summary>
        /// <param name="actions">Список действий с конфигурацией</param>
        public static void InvokeActions(List<Action<XElement>> actions)
        {
            if (!Exists)
                return;

            var root = Load();
            // Actions run in list order on the same loaded root, so later actions see changes made
            // by earlier ones; nothing here writes the root back to disk.
            foreach (var action in actions)
            {
                action.Invoke(root);
            }
        }

        /// <summary>
        /// Проверить наличие указанного раздела.
        /// </summary>
        /// <param name="sectionName">Имя раздела</param>
        public static bool SectionExist(string sectionName)
        {
            if (!Exists)
                return false;

            var root = Load();
            return root.Element(sectionName) != null;
        }

        /// <summary>
        /// Флаг, сигнализирующий, что все необходимые настройки для лицензионного локального сервера указаны
        /// </summary>
        public static bool IsLocalLicenseServerSettingsSet
        {
            get
            {
                if (!Exists)
                    return false;

                // Stays false when the LicenseServer node is absent, because the callback never
                // runs.
                var result = false;
                InvokeLicenseServerNode(x =>
                {
                    result = new LocalLicenseServerSettings(x).IsValid;
                });

                return result;
            }
        }

        /// <summary>
        /// Флаг, сигнализирующий, что все необходимые настройки для веб-сервера указаны
        /// </summary>
        public static bool IsWebLicenseServerSettingsSet
        {
            get
            {
                if (!Exists)
                    return false;

                var result = false;
                InvokeLicenseServerNode(x =>
                {
                    result = new WebLicenseServerSettings(x).IsValid;
                });

                return result;
            }
        }

        internal static bool IsLocalLicenseServerEnable
        {
            get
            {
                var result = false;
                InvokeLicenseServerNode(x =>
                {
                    result = new LocalLicenseServerSettings(x).IsLocalLicenseServerEnable;
                });

                return result;
            }
        }

        internal static string LocalLicenseServerIpAddress
        {
            get
            {
                var result = string.Empty;
                InvokeLicenseServerNode(x =>
                {
                    result = new LocalLicenseServerSettings(x).LocalLicenseServerIpAddress;
                });

                return result;
            }
        }

        internal static int LocalLicenseServerPort
        {
            get
            {
                // -1 is returned when there is no LicenseServer node.
                var result = -1;
                InvokeLicenseServerNode(x =>
                {
                    result = new LocalLicenseServerSettings(x).LocalLicenseServerPort;
                });

                return result;
            }
        }

        internal static bool IsWebLicenseServerEnable
        {
            get
            {
                var result = false;
                InvokeLicenseServerNode(x =>
                {
                    result = new WebLicenseServerSettings(x).IsWebLicenseServerEnable;
                });

                return result;
            }
        }

        internal static Guid WebLicenseServerGuid
        {
            get
            {
                var result = Guid.Empty;
                InvokeLicenseServerNode(x =>
                {
                    result = new WebLicenseServerSettings(x).WebLicenseServerGuid;
                });

                return result;
            }
        }

        private static XElement Load()
        {
            var attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    // Sharing ReadWrite and Delete lets another process keep the file open for
                    // writing while this read happens.
                    using var stream = new FileStream(
                        FileName,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    return XElement.Load(stream);
                }
                catch (IOException) when (attempt < ReadAttempts)
                {
                    System.Threading.Thread.Sleep(ReadRetryDelay);
                }
            }
        }

        private static void InvokeLicenseServerNode(Action<XElement> action)
        {
            var root = Load();
            // Only a direct child of the root named LicenseServer is used; if it is missing, the
            // action is skipped and callers keep their defaults.
            var node = root.Element("LicenseServer");
            if (node != null)
                action.Invoke(node);
        }
    }
}
