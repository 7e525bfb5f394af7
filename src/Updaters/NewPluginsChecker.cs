/*
 * Builds install items for published remote plugins that are not installed locally, limited to
 * host versions found in the product storage. CheckForUpdates reads the installed plugins from the
 * registry as name-and-version keys. It then walks each published plugin and, inside the branch
 * for its product, each host version the plugin supports. A version is taken when it matches one
 * of that host's latest versions and the plugin is not yet installed for it. Each such match
 * yields one PluginInstallItem and may set HasImportantUpdates on the shared UpdateMessage, which
 * decides through IgnoreMessageForProduct whether the product counts.
 */
using rensaRen.Enums;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Web.Dto;
using SupportedProducts.Products;
using System;
using System.Collections.Generic;
using System.Linq;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Поиск новых функций (не установленных локально)
    /// </summary>
    public class NewPluginsChecker : IUpdateChecker
    {
        /// <summary>
        /// Remote plugin list; only entries with IsPublished set are examined.
        /// </summary>
        private readonly List<PluginDto> _remoteFunctions;
        /// <summary>
        /// Supplies the latest external versions for each supported host product.
        /// </summary>
        private readonly ProductStorage _productStorage;
        /// <summary>
        /// Shared with other checkers. This class only ever sets HasImportantUpdates to true and
        /// never resets it.
        /// </summary>
        private readonly UpdateMessage _updateMessage;

        /// <inheritdoc />
        public NewPluginsChecker(List<PluginDto> remoteFunctions, ProductStorage productStorage, UpdateMessage updateMessage)
        {
            _remoteFunctions = remoteFunctions;
            _productStorage = productStorage;
            _updateMessage = updateMessage;
        }

        /// <inheritdoc />
        public List<BaseUpdateItem> CheckForUpdates()
        {
            var result = new List<BaseUpdateItem>();
            try
            {
                // Entries have the form plugin name, a dollar sign, then host version, e.g.
                // "Foo$2022". Each branch below builds the same key to test whether a plugin is
                // already installed.
                var localFunctions = RegistryData.GetLocalPlugins();

                // The four version lists are read once before the loop and materialized with
                // ToList, so every plugin comparison reuses them.
                var acadLastVersions = _productStorage.GetExternalVersions("autocad", true).ToList();
                var nanocadLastVersions = _productStorage.GetExternalVersions("nanocad", true).ToList();
                var revitLastVersions = _productStorage.GetExternalVersions("revit", true).ToList();
                var rengaLastVersions = _productStorage.GetExternalVersions("renga", true).ToList();

                // Each plugin carries a single ProductFor value, so at most one of the four
                // branches below runs for it.
                foreach (var remoteFunction in _remoteFunctions.Where(f => f.IsPublished))
                {
                    if (remoteFunction.ProductFor == ProductFor.AutoCAD)
                    {
                        foreach (var productExternalVersion in remoteFunction.AvailProductExternalVersion)
                        {
                            // This branch and the third need an exact string match between a
                            // supported version and a latest host version, e.g. "2022" against
                            // "2022".
                            if (acadLastVersions.Contains(productExternalVersion) &&
                                !localFunctions.Contains(
                                    $"{remoteFunction.Name}${productExternalVersion}"))
                            {
                                // The installer name joins plugin name, host version and plugin
                                // version with underscores. For example, name Foo, host version
                                // 2022 and version 1.0 give "Foo_2022_1.0.mpif". Every branch and
                                // PluginsUpdateChecker use the same pattern.
                                var functionItem = new PluginInstallItem
                                {
                                    ProductFor = ProductFor.AutoCAD,
                                    Name = remoteFunction.Name,
                                    AvailProductExternalVersion = productExternalVersion,
                                    LocalName = Language.GetPluginLocalName(remoteFunction.Name),
                                    Version = remoteFunction.Version.ToString(),
                                    InstallationFileName =
                                        $"{remoteFunction.Name}_{productExternalVersion}_{remoteFunction.Version}.mpif",
                                    Price = remoteFunction.Price,
                                    Description = Language.GetPluginShortDescription(remoteFunction.Name),
                                    CanAddToRibbon = remoteFunction.CanAddToRibbon
                                };
                                // One plugin can add several items, one for each host version that
                                // passes the test.
                                result.Add(functionItem);
                                // The flag is raised only when IgnoreMessageForProduct returns
                                // false, that is, when at least one instance of that product is
                                // connected.
                                if (!_updateMessage.IgnoreMessageForProduct("AutoCAD"))
                                {
                                    _updateMessage.HasImportantUpdates = true;
                                }
                            }
                        }
                    }

                    if (remoteFunction.ProductFor == ProductFor.nanoCAD)
                    {
                        foreach (var availProductExternalVersion in remoteFunction.AvailProductExternalVersion)
                        {
                            // This branch and the last one do not use equality.
                            // ProductHelpers.IsPluginVersionMatchProductVersion decides whether
                            // the supported version fits any latest host version, while the
                            // installed-key check still uses the plugin's own version string.
                            if (nanocadLastVersions.Any(
                                    nanocadVersion =>
                                        ProductHelpers.IsPluginVersionMatchProductVersion(
                                            availProductExternalVersion, nanocadVersion, "nanocad"))
                                && !localFunctions.Contains(
                                    $"{remoteFunction.Name}${availProductExternalVersion}"))
                            {
                                var functionItem = new PluginInstallItem
                                {
                                    ProductFor = ProductFor.nanoCAD,
                                    Name = remoteFunction.Name,
                                    AvailProductExternalVersion = availProductExternalVersion,
                                    LocalName = Language.GetPluginLocalName(remoteFunction.Name),
                                    Version = remoteFunction.Version.ToString(),
                                    InstallationFileName =
                                        $"{remoteFunction.Name}_{availProductExternalVersion}_{remoteFunction.Version}.mpif",
                                    Price = remoteFunction.Price,
                                    Description = Language.GetPluginShortDescription(remoteFunction.Name),
                                    CanAddToRibbon = remoteFunction.CanAddToRibbon
                                };
                                result.Add(functionItem);
                                if (!_updateMessage.IgnoreMessageForProduct("nanoCAD"))
                                {
                                    _updateMessage.HasImportantUpdates = true;
                                }
                            }
                        }
                    }

                    if (remoteFunction.ProductFor == ProductFor.Revit)
                    {
                        foreach (var productExternalVersion in remoteFunction.AvailProductExternalVersion)
                        {
                            if (revitLastVersions.Contains(productExternalVersion) &&
                                !localFunctions.Contains(
                                    $"{remoteFunction.Name}${productExternalVersion}"))
                            {
                                var functionItem = new PluginInstallItem
                                {
                                    ProductFor = ProductFor.Revit,
                                    Name = remoteFunction.Name,
                                    AvailProductExternalVersion = productExternalVersion,
                                    LocalName = Language.GetPluginLocalName(remoteFunction.Name),
                                    Version = remoteFunction.Version.ToString(),
                                    InstallationFileName =
                                        $"{remoteFunction.Name}_{productExternalVersion}_{remoteFunction.Version}.mpif",
                                    Price = remoteFunction.Price,
                                    Description = Language.GetPluginShortDescription(remoteFunction.Name),
                                    CanAddToRibbon = remoteFunction.CanAddToRibbon
                                };
                                result.Add(functionItem);
                                if (!_updateMessage.IgnoreMessageForProduct("Revit"))
                                {
                                    // In this branch the flag also stays unset when
                                    // Updater.ItPluginRename returns true for the new item, though
                                    // the item is still in the result.
                                    if (!Updater.ItPluginRename(functionItem))
                                    {
                                        _updateMessage.HasImportantUpdates = true;
                                    }
                                }
                            }
                        }
                    }

                    if (remoteFunction.ProductFor == ProductFor.Renga)
                    {
                        var currentVersion = string.Empty;
                        // Supported versions are sorted highest first. Strings that
                        // Version.TryParse rejects sort as 0.0 and so come last.
                        foreach (var availProductExternalVersion in
                                 remoteFunction.AvailProductExternalVersion.OrderByDescending(
                                     v => Version.TryParse(v, out var parsed) ? parsed : new Version()))
                        {
                            // Only the first, and so the highest, version for each major part
                            // before the first dot is examined. For example, "5.2", "5.1", "4.9"
                            // examines 5.2 and 4.9 and skips 5.1.
                            var version = availProductExternalVersion.Split('.')[0];
                            if (currentVersion == version)
                            {
                                continue;
                            }

                            // currentVersion is updated before the match test. So when the highest
                            // version of a major line fails to match, the lower versions of that
                            // line are still skipped.
                            currentVersion = version;
                            if (rengaLastVersions.Any(
                                    rengaVersion =>
                                        ProductHelpers.IsPluginVersionMatchProductVersion(
                                            availProductExternalVersion, rengaVersion, "renga"))
                                && !localFunctions.Contains(
                                    $"{remoteFunction.Name}${availProductExternalVersion}"))
                            {
                                var functionItem = new PluginInstallItem
                                {
                                    ProductFor = ProductFor.Renga,
                                    Name = remoteFunction.Name,
                                    AvailProductExternalVersion = availProductExternalVersion,
                                    LocalName = Language.GetPluginLocalName(remoteFunction.Name),
                                    Version = remoteFunction.Version.ToString(),
                                    InstallationFileName =
                                        $"{remoteFunction.Name}_{availProductExternalVersion}_{remoteFunction.Version}.mpif",
                                    Price = remoteFunction.Price,
                                    Description = Language.GetPluginShortDescription(remoteFunction.Name),
                                    CanAddToRibbon = remoteFunction.CanAddToRibbon
                                };
                                result.Add(functionItem);

                                if (!_updateMessage.IgnoreMessageForProduct("Renga"))
                                {
                                    _updateMessage.HasImportantUpdates = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception stops the scan but keeps the items added so far, so a partial list
                // is returned.
                LocalLogger.Add($"ERROR during new plugins check: {exception}");
                ErrorsLogger.AddException(exception);
            }

            // Names are made distinct because one plugin can produce several items.
            LocalLogger.Add(
                result.Count == 0
                    ? "New plugins check: no new plugins found"
                    : $"New plugins check: {result.Count} new plugin(s) found: {string.Join(", ", result.Select(i => i.Name).Distinct())}");

            return result;
        }
    }
}
