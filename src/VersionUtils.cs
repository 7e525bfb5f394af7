using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using rensaRen.Models.PluginManager;
using rensaRen.Utils;
using SupportedProducts.VersionUtils;

namespace rensaRen;

/// <summary>
/// Версии установленного набора: общая версия, размер установки, версия архива ExtGeneralFiles
/// </summary>
internal static class VersionUtils
{
    private const string ExtGeneralFilesVersionName = "ExtGeneralFilesVersion";

    /// <summary>
    /// Общая версия набора плагинов: наибольшая из версий файлов плагинов в папке Functions
    /// (файл вида Functions\продукт\Плагин\Плагин_версияПродукта.dll) и серверных версий плагинов,
    /// которые здесь не установить (их продукта или версии продукта нет)
    /// </summary>
    /// <param name="missedPlugins">Плагины, недоступные для установки на этом компьютере</param>
    /// <returns>Общая версия; 0.0.0.0, если нет ни одного плагина</returns>
    public static Version GetGeneralVersion(List<RemotePluginInfo> missedPlugins)
    {
        var functionsDirectory = Path.Combine(UpdaterSettings.CurDir, "Functions");
        var localVersions = Directory.Exists(functionsDirectory)
            ? Directory.EnumerateFiles(functionsDirectory, "*.dll", SearchOption.AllDirectories)
                .Select(f => new LocalPluginFile(f))
                .Where(p => p.Name.Equals(Path.GetFileName(Path.GetDirectoryName(p.File)), StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Version)
            : Enumerable.Empty<Version>();

        return localVersions
            .Concat(missedPlugins.Select(p => p.Version))
            .DefaultIfEmpty(new Version(0, 0, 0, 0))
            .Max();
    }

    /// <summary>
    /// Размер установки в килобайтах (для значения EstimatedSize записи удаления программы)
    /// </summary>
    public static int GetSize()
    {
        return (int)(new DirectoryInfo(UpdaterSettings.CurDir)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length) / 1024);
    }

    /// <summary>
    /// Установленная версия архива ExtGeneralFiles
    /// </summary>
    /// <returns>Версия или null, если она не сохранялась</returns>
    public static Version GetExtGeneralFilesVersion()
    {
        return Version.TryParse(RegistryUtils.GetValue(ExtGeneralFilesVersionName), out var version) ? version : null;
    }

    /// <summary>
    /// Сохраняет версию архива ExtGeneralFiles после его распаковки
    /// </summary>
    /// <param name="version">Версия</param>
    public static void SetExtGeneralFilesVersion(Version version)
    {
        RegistryUtils.SetValue(ExtGeneralFilesVersionName, version.ToString());
    }
}
