using rensaRen.Enums;
using rensaRen.Models.PluginManager;
using rensaRen.Web.Dto;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace rensaRen.Utils
{
    internal static class PluginUtils
    {
        private static List<string> _prohibitedPlugins;

        private static PluginFileCache Cache => PluginFileCache.Instance;

        /// <summary>
        /// Проверка существования плагина
        /// </summary>
        /// <param name="pluginName">Имя плагина</param>
        /// <param name="productName">Имя продукта (папка)</param>
        /// <param name="productVersion">Версия продукта (версия в имени файла)</param>
        public static bool Exist(string pluginName, string productName, string productVersion)
        {
            return GetPluginFile(pluginName, productName, productVersion) != null;
        }

        /// <summary>
        /// Проверка существования плагина
        /// </summary>
        /// <param name="plugin"></param>
        public static bool Exist(Plugin plugin)
        {
            return GetPluginFile(plugin) != null;
        }

        /// <summary>
        /// Проверка любого файла из набора файлов плагина
        /// </summary>
        /// <param name="productFor">Продукт, для которого проверяется набор файлов плагина</param>
        /// <param name="pluginName">Имя плагина</param>
        public static bool PluginAnyFileExist(ProductFor productFor, string pluginName)
        {
            return Cache.PluginAnyFileExist(productFor.ToString(), pluginName);
        }

        /// <summary>
        /// Получение локального файла плагина 
        /// </summary>
        public static LocalPluginFile GetPluginFile(string pluginName, string productName, string productVersion)
        {
            var expected = Path.Combine(UpdaterSettings.CurDir,
                "Functions", productName, pluginName, $"{pluginName}_{productVersion}.dll");

            return Cache.GetPluginFile(expected);
        }

        /// <summary>
        /// Получение локального файла плагина 
        /// </summary>
        public static LocalPluginFile GetPluginFile(Plugin plugin)
        {
            return GetPluginFile(plugin.Name, plugin.Product.ToString(), plugin.AvailableProductVersion);
        }

        /// <summary>
        /// Всё плагины продукта локально
        /// </summary>
        /// <param name="productFor">Продукт</param>
        public static IEnumerable<LocalPluginFile> GetLocalPluginFiles(ProductFor productFor)
        {
            return Cache.GetLocalPluginFiles(productFor.ToString());
        }

        /// <summary>
        /// Все локальные плагины (всех продуктов)
        /// </summary>
        public static IEnumerable<LocalPluginFile> GetLocalPluginFiles()
        {
            return Cache.GetAllLocalPluginFiles();
        }

        /// <summary>
        /// Заполняет параметр на возможность добвить плагин в лenta мeню
        /// </summary>
        /// <param name="remotePlugins"></param>
        public static void FillCanAddToRibbonProperty(IEnumerable<PluginDto> remotePlugins)
        {
            foreach (var remote in remotePlugins)
            {
                foreach (var pVersion in remote.AvailProductExternalVersion)
                {
                    var plugin = new Plugin(remote, pVersion);
                    if (Exist(plugin))
                    {
                        plugin.SavePluginData(updateChange: false, saveToCache: true);
                    }
                }
            }
        }

        #region organization config file

        /// <summary>
        /// Чтение конфигурационного файла организации и определение запрещённых плагинов
        /// </summary>
        public static void LoadProhibitedPlugins()
        {
            _prohibitedPlugins = new List<string>();
            if (OrganizationConfigFile.Exists)
            {
                var plugins = OrganizationConfigFile.GetValue("Plugins", "Prohibited");
                if (!string.IsNullOrEmpty(plugins))
                {
                    foreach (var plugin in plugins.Split(','))
                    {
                        _prohibitedPlugins.Add(plugin.Trim().Trim(System.Environment.NewLine.ToCharArray()).ToLower());
                    }
                }
            }
        }

        /// <summary>
        /// Очистка запрещённых настройками организаций плагинов
        /// </summary>
        public static void ClearProhibitedPlugins()
        {
            _prohibitedPlugins = null;
        }

        /// <summary>
        /// Запрещён ли плагин (файл конфигурации организации).
        /// Регистр имени не важен
        /// </summary>
        /// <param name="pluginName"></param>
        public static bool IsProhibitedByOrganizationSettings(string pluginName)
        {
            return _prohibitedPlugins.Contains(pluginName.ToLower());
        }

        #endregion
    }
}
