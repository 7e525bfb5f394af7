using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using rensaRen.Models.PluginManager;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using rensaRen.Web.Dto;
using Microsoft.Win32;
using SupportedProducts.Products;
using SupportedProducts.VersionUtils;

namespace rensaRen
{
    /// <summary>
    /// Вспомогательный класс для обновления
    /// </summary>
    public static class UpdaterHelpers
    {
        /// <summary>
        /// Необходимо осуществить обновление после закрытия уже установленных плагинов
        /// </summary>
        public static bool UpdateAfterClosing { get; set; }

        /// <summary>
        /// Идет запрос пользователя, устанавливать ли новые плагины
        /// </summary>
        public static bool IsAskingUserForInstallNewFunctions { get; set; }

        /// <summary>
        /// Показано сообщение выноски
        /// </summary>
        public static bool IsShowedBalloonMessage { get; set; }

        /// <summary>
        /// Выполняется процесс обновления
        /// </summary>
        public static bool IsUpdatingProcess { get; set; }

        /// <summary>
        /// Новостное сообщение показано
        /// </summary>
        public static bool IsShowedNewsMessage { get; set; }

        /// <summary>
        /// Сообщение об окончании подписки показано
        /// </summary>
        public static bool IsShowedSubscribeEndingMessage { get; set; }

        /// <summary>
        /// Окно настроек открыто
        /// </summary>
        public static bool IsSettingsWindowOpen { get; set; }

        /// <summary>
        /// Окно изменения статуса подписи открыто
        /// </summary>
        public static bool IsChangeStoryWindowOpen { get; set; }

        /// <summary>
        /// Сообщение об ошибке подключения/обработки сообщения показано
        /// </summary>
        public static bool IsShowedHtmlExceptionMessage { get; set; }

        /// <summary>
        /// Есть загруженные, но не установленные файлы.
        /// Используется для запроса пользователя о необходимости установки после закрытия.
        /// </summary>
        public static bool HasNotInstalledDownloadedInstallFiles { get; set; }

        /// <summary>
        /// Окно информации о компонентах открыто
        /// </summary>
        public static bool IsComponentsInfoOpen { get; set; }

        /// <summary>
        /// Окно менеджера плагинов открыто
        /// </summary>
        public static bool IsPluginManagerOpen { get; set; }

        /// <summary>
        /// Окно менеджера меню открыто
        /// </summary>
        public static bool IsMenuManagerOpen { get; set; }

        /// <summary>
        /// Есть доступ для записи в базовую папку ModPlus
        /// </summary>
        public static bool HasAccessToModPlusFolder { get; set; }

        /// <summary>
        /// Токен для отмены работы
        /// </summary>
        public static CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Отмечает наличие доступа для записи в папку с плагинами ModPlus
        /// </summary>
        public static void CheckAccessToModPlusFolder()
        {
            HasAccessToModPlusFolder = FolderAccessChecker.CanWriteToFolder(UpdaterSettings.ExtensionsDirectory);
        }

        /// <summary>
        /// Проверка, открыто ли одно из информационных окон программы
        /// </summary>
        /// <returns></returns>
        public static bool IsAnyWindowOpen()
        {
            return IsAskingUserForInstallNewFunctions ||
                   IsShowedBalloonMessage ||
                   IsShowedNewsMessage ||
                   IsShowedSubscribeEndingMessage ||
                   IsSettingsWindowOpen ||
                   IsChangeStoryWindowOpen ||
                   IsShowedHtmlExceptionMessage ||
                   IsComponentsInfoOpen ||
                   IsPluginManagerOpen ||
                   IsMenuManagerOpen;
        }

