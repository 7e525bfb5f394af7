/*
 * Builds a window that lists installed and server versions of the updater's components and
 * plugins, with a text filter. Once the content is rendered, FillComponentsInfo adds up to seven
 * local rows read from file versions and an XML attribute. LoadGeneralVersion then fills the two
 * general-version text blocks, CheckComponentsVersions attaches server versions to those rows by
 * name, and CheckPluginVersions appends plugin rows. Each step reports failures through SetError
 * into a shared list instead of throwing, so later steps still run. Items is the observable
 * collection bound to the grid.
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
using System.Xml.Linq;
using rensaRen.Models;
using SupportedProducts;
using SupportedProducts.Products;
using rensaRen.Web;
using rensaRen.Web.Dto;
using rensaRen.Enums;

namespace rensaRen.Xaml
{
    /// <summary>
    /// Информация об обновляемых компонентах
    /// </summary>
    public partial class ComponentsInfo
    {
        /// <summary>
        /// Every message passed to SetError is kept for the window's lifetime, so each new error
        /// redisplays all earlier ones.
        /// </summary>
        private readonly List<string> _errors;
        public ComponentsInfo()
        {
            InitializeComponent();
            rensaRen.Language.SetLanguageProvider(Resources);
            _errors = new List<string>();
            // Created in the constructor because the rendered handler binds the grid to it and
            // every loader appends to it.
            Items = new ObservableCollection<ComponentInfoItem>();
            TbCurrentGeneralVersionHeader.Text = rensaRen.Language.GetCommonItem("currentGeneralVersion") + ":";
            TbRemoteGeneralVersionHeader.Text = rensaRen.Language.GetCommonItem("remoteGeneralVersion") + ":";
        }

        public ObservableCollection<ComponentInfoItem> Items{ get; }

        private void ComponentsInfo_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Mirrors whether this window is open through a shared static flag, cleared again in
            // the Closed handler.
            UpdaterHelpers.IsComponentsInfoOpen = true;
        }

        private void ComponentsInfo_OnClosed(object sender, EventArgs e)
        {
            UpdaterHelpers.IsComponentsInfoOpen = false;
        }

        private async void ComponentsInfo_OnContentRendered(object sender, EventArgs e)
        {
            // Dims the grid to 30% opacity and shows the loading text while the steps run; the
            // restore at the end is reached even on failure because every step catches its own
            // exceptions.
            DataGrid.Opacity = .3;
            TbLoad.Visibility = Visibility.Visible;
            DataGrid.ItemsSource = Items;
            // Must run first because CheckComponentsVersions looks up rows by the fixed names
            // added here, and plugin rows are appended after these.
            FillComponentsInfo();
            await LoadGeneralVersion();
            await CheckComponentsVersions();
            await CheckPluginVersions();

            DataGrid.Opacity = 1;
            TbLoad.Visibility = Visibility.Collapsed;
        }

        #region Проверка существующих версий

        /// <summary>
        /// Each row's version comes from the file's FileVersion when the file exists and is
        /// otherwise null; a version string that Version.Parse rejects throws, the catch reports
        /// err2, and the rows after the failing one are not added.
        /// </summary>
        private void FillComponentsInfo()
        {
            try
            {
                string curPath = Path.Combine(UpdaterSettings.CurDir, "mpConfig.exe");
                var configuratorItem = new ComponentInfoItem(
                    "Configurator", 
                    rensaRen.Language.GetItem("c1"),
                    File.Exists(curPath)
                        ? Version.Parse(FileVersionInfo.GetVersionInfo(curPath).FileVersion)
                        : null);
                Items.Add(configuratorItem);

                var autoUpdaterItem = new ComponentInfoItem(
                    "AutoUpdater",
                    rensaRen.Language.GetItem("c2"),
                    Assembly.GetExecutingAssembly().GetName().Version);
                Items.Add(autoUpdaterItem);

                // Only the top level of the extensions directory is searched; when several DLLs
                // match a filter, LastOrDefault takes the last one in GetFiles order.
                var allDlls = Directory.GetFiles(UpdaterSettings.ExtensionsDirectory, "*.dll", SearchOption.TopDirectoryOnly);

                // Accepts names with the generic prefix but excludes the two more specific
                // prefixes used by the next two rows; no match gives an empty path, which
                // File.Exists rejects, so the version stays null.
                curPath = allDlls
                    .LastOrDefault(f => f.ToLower().Contains("modplus_") &&
                                        !f.ToLower().Contains("modplus_revit_") &&
                                        !f.ToLower().Contains("modplus_renga")) ?? string.Empty;
                var autocadExtItem = new ComponentInfoItem(
                    "AutocadModule",
                    rensaRen.Language.GetItem("c3"),
                    File.Exists(curPath)
                        ? Version.Parse(FileVersionInfo.GetVersionInfo(curPath).FileVersion)
                        : null);
                Items.Add(autocadExtItem);

                curPath = allDlls.LastOrDefault(f => f.ToLower().Contains("modplus_revit_")) ?? string.Empty;
                var revitExtItem = new ComponentInfoItem(
                    "RevitModule",
                    rensaRen.Language.GetItem("c4"),
                    File.Exists(curPath)
                        ? Version.Parse(FileVersionInfo.GetVersionInfo(curPath).FileVersion)
                        : null);
                Items.Add(revitExtItem);

                curPath = allDlls.LastOrDefault(f => f.ToLower().Contains("modplus_renga")) ?? string.Empty;
                var rengaExtItem = new ComponentInfoItem(
                    "RengaModule",
                    rensaRen.Language.GetItem("c5"),
                    File.Exists(curPath)
                        ? Version.Parse(FileVersionInfo.GetVersionInfo(curPath).FileVersion)
                        : null);
                Items.Add(rengaExtItem);

                curPath = Path.Combine(UpdaterSettings.CurDir, "Data", "mpBaseInt.dll");
                var dataItem = new ComponentInfoItem(
                    "Data",
                    rensaRen.Language.GetItem("c6"),
                    File.Exists(curPath)
                        ? Version.Parse(FileVersionInfo.GetVersionInfo(curPath).FileVersion)
                        : null);
                Items.Add(dataItem);

                curPath = Path.Combine(UpdaterSettings.DwgBaseDirectory, "mpDwgBase.xml");
                // Starts with a null version and is replaced only when the XML root has a
                // non-empty version attribute, so a missing file or attribute still yields a row.
                var dwgBaseItem = new ComponentInfoItem("DwgBase", rensaRen.Language.GetItem("c7"), null);
                if (File.Exists(curPath))
                {
                    string version = XDocument.Load(curPath).Root?.Attribute("version")?.Value;
                    if (!string.IsNullOrEmpty(version))
                    {
                        dwgBaseItem = new ComponentInfoItem(
                            "DwgBase",
                            rensaRen.Language.GetItem("c7"),
                            Version.Parse(version));
                    }
                }

                Items.Add(dwgBaseItem);
            }
            catch (Exception exception)
            {
                SetError(rensaRen.Language.GetItem("err2") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Each server component is matched to its row by type, and types not listed are ignored;
        /// if FillComponentsInfo stopped early and a row is absent, First throws and the catch
        /// reports err3, keeping assignments already made.
        /// </summary>
        private async Task CheckComponentsVersions()
        {
            try
            {
                using (var apiClient = await UpdateApiClient.CreateClientAsync())
                {
                    var components = await apiClient.GetAllComponents();
                    foreach (var component in components)
                    {
                        switch (component.ComponentType)
                        {
                            case ComponentType.Configurator:
                                Items.First(c => c.Name == "Configurator").RemoteVersion = component.Version;
                                break;
                            case ComponentType.AutoUpdater:
                                Items.First(c => c.Name == "AutoUpdater").RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtAutocadDlls:
                                Items.First(c => c.Name == "AutocadModule").RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtRevitDlls:
                                Items.First(c => c.Name == "RevitModule").RemoteVersion = component.Version;
                                break;
                            case ComponentType.ExtRengaDlls:
                                Items.First(c => c.Name == "RengaModule").RemoteVersion = component.Version;
                                break;
                            case ComponentType.Data:
                                Items.First(c => c.Name == "Data").RemoteVersion = component.Version;
                                break;
                            case ComponentType.DwgBase:
                                Items.First(c => c.Name == "DwgBase").RemoteVersion = component.Version;
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SetError(rensaRen.Language.GetItem("err3") + ": " + exception.Message);
            }
        }

        private async Task CheckPluginVersions()
        {
            try
            {
                // Holds the locally installed products, used below to skip product versions that
                // are not installed.
                var productStorage = new ProductStorage();
                var plugins = new List<ComponentInfoItem>();
                using (var apiClient = await UpdateApiClient.CreateClientAsync())
                {
                    var allFunctions = await apiClient.GetAllFunctions();
                    foreach (var function in allFunctions)
                    {
                        // Functions with at least one non-blank product version get rows per
                        // installed version; the others are listed only when the storage's third
                        // product list is non-empty.
                        var prVersions = function.AvailProductExternalVersion;
                        if (prVersions != null && prVersions.Any(v => !string.IsNullOrWhiteSpace(v)))
                        {
                            foreach (var availPrdVersion in prVersions.Where(v => !string.IsNullOrWhiteSpace(v)))
                            {
                                if (function.ProductFor == ProductFor.AutoCAD)
                                {
                                    // A version is kept only when some installed product in the
                                    // first list has the same ExternalVersion; otherwise the loop
                                    // moves on to the next version.
                                    if (!productStorage.Autocad.All(p => p.ExternalVersion != availPrdVersion))
                                    {
                                        // installed, parse it
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else if (function.ProductFor == ProductFor.Revit)
                                {
                                    // Same test against the second product list; functions for any
                                    // other product skip the check and are parsed for every listed
                                    // version.
                                    if (productStorage.Revit.All(p => p.ExternalVersion != availPrdVersion))
                                    {
                                        continue; // NOT installed, no parse
                                    }
                                }

                                // parse installed functions
                                string curFuncFile = string.Empty;
                                // Recursively scans the Functions folder for a DLL whose lowered
                                // path contains both the lowered function name and the version
                                // string, and takes the first whose ProductName equals the fixed
                                // product name; if none qualifies, curFuncFile stays empty and the
                                // local version is null.
                                foreach (var funcFile in Directory.GetFiles(
                                    Path.Combine(UpdaterSettings.CurDir, "Functions"), "*.dll",
                                    SearchOption.AllDirectories))
                                {
                                    if (funcFile.ToLower().Contains(function.Name.ToLower()) &&
                                        funcFile.ToLower().Contains(availPrdVersion))
                                    {
                                        var fileVi = FileVersionInfo.GetVersionInfo(funcFile);
                                        if (!string.IsNullOrEmpty(fileVi.ProductName) && fileVi.ProductName.Equals("ModPlus"))
                                        {
                                            curFuncFile = funcFile;
                                            break;
                                        }
                                    }
                                }

                                string localName =
                                    $"{function.ProductFor}: {rensaRen.Language.GetPluginLocalName(function.Name)}";
                                var version = File.Exists(curFuncFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(curFuncFile).FileVersion) : null;
                                // Rows merge by display name and local version, and Version
                                // equality compares values, with two nulls equal; for example,
                                // versions A and B with no installed file end up in one row with a
                                // null version and ProductVersions A and B, while differing local
                                // versions give separate rows.
                                var item = plugins.FirstOrDefault(p => p.LocalName == localName && p.Version == version);
                                if (item == null)
                                {
                                    item = new ComponentInfoItem(
                                        function.Name,
                                        localName,
                                        version,
                                        function.ProductFor)
                                    {
                                        RemoteVersion = function.Version
                                    };
                                    item.ProductVersions.Add(availPrdVersion);
                                    plugins.Add(item);
                                }
                                else
                                {
                                    item.ProductVersions.Add(availPrdVersion);
                                }
                            }
                        }
                        else if (productStorage.Renga.Any())
                        {
                            // Without product versions, the search matches on function name alone
                            // and a new row is always added, with no merging.
                            string curFuncFile = string.Empty;
                            foreach (var funcFile in Directory.GetFiles(
                                Path.Combine(UpdaterSettings.CurDir, "Functions"), "*.dll",
                                SearchOption.AllDirectories))
                            {
                                if (funcFile.ToLower().Contains(function.Name.ToLower()))
                                {
                                    var fileVi = FileVersionInfo.GetVersionInfo(funcFile);
                                    if (!string.IsNullOrEmpty(fileVi.ProductName) && fileVi.ProductName.Equals("ModPlus"))
                                    {
                                        curFuncFile = funcFile;
                                        break;
                                    }
                                }
                            }

                            string localName =
                                $"{function.ProductFor}: {rensaRen.Language.GetPluginLocalName(function.Name)}";
                            plugins.Add(new ComponentInfoItem(
                                function.Name,
                                localName,
                                File.Exists(curFuncFile) ? Version.Parse(FileVersionInfo.GetVersionInfo(curFuncFile).FileVersion) : null,
                                function.ProductFor)
                            {
                                RemoteVersion = function.Version
                            });
                        }
                    }
                }

                // Sorted by ProductFor, then Title, and appended after the component rows only at
                // the end, so a failure during the loop adds no plugin rows.
                foreach (var componentInfoItem in plugins
                    .OrderBy(p => p.ProductFor)
                    .ThenBy(p => p.Title))
                {
                    Items.Add(componentInfoItem);
                }
            }
            catch (Exception exception)
            {
                SetError(rensaRen.Language.GetItem("err4") + ": " + exception.Message);
            }
        }

        /// <summary>
        /// The local general version is computed by VersionUtils.GetGeneralVersion from the list
        /// GetMissedPlugins returns for the server's functions, and the remote one is read from the
        /// server; a failure leaves both texts unchanged and reports err21.
        /// </summary>
        private async Task LoadGeneralVersion()
        {
            try
            {
                using (var apiClient = await UpdateApiClient.CreateClientAsync())
                {
                    TbCurrentGeneralVersion.Text =
                        VersionUtils.GetGeneralVersion(
                            UpdaterHelpers.GetMissedPlugins(await apiClient.GetAllFunctions()).ToList()).ToString();
                    TbRemoteGeneralVersion.Text = (await apiClient.GetGeneralVersion()).ToString();
                }
            }
            catch (Exception exception)
            {
                SetError(rensaRen.Language.GetItem("err21") + ": " + exception.Message);
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the whole error text from the list on every call, one message per line, and
        /// shows the block, which is never hidden again.
        /// </summary>
        private void SetError(string error)
        {
            _errors.Add(error);
            TbErrors.Text = string.Join(Environment.NewLine, _errors);
            TbErrors.Visibility = Visibility.Visible;
        }

        private void TbSearch_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty filter shows every row; otherwise a row stays visible when its Title
            // contains the text, compared case-insensitively under the invariant culture.
            if (string.IsNullOrEmpty(TbSearch.Text))
            {
                foreach (var item in Items)
                {
                    item.IsVisible = true;
                }
            }
            else
            {
                foreach (var item in Items)
                {
                    item.IsVisible = item.Title.IndexOf(TbSearch.Text, StringComparison.InvariantCultureIgnoreCase) >= 0;
                }
            }
        }
    }
}
