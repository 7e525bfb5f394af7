namespace rensaRen;

using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Доступ к данным реестра
/// </summary>
public static class RegistryData
{
    /// <summary>
    /// Получение списка существующих плагинов программ пакета ModPlus
    /// </summary>
    /// <returns>Список существующих плагинов</returns>
    public static List<string> GetLocalPlugins()
    {
        // Для начала идет проверка по файлу .dll в Functions, а не по ключу в реестре, чтобы исключить случаи
        // когда сам файл был удален
        var existingPlugins = Directory
            .GetFiles(Path.Combine(UpdaterSettings.CurDir, "Functions"), "*.dll", SearchOption.AllDirectories)
            .Select(Path.GetFileName).ToList();
        var addedPlugins = new HashSet<string>();

        // Сначала проверка нового ключа, потом проверка старого ключа, оставленного для совместимости
        using var pluginRegistryKey = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro\Plugins") ??
                                      Registry.CurrentUser.OpenSubKey(@"ModPlus\Functions");
        if (pluginRegistryKey is null)
            return addedPlugins.ToList();

        foreach (string subKeyName in pluginRegistryKey.GetSubKeyNames())
        {
            using var subKey = pluginRegistryKey.OpenSubKey(subKeyName);
            if (subKey is null)
                continue;

            string[] menuItemKeys = subKey.GetSubKeyNames();
            if (menuItemKeys.Any())
            {
                foreach (string menuItem in menuItemKeys)
                {
                    using var itemKey = subKey.OpenSubKey(menuItem);
                    if (itemKey is null)
                        continue;

                    string value = subKeyName + "$" + menuItem;
                    if (existingPlugins.Contains(subKeyName + "_" + menuItem + ".dll"))
                        addedPlugins.Add(value);
                }
            }
            else if (existingPlugins.Contains(subKeyName + ".dll"))
                addedPlugins.Add(subKeyName);
        }

        return addedPlugins.ToList();
    }
}
