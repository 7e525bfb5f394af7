/*
 * Shows a window that lists the installed components and plugins with their local and server
 * versions, and loads everything once, after the window first renders. The loading runs in a fixed
 * order: it hooks the header spacer, adds the fixed component rows from files on disk, loads the
 * general versions, attaches server versions to those rows, and then adds plugin rows built from
 * the server list and local files. Server versions are matched to the component rows by Name, so
 * the rows must exist before the server data arrives. Each stage catches its own exceptions and
 * reports them through SetError, so a failing stage does not stop the later ones. The bound Items
 * collection is the shared state, and the search box filters it by setting each item's IsVisible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using rensaRen.Enums;
using rensaRen.Models;
using rensaRen.Models.PluginManager;
using rensaRen.Utils;
using rensaRen.Web;
using SupportedProducts;
using SupportedProducts.Products;

namespace rensaRen.UI
{
    public partial class ComponentsInfo
    {
        /// <summary>
        /// Collects every message passed to SetError. Nothing here clears it, so TbErrors shows all
        /// the errors from this window's load, one per line.
        /// </summary>
        private readonly List<string> _errors;
        /// <summary>
        /// Found once by HookListScrollViewer. It stays null if the grid template has no
        /// ScrollViewer, and then the header spacer width is always 0.
        /// </summary>
        private ScrollViewer _listScrollViewer;

        public ComponentsInfo()
        {
            InitializeComponent();
            rensaRen.Language.SetLanguageProvider(Resources);

            // Items is created here, before ContentRendered binds it to the grid, so the binding
            // always gets a non-null collection.
            _errors = new List<string>();
            Items = new ObservableCollection<ComponentInfoItem>();
            TbCurrentGeneralVersionHeader.Text = rensaRen.Language.GetCommonItem("currentGeneralVersion") + ":";
            TbRemoteGeneralVersionHeader.Text = rensaRen.Language.GetCommonItem("remoteGeneralVersion") + ":";
        }

        public ObservableCollection<ComponentInfoItem> Items { get; }

        private void ComponentsInfo_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The shared flag is true only between Loaded and Closed of this window.
            UpdaterHelpers.IsComponentsInfoOpen = true;
            LocalLogger.Add("[COMPONENTSINFO] Window opened");
        }

        private void ComponentsInfo_OnClosed(object sender, System.EventArgs e)
        {
            UpdaterHelpers.IsComponentsInfoOpen = false;
            LocalLogger.Add("[COMPONENTSINFO] Window closed");
        }

        /// <summary>
        /// Lets the borderless window be dragged by pressing the mouse on the border element.
        /// </summary>
        private void Border_OnMouseDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void BtClose_OnClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// This handler is async void, so the awaited stages run one after another on the UI
        /// thread. The grid stays dimmed with the loading text shown until the last stage ends. No
        /// stage here lets an exception escape, so the grid is always restored to full opacity.
        /// </summary>
        private async void ComponentsInfo_OnContentRendered(object sender, System.EventArgs e)
        {
            LocalLogger.Add("[COMPONENTSINFO] Loading components and versions");
            DataGrid.Opacity = 0.3;
            TbLoad.Visibility = Visibility.Visible;
            DataGrid.ItemsSource = Items;

            // Hooked before any rows are added, so the scroll changes caused by added rows keep
            // the spacer in step with the list.
            HookListScrollViewer();
            FillComponentsInfo();
            await LoadGeneralVersion();
            await CheckComponentsVersions();
            await CheckPluginVersions();
            DataGrid.Opacity = 1.0;
            TbLoad.Visibility = Visibility.Collapsed;
            // A final sync after all rows are in, covering the case where the scroll viewer was
            // never found and so no ScrollChanged events came.
            SyncHeaderScrollBarSpacer();
            LocalLogger.Add("[COMPONENTSINFO] Loading finished");
        }

        /// <summary>
        /// Listens to scroll position changes of the content ScrollViewer
        /// and drives the spacer column width of the header Grid,
        /// so that header columns exactly align with content ListBoxItem columns.
        /// </summary>
        private void HookListScrollViewer()
        {
            // Guards against subscribing to ScrollChanged a second time.
            if (_listScrollViewer != null) return;
            // Applies the template first, so the grid's visual tree exists before the search for
            // its ScrollViewer.
            DataGrid.ApplyTemplate();
            _listScrollViewer = FindVisualChild<ScrollViewer>(DataGrid);
            if (_listScrollViewer == null) return;
            // Any scroll change, including extent changes from added or removed rows, re-checks
            // whether the vertical bar is visible.
            _listScrollViewer.ScrollChanged += (_, _) => SyncHeaderScrollBarSpacer();
            SyncHeaderScrollBarSpacer();
        }

        private void SyncHeaderScrollBarSpacer()
        {
            // The spacer matches the system scrollbar width only while the vertical bar is
            // visible, and is 0 otherwise. This keeps the header columns over the same columns as
            // the rows.
            double targetWidth =
                _listScrollViewer != null
                && _listScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible
                    ? SystemParameters.VerticalScrollBarWidth
                    : 0;
            // The 0.1 tolerance skips assigning an equal width. For example, 17 against 17 is
            // skipped, while 0 against 17 sets a new GridLength.
            if (Math.Abs(ScrollBarSpacer.Width.Value - targetWidth) > 0.1)
                ScrollBarSpacer.Width = new GridLength(targetWidth);
        }

        /// <summary>
        /// Searches depth-first. Each child is tested before its own descendants, so the first
        /// match in child order is returned, and null comes back when there is none.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild) return typedChild;
                T result = FindVisualChild<T>(child);
                if (result != null) return result;
            }

            return null;
        }

        /// <summary>
        /// Adds the fixed rows in this order: AutoUpdater, AutoCAD, Revit, Renga, nanoCAD, Data,
        /// DwgBase. An exception stops the remaining rows, but rows already added stay in Items.
        /// </summary>
        private void FillComponentsInfo()
        {
            try
            {
                Items.Add(new ComponentInfoItem(
                    "AutoUpdater",
                    rensaRen.Language.GetItem("c2"),
                    Assembly.GetExecutingAssembly().GetName().Version));

                // Only DLLs directly in the extensions folder are looked at, not those in
                // subfolders.
                var extensionFiles = Directory.GetFiles(
                    UpdaterSettings.ExtensionsDirectory, "*.dll", SearchOption.TopDirectoryOnly);

                // Takes the last path, in the order GetFiles returned, that contains "modplus_"
                // but none of the Revit, Renga or nanoCAD markers. The Renga marker has no
                // trailing underscore here, so any "modplus_renga" name is left out. When nothing
                // matches, the empty string makes File.Exists false and the version null.
                var autocadModuleFile = extensionFiles
                    .LastOrDefault(
                        f => f.ToLower().Contains("modplus_")
                             && !f.ToLower().Contains("modplus_revit_")
                             && !f.ToLower().Contains("modplus_renga")
                             && !f.ToLower().Contains("modplus_nanocad_"))
                    ?? string.Empty;
                var autocadModule = new ComponentInfoItem(
                    "AutocadModule",
                    rensaRen.Language.GetItem("c3"),
                    File.Exists(autocadModuleFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(autocadModuleFile).FileVersion) : null);
                Items.Add(autocadModule);

                // The Revit, Renga and nanoCAD modules each use the last file containing their own
                // marker, and get a null version when none is found.
                var revitModuleFile = extensionFiles.LastOrDefault(f => f.ToLower().Contains("modplus_revit_")) ?? string.Empty;
                var revitModule = new ComponentInfoItem(
                    "RevitModule",
                    rensaRen.Language.GetItem("c4"),
                    File.Exists(revitModuleFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(revitModuleFile).FileVersion) : null);
                Items.Add(revitModule);

                var rengaModuleFile = extensionFiles.LastOrDefault(f => f.ToLower().Contains("modplus_renga_")) ?? string.Empty;
                var rengaModule = new ComponentInfoItem(
                    "RengaModule",
                    rensaRen.Language.GetItem("c5"),
                    File.Exists(rengaModuleFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(rengaModuleFile).FileVersion) : null);
                Items.Add(rengaModule);

                var nanocadModuleFile = extensionFiles.LastOrDefault(f => f.ToLower().Contains("modplus_nanocad_")) ?? string.Empty;
                var nanocadModule = new ComponentInfoItem(
                    "NanocadModule",
                    rensaRen.Language.GetItem("c8"),
                    File.Exists(nanocadModuleFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(nanocadModuleFile).FileVersion) : null);
                Items.Add(nanocadModule);

                // The Data row takes its version from mpBaseInt.dll in the Data folder under the
                // current directory.
                var dataFile = Path.Combine(UpdaterSettings.CurDir, "Data", "mpBaseInt.dll");
                var data = new ComponentInfoItem(
                    "Data",
                    rensaRen.Language.GetItem("h34"),
                    File.Exists(dataFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(dataFile).FileVersion) : null);
                Items.Add(data);

                var dwgBaseFile = Path.Combine(UpdaterSettings.DwgBaseDirectory, "mpDwgBase.xml");
                // Starts with a null version. It is replaced only when the XML root has a
                // non-empty version attribute, for example version="1.2.3" gives 1.2.3.
                var dwgBase = new ComponentInfoItem("DwgBase", rensaRen.Language.GetItem("h35"), null);
                if (File.Exists(dwgBaseFile))
                {
                    // A missing root or attribute gives null through the null-conditional chain,
                    // so the row keeps its null version.
                    string dwgBaseVersion = XDocument.Load(dwgBaseFile).Root?.Attribute("version")?.Value;
                    if (!string.IsNullOrEmpty(dwgBaseVersion))
                        dwgBase = new ComponentInfoItem("DwgBase", rensaRen.Language.GetItem("h35"), Version.Parse(dwgBaseVersion));
                }

                Items.Add(dwgBase);
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[COMPONENTSINFO] ERROR reading local components: {exception}");
                SetError(rensaRen.Language.GetItem("err2") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Gets the server component list and copies each component's version to the rows whose
        /// Name matches its type. Component types not handled in the switch are ignored. If the
        /// server sends a type twice, the later entry's version wins.
        /// </summary>
        private async Task CheckComponentsVersions()
        {
            try
            {
                using (var apiClient = await UpdateApiClient.CreateClientAsync(60))
                {
                    var components = await apiClient.GetAllComponents();
                    foreach (var component in components)
                    {
                        switch (component.ComponentType)
                        {
                            case ComponentType.AutoUpdater:
                                foreach (var item in Items.Where(c => c.Name == "AutoUpdater"))
                                    item.RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtAutocadDlls:
                                foreach (var item in Items.Where(c => c.Name == "AutocadModule"))
                                    item.RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtRevitDlls:
                                foreach (var item in Items.Where(c => c.Name == "RevitModule"))
                                    item.RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtRengaDlls:
                                foreach (var item in Items.Where(c => c.Name == "RengaModule"))
                                    item.RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtNanocadDlls:
                                foreach (var item in Items.Where(c => c.Name == "NanocadModule"))
                                    item.RemoteVersion = component.Version;
                                break;
                            case ComponentType.Data:
                                foreach (var item in Items.Where(c => c.Name == "Data"))
                                    item.RemoteVersion = component.Version;
                                break;
                            case ComponentType.DwgBase:
                                foreach (var item in Items.Where(c => c.Name == "DwgBase"))
                                    item.RemoteVersion = component.Version;
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[COMPONENTSINFO] ERROR requesting components from server: {exception}");
                SetError(rensaRen.Language.GetItem("err3") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Builds the plugin rows in a local list and adds them to Items only at the end. An
        /// exception anywhere before that leaves Items with no plugin rows at all, though the error
        /// is still reported.
        /// </summary>
        private async Task CheckPluginVersions()
        {
            try
            {
                var productStorage = new ProductStorage();
                var plugins = new List<ComponentInfoItem>();
                // All DLLs under the Functions folder, subfolders included, are the candidates for
                // local plugin files.
                var pluginFiles = Directory.GetFiles(
                    Path.Combine(UpdaterSettings.CurDir, "Functions"), "*.dll",
                    SearchOption.AllDirectories);
                using (var apiClient = await UpdateApiClient.CreateClientAsync(60))
                {
                    var serverPlugins = await apiClient.GetAllFunctions();
                    foreach (var plugin in serverPlugins)
                    {
                        #region External version

                        // Used when the server names at least one non-blank product version for
                        // the plugin. Each such version gives or extends a row.
                        if (plugin.AvailProductExternalVersion != null && plugin.AvailProductExternalVersion.Any(v => !string.IsNullOrWhiteSpace(v)))
                        {
                            foreach (string availPrdVersion in plugin.AvailProductExternalVersion.Where(v => !string.IsNullOrWhiteSpace(v)))
                            {
                                // A version is skipped unless an installed product of the plugin's
                                // family has it. AutoCAD, Revit and nanoCAD compare for exact
                                // equality, while Renga uses the matching helper.
                                if (plugin.ProductFor == ProductFor.AutoCAD && productStorage.Autocad.All(p => p.ExternalVersion != availPrdVersion)) continue;
                                if (plugin.ProductFor == ProductFor.Revit && productStorage.Revit.All(p => p.ExternalVersion != availPrdVersion)) continue;
                                if (plugin.ProductFor == ProductFor.Renga && productStorage.Renga.All(p => !ProductHelpers.IsPluginVersionMatchProductVersion(availPrdVersion, p.ExternalVersion, "renga"))) continue;
                                if (plugin.ProductFor == ProductFor.nanoCAD && productStorage.Nanocad.All(p => p.ExternalVersion != availPrdVersion)) continue;

                                string localFile = string.Empty;
                                // The local file is the first path containing both the plugin name
                                // and the product version whose file ProductName is exactly
                                // "ModPlus". Otherwise the file stays empty and the version null.
                                foreach (string pluginFile in pluginFiles)
                                {
                                    if (pluginFile.ToLower().Contains(plugin.Name.ToLower())
                                        && pluginFile.ToLower().Contains(availPrdVersion))
                                    {
                                        var fileInfo = FileVersionInfo.GetVersionInfo(pluginFile);
                                        if (!string.IsNullOrEmpty(fileInfo.ProductName)
                                            && fileInfo.ProductName.Equals("ModPlus"))
                                        {
                                            localFile = pluginFile;
                                            break;
                                        }
                                    }
                                }

                                var localName = $"{plugin.ProductFor}: {rensaRen.Language.GetPluginLocalName(plugin.Name)}";
                                var version = File.Exists(localFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(localFile).FileVersion) : null;
                                // Checking that an object with identical properties exists
                                var existedItem = plugins.FirstOrDefault(p => p.LocalName == localName && p.Version == version);
                                if (existedItem == null)
                                {
                                    var newItem = new ComponentInfoItem(
                                        plugin.Name,
                                        localName,
                                        version,
                                        plugin.ProductFor)
                                    {
                                        RemoteVersion = plugin.Version
                                    };
                                    newItem.ProductVersions.Add(availPrdVersion);
                                    plugins.Add(newItem);
                                }
                                else
                                {
                                    existedItem.ProductVersions.Add(availPrdVersion);
                                }
                            }
                        }
                        else
                        {
                            // no product specified
                            if (productStorage.Renga.Any()) // only for renga because autocad used new version format
                            {
                                var localFile = string.Empty;
                                foreach (var pluginFile in pluginFiles)
                                {
                                    if (pluginFile.ToLower().Contains(plugin.Name.ToLower()))
                                    {
                                        var fileInfo = FileVersionInfo.GetVersionInfo(pluginFile);
                                        if (!string.IsNullOrEmpty(fileInfo.ProductName)
                                            && fileInfo.ProductName.Equals("ModPlus"))
                                        {
                                            localFile = pluginFile;
                                            break;
                                        }
                                    }
                                }

                                plugins.Add(new ComponentInfoItem(
                                    plugin.Name,
                                    $"{plugin.ProductFor}: {rensaRen.Language.GetPluginLocalName(plugin.Name)}",
                                    File.Exists(localFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(localFile).FileVersion) : null,
                                    plugin.ProductFor)
                                {
                                    RemoteVersion = plugin.Version
                                });
                            }
                        }

                        #endregion
                    }
                }

                // Adds local plugins missing from the server list. For each family with installed
                // products, a file with ProductName "ModPlus" whose name has no published row for
                // that family becomes a NotPublished row.
                var plFor = new[] { ProductFor.AutoCAD, ProductFor.Revit, ProductFor.Renga, ProductFor.nanoCAD };
                foreach (var pf in plFor)
                {
                    var anyProduct = HasProducts(productStorage, pf);
                    if (anyProduct)
                    {
                        var noPublishedPlugins = PluginUtils.GetLocalPluginFiles(pf);
                        foreach (LocalPluginFile localFile in noPublishedPlugins)
                        {
                            if (!string.IsNullOrEmpty(localFile.ProductName)
                                && localFile.ProductName.Equals("ModPlus")
                                && plugins.Any(p => !p.NotPublished && p.Name == localFile.Name && p.ProductFor == pf) == false)
                            {
                                var localName = $"{pf}: {rensaRen.Language.GetPluginLocalName(localFile.Name)}";
                                // Unpublished files with the same name and family share one row. A
                                // product version is added only if it is non-empty and not already
                                // listed.
                                var existedItem = plugins.FirstOrDefault(p => p.NotPublished && p.Name == localFile.Name && p.ProductFor == pf);
                                if (existedItem != null)
                                {
                                    if (!string.IsNullOrEmpty(localFile.ProductVersion)
                                        && !existedItem.ProductVersions.Contains(localFile.ProductVersion))
                                        existedItem.ProductVersions.Add(localFile.ProductVersion);
                                }
                                else
                                {
                                    var newItem = new ComponentInfoItem(
                                        localFile.Name,
                                        localName,
                                        localFile.Version,
                                        pf)
                                    {
                                        NotPublished = true
                                    };
                                    if (!string.IsNullOrEmpty(localFile.ProductVersion))
                                        newItem.ProductVersions.Add(localFile.ProductVersion);
                                    plugins.Add(newItem);
                                }
                            }
                        }
                    }
                }

                // Plugin rows come after the component rows, sorted by product family and then by
                // Title.
                foreach (var item in plugins.OrderBy(p => p.ProductFor).ThenBy(p => p.Title))
                {
                    Items.Add(item);
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[COMPONENTSINFO] ERROR requesting plugins from server: {exception}");
                SetError(rensaRen.Language.GetItem("err4") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// The current general version is worked out from the server function list through
        /// GetMissedPlugins and VersionUtils, and the remote one comes from the server. If the
        /// first step throws, the remote text is not set.
        /// </summary>
        private async Task LoadGeneralVersion()
        {
            try
            {
                using (var apiClient = await UpdateApiClient.CreateClientAsync(60))
                {
                    var serverPlugins = await apiClient.GetAllFunctions();
                    TbCurrentGeneralVersion.Text = VersionUtils.GetGeneralVersion(UpdaterHelpers.GetMissedPlugins(serverPlugins).ToList())
                        .ToString();
                    TbRemoteGeneralVersion.Text = (await apiClient.GetGeneralVersion()).ToString();
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[COMPONENTSINFO] ERROR getting general version: {exception}");
                SetError(rensaRen.Language.GetItem("err21") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Adds the message to the shared list and shows the whole list, so earlier errors stay
        /// visible.
        /// </summary>
        private void SetError(string error)
        {
            _errors.Add(error);
            TbErrors.Text = string.Join(Environment.NewLine, _errors);
            TbErrors.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// An empty box shows all rows, and "*" (after trimming) shows only rows with a version
        /// alert. Any other text shows rows whose Title contains it, ignoring case, so "rev"
        /// matches "Revit: ...". Whitespace-only text is not trimmed for matching, so it matches
        /// only titles containing that exact whitespace.
        /// </summary>
        private void TbSearch_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(TbSearch.Text))
                foreach (var item in Items)
                    item.IsVisible = true;
            else if (TbSearch.Text.Trim() == "*")
            {
                foreach (var item in Items)
                    item.IsVisible = item.IsVisibleVersionAlert;
            }
            else
            {
                foreach (var item in Items)
                    item.IsVisible = item.Title.IndexOf(
                        TbSearch.Text, StringComparison.InvariantCultureIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Tells whether ProductStorage holds at least one product of the family. Families not
        /// listed here give false, so no unpublished rows are built for them.
        /// </summary>
        private static bool HasProducts(ProductStorage productStorage, ProductFor pf)
        {
            switch (pf)
            {
                case ProductFor.AutoCAD:
                    return productStorage.Autocad.Any();
                case ProductFor.Revit:
                    return productStorage.Revit.Any();
                case ProductFor.Renga:
                    return productStorage.Renga.Any();
                case ProductFor.nanoCAD:
                    return productStorage.Nanocad.Any();
                default:
                    return false;
            }
        }
    }
}
