/*
 * Finds published remote plugins whose version is newer than a matching locally installed plugin
 * file. CheckForUpdates pairs each non-blank supported host version of a published plugin with
 * local files of the same name and host version. It adds a PluginUpdateItem when the local file
 * carries the expected product signature and an older version. When
 * UpdaterHelpers.IsImportantUpdate judges the step important and the product is not ignored, it
 * sets HasImportantUpdates on the shared UpdateMessage.
 */
using rensaRen.Enums;
using rensaRen.Models.PluginManager;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using rensaRen.Web.Dto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Поиск обновлений функций
    /// </summary>
    public class PluginsUpdateChecker : IUpdateChecker
    {
        private readonly List<PluginDto> _remotePlugins;
        /// <summary>
        /// Shared with other checkers; only set to true here, never reset.
        /// </summary>
        private readonly UpdateMessage _updateMessage;

        /// <inheritdoc />
        public PluginsUpdateChecker(List<PluginDto> remotePlugins, UpdateMessage updateMessage)
        {
            _remotePlugins = remotePlugins;
            _updateMessage = updateMessage;
        }

        /// <inheritdoc />
        public List<BaseUpdateItem> CheckForUpdates()
        {
            var result = new List<BaseUpdateItem>();
            try
            {
                // A null list yields an empty result, and an empty list does the same because the
                // loop never runs.
                if (_remotePlugins == null)
                {
                    LocalLogger.Add("Plugins update check skipped: remote plugins list is null");
                    return result;
                }

                // Makes sure the Functions folder under the working directory exists before the
                // local plugin files are listed.
                Directory.CreateDirectory(Path.Combine(UpdaterSettings.CurDir, "Functions"));
                // Listed once and reused for every remote plugin and host version.
                var localPluginFiles = PluginUtils.GetLocalPluginFiles().ToList();
                foreach (var remotePlugin in _remotePlugins.Where(f => f.IsPublished))
                {
                    var availProductExternalVersions = remotePlugin.AvailProductExternalVersion;
                    // Plugins with no supported versions, or only blank ones, are skipped.
                    if (availProductExternalVersions == null) continue;
                    if (!availProductExternalVersions.Any(v => !string.IsNullOrWhiteSpace(v))) continue;

                    foreach (var productExternalVersion in
                             availProductExternalVersions.Where(v => !string.IsNullOrWhiteSpace(v)))
                    {
                        var functionItem = new PluginUpdateItem
                        {
                            ProductFor = remotePlugin.ProductFor,
                            Name = remotePlugin.Name,
                            AvailProductExternalVersion = productExternalVersion,
                            LocalName = Language.GetPluginLocalName(remotePlugin.Name),
                            Version = remotePlugin.Version.ToString()
                        };

                        // Same pattern as for new plugins, e.g. "Foo_2022_1.0.mpif".
                        functionItem.InstallationFileName =
                            functionItem.Name + "_" + productExternalVersion + "_" + functionItem.Version + ".mpif";

                        foreach (var local in localPluginFiles)
                        {
                            // A local file matches only on both exact name and exact host version,
                            // so local files for other host versions of the same plugin are not
                            // compared.
                            if (local.Name == functionItem.Name &&
                                local.ProductVersion == productExternalVersion)
                            {
                                // Должен совпадать с нашей подписью в mpif, и должна быть больше новая версия
                                if (!string.IsNullOrEmpty(local.ProductName) &&
                                    local.ProductName.Equals("ModPlus") &&
                                    Version.Parse(functionItem.Version) > local.Version)
                                {
                                    // Version.Parse throws on a malformed version string. The
                                    // outer catch then ends the whole check, returning only the
                                    // updates found so far. Equal versions produce no item, since
                                    // a strictly greater version is required.
                                    result.Add(functionItem);
                                    LocalLogger.Add($"Plugin update found: {functionItem.Name} " +
                                                    $"{local.Version} -> {functionItem.Version} ({functionItem.ProductFor}, {productExternalVersion})");
                                    // Finding an update does not by itself raise the flag; only a
                                    // step judged important by UpdaterHelpers.IsImportantUpdate
                                    // can.
                                    if (UpdaterHelpers.IsImportantUpdate(
                                            Version.Parse(functionItem.Version), local.Version))
                                    {
                                        // The enum value's name is passed, and
                                        // IgnoreMessageForProduct matches it case-insensitively by
                                        // substring.
                                        if (!_updateMessage.IgnoreMessageForProduct(functionItem.ProductFor.ToString()))
                                        {
                                            _updateMessage.HasImportantUpdates = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR during plugins update check: {exception}");
                ErrorsLogger.AddException(exception);
            }

            LocalLogger.Add(
                $"Plugins update check: {result.Count} update(s) found");

            return result;
        }
    }
}