        /// <summary>
        /// Killing any running process with the given name even they are not started in the current updater directory.
        /// Поиск и принудительное закрытие процесса в пределах текущей пользовательской сессии
        /// </summary>
        /// <param name="processName">The process name. If the <c>processName</c> is empty
        /// or the process with the given name is not running this method does nothing.</param>
        public static void KillProcessesInCurrentSession(string processName)
        {
            try
            {
                var currentSessionId = Process.GetCurrentProcess().SessionId;
                foreach (var proc in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        if (proc.SessionId == currentSessionId)
                        {
                            proc.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Add($"Process \"{processName}\" was not terminated: {ex.GetType().Name}: {ex.Message}");
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Add($"ERROR enumerating processes \"{processName}\": {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Регистрация программы в списке автозагрузки
        /// </summary>
        /// <param name="isChecked">Флаг регистрации/удиления</param>
        public static void RegisterInStartup(bool isChecked)
        {
            try
            {
                using var rkApp = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                if (isChecked)
                    rkApp?.SetValue("ModPlusAutoUpdater", typeof(UpdaterHelpers).Assembly.Location);
                else
                    rkApp?.DeleteValue("ModPlusAutoUpdater");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Проверка, что обновление важное - обновление мажорной или минорной версии.
        /// </summary>
        /// <param name="remoteVersion">Версия обновления.</param>
        /// <param name="localVersion">Текущая локальная версия.</param>
        public static bool IsImportantUpdate(this Version remoteVersion, Version localVersion)
        {
            if (remoteVersion is null
                || localVersion is null)
                return false;
            if (remoteVersion.Major > localVersion.Major
                || (remoteVersion.Major == localVersion.Major && remoteVersion.Minor > localVersion.Minor))
                return true;
            return false;
        }

        /// <summary>
        /// Добавление плагинов в реестр после установки ModPlus
        /// </summary>
        /// <param name="plugins"></param>
        public static void AddToRegistry(List<PluginInstallItem> plugins)
        {
            foreach (var plugin in plugins)
            {
                AddPluginToRegistry(plugin);
            }
        }

        /// <summary>
        /// Добавление плагина в реестр
        /// </summary>
        /// <param name="plugin"></param>
        /// <returns></returns>
        public static bool AddPluginToRegistry(PluginInstallItem plugin)
        {
            try
            {
                var p = new Plugin(plugin)
                {
                    OnOff = true
                };
                p.SavePluginData(true, true);
                return true;
            }
            catch (Exception e)
            {
                ErrorsLogger.AddException(e);
                return false;
            }
        }

        /// <summary>
        /// Возвращает недостающие модули для продуктов
        /// </summary>
        /// <param name="remotePlugins"></param>
        public static IEnumerable<RemotePluginInfo> GetMissedPlugins(List<PluginDto> remotePlugins)
        {
            var productStorage = new ProductStorage();
            var hasAutocad = productStorage.Autocad.Any(a => a.IsConnected);
            var hasRevit = productStorage.Revit.Any(r => r.IsConnected);
            var hasRenga = productStorage.Renga.Any(r => r.IsConnected);
            var hasNanocad = productStorage.Nanocad.Any(r => r.IsConnected);
            if (remotePlugins != null)
            {
                foreach (var remotePlugin in remotePlugins)
                {
                    if (remotePlugin.ProductFor == Enums.ProductFor.AutoCAD && !hasAutocad ||
                        remotePlugin.ProductFor == Enums.ProductFor.Revit && !hasRevit ||
                        remotePlugin.ProductFor == Enums.ProductFor.Renga && !hasRenga ||
                        remotePlugin.ProductFor == Enums.ProductFor.nanoCAD && !hasNanocad)
                    {
                        // если плагиин в другом продукте
                        yield return new RemotePluginInfo(remotePlugin.Name, remotePlugin.ProductFor.ToString(), remotePlugin.Version);
                        continue;
                    }

                    // в этом же продукте
                    if (remotePlugin.AvailProductExternalVersion.Any())
                    {
                        double? minVersion = remotePlugin.AvailProductExternalVersion.Select(ParseNullableDouble)
                            .Where(v => v.HasValue)
                            .DefaultIfEmpty().Min();
                        if (minVersion.HasValue)
                        {
                            double? maxCurrentPluginExternalVersion = productStorage
                                .GetExternalVersions(remotePlugin.ProductFor.ToString(), true)
                                .Select(ParseNullableDouble)
                                .Where(v => v.HasValue)
                                .DefaultIfEmpty().Max();
                            if (maxCurrentPluginExternalVersion.HasValue
                                && minVersion.Value > maxCurrentPluginExternalVersion.Value)
                            {
                                // этот плагин для более новой версии продукта
                                yield return new RemotePluginInfo(remotePlugin.Name, remotePlugin.ProductFor.ToString(), remotePlugin.Version);
                            }
                        }
                    }
                }
            }
        }

        internal static double? ParseNullableDouble(string v)
        {
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }
    }
}
