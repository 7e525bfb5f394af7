/*
 * Collects what was installed during an update run and turns it into one localized summary text.
 * The Add methods record installed components, plugin updates, new plugins and products whose menu
 * must be rebuilt. Except for menu rebuilds, they first drop entries for products that
 * IgnoreMessageForProduct rejects because no instance is connected. Plugin entries are merged per
 * name and product into a private Function that accumulates host versions. The update checkers
 * share the same instance, setting HasImportantUpdates and calling IgnoreMessageForProduct, and
 * GetResultMessage reports whatever has been added up to the call.
 */
using rensaRen.Enums;
using rensaRen.Models;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SupportedProducts.Products;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Сообщение после обновления
    /// </summary>
    public class UpdateMessage
    {
        private readonly ProductStorage _productStorage;
        /// <summary>
        /// Kept in insertion order, which is the order the lines appear in the summary.
        /// </summary>
        private readonly List<AppUpdateItem> _installedComponents = new List<AppUpdateItem>();
        private readonly List<Function> _installedFunctionsUpdates = new List<Function>();
        private readonly List<Function> _installedNewFunctions = new List<Function>();
        /// <summary>
        /// Holds products exactly as passed. Entries are neither filtered nor deduplicated, so
        /// adding a product twice prints two lines.
        /// </summary>
        private readonly List<string> _rebuildMenuProducts = new List<string>();

        /// <inheritdoc />
        public UpdateMessage(ProductStorage productStorage)
        {
            _productStorage = productStorage;
        }

        /// <summary>
        /// Найдены важные обновления
        /// </summary>
        public bool HasImportantUpdates { get; set; }

        /// <summary>
        /// Добавить сообщение об установке обновлений компонентов
        /// </summary>
        /// <param name="appUpdateItem">Найденные обновленные компоненты</param>
        public void AddMessageAboutInstalledComponent(AppUpdateItem appUpdateItem)
        {
            // A component for a product with no connected instance is not recorded at all.
            if (IgnoreMessageForProduct(appUpdateItem.Product)) return;
            _installedComponents.Add(appUpdateItem);
        }

        /// <summary>
        /// Добавить сообщение об установке обновленной функции
        /// </summary>
        public void AddMessageAboutInstalledPluginUpdate(PluginUpdateItem updateItem)
        {
            if (IgnoreMessageForProduct(updateItem.ProductFor.ToString())) return;

            // Entries are merged by plugin name and product. Installing the same plugin for
            // several host versions therefore yields one line listing them all, e.g. "2021, 2022".
            var existingItem = _installedFunctionsUpdates.FirstOrDefault(f =>
                f.Name == updateItem.Name && f.Product == updateItem.ProductFor);
            if (existingItem == null)
            {
                _installedFunctionsUpdates.Add(new Function(updateItem));
            }
            else if (!existingItem.ProductVersions.Contains(updateItem.AvailProductExternalVersion))
            {
                // A host version already listed is not added a second time.
                existingItem.ProductVersions.Add(updateItem.AvailProductExternalVersion);
            }
        }

        /// <summary>
        /// Добавить сообщение об установке новой функции
        /// </summary>
        public void AddMessageAboutInstalledNewPlugin(PluginInstallItem updateItem)
        {
            if (IgnoreMessageForProduct(updateItem.ProductFor.ToString())) return;

            var existingItem = _installedNewFunctions.FirstOrDefault(f =>
                f.Name == updateItem.Name && f.Product == updateItem.ProductFor);
            if (existingItem == null)
            {
                // Same merging rule as for plugin updates, kept in a separate list so new plugins
                // get their own section.
                _installedNewFunctions.Add(new Function(updateItem));
            }
            else if (!existingItem.ProductVersions.Contains(updateItem.AvailProductExternalVersion))
            {
                existingItem.ProductVersions.Add(updateItem.AvailProductExternalVersion);
            }
        }

        /// <summary>
        /// Добавить сообщение о том, что нужно пересобрать меню для продукта
        /// </summary>
        public void AddMessageAboutRebuildMenu(string product)
        {
            _rebuildMenuProducts.Add(product);
        }

        /// <summary>
        /// Получить результат
        /// </summary>
        public string GetResultMessage()
        {
            var sb = new StringBuilder();
            // Sections come in a fixed order: components, plugin updates, new plugins, then one
            // line per product needing a menu rebuild. Each header is a localized string looked up
            // by key and is written only when its list has entries.
            if (_installedComponents.Any())
            {
                sb.AppendLine(Language.GetItem("msg13"));
                foreach (var item in _installedComponents)
                {
                    sb.AppendLine("    " + item.LocalName + " " + Language.GetCommonItem("version") + ": " +
                                  item.Version);
                }
            }

            if (_installedFunctionsUpdates.Any())
            {
                sb.AppendLine(Language.GetItem("msg18"));
                foreach (var function in _installedFunctionsUpdates)
                {
                    sb.AppendLine(GetDisplayMessageAboutFunction(function));
                }
            }

            if (_installedNewFunctions.Any())
            {
                sb.AppendLine(Language.GetItem("msg23"));
                foreach (var function in _installedNewFunctions)
                {
                    sb.AppendLine(GetDisplayMessageAboutFunction(function));
                }
            }

            foreach (var rebuildMenuProduct in _rebuildMenuProducts)
            {
                sb.AppendLine(Language.GetItem("msg45") + " " + rebuildMenuProduct);
            }

            // With nothing recorded the result is empty, and the note about open applications is
            // never returned on its own.
            if (sb.Length == 0)
                return string.Empty;

            // When any dependent application is open, a blank line and a localized note naming
            // those applications are appended.
            var openApps = DependencyAppsWorkStatus.GetInfo();
            if (openApps.IsAnyOpen)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format(Language.GetItem("msg55"), openApps.GetNames()));
            }

            return sb.ToString();
        }

        private static string GetDisplayMessageAboutFunction(Function function)
        {
            // The version list in parentheses is shown only if at least one version is non-empty.
            // Plugins added with null or empty versions get the shorter form below.
            if (function.ProductVersions.Any(v => !string.IsNullOrEmpty(v)))
            {
                // For example, a product with versions 2021 and 2022 gives four spaces, the
                // product label and name, "(2021, 2022)", then the function label, localized
                // plugin name, version label and version.
                return string.Format("    {0}: {1} ({2}): {3}: {4}. {5}: {6}",
                    Language.GetItem("product"),
                    function.Product,
                    function.GetProductVersionsString(),
                    Language.GetItem("function"),
                    Language.GetPluginLocalName(function.Name),
                    Language.GetItem("functionVersion"),
                    function.Version);
            }

            return string.Format("    {0}: {1}: {2}: {3}. {4}: {5}",
                Language.GetItem("product"),
                function.Product,
                Language.GetItem("function"),
                Language.GetPluginLocalName(function.Name),
                Language.GetItem("functionVersion"),
                function.Version);
        }

        /// <summary>
        /// Не сообщать об обновлениях для указанного продукта
        /// </summary>
        /// <param name="product">Продукт</param>
        public bool IgnoreMessageForProduct(string product)
        {
            // Null or empty product names are never ignored.
            if (string.IsNullOrEmpty(product))
                return false;

            // Lower-casing plus Contains makes the test case-insensitive and accepts any name
            // containing a product keyword. The first keyword that matches, in the order below,
            // decides.
            product = product.ToLower();

            // Если продукт не запущен, то сообщение не формируем
            if (product.Contains("autocad"))
            {
                // A product is ignored when storage holds no instances of it or none of them is
                // connected. A name matching no keyword is never ignored.
                if (_productStorage.Autocad.Count == 0 ||
                    _productStorage.Autocad.All(p => !p.IsConnected))
                    return true;
            }
            else if (product.Contains("revit"))
            {
                if (_productStorage.Revit.Count == 0 ||
                    _productStorage.Revit.All(p => !p.IsConnected))
                    return true;
            }
            else if (product.Contains("renga"))
            {
                if (_productStorage.Renga.Count == 0 ||
                    _productStorage.Renga.All(p => !p.IsConnected))
                    return true;
            }
            else if (product.Contains("nanocad"))
            {
                if (_productStorage.Nanocad.Count == 0 ||
                    _productStorage.Nanocad.All(p => !p.IsConnected))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Установленная функция для сообщения
        /// </summary>
        private class Function
        {
            /// <summary>
            /// Starts with a single host version; the Add methods of UpdateMessage append further
            /// ones.
            /// </summary>
            public Function(IPluginData pluginData)
            {
                Name = pluginData.Name;
                Version = pluginData.Version;
                Product = pluginData.ProductFor;
                ProductVersions = new List<string>(1) { pluginData.AvailProductExternalVersion };
            }

            public string Name { get; }

            public string Version { get; }

            public ProductFor Product { get; }

            public List<string> ProductVersions { get; }

            public string GetProductVersionsString()
            {
                // Versions are joined in the order they were added.
                return string.Join(", ", ProductVersions);
            }
        }
    }
}
