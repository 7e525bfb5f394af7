/*
 * Drives a plugin manager window. It builds the product list and their installed versions, loads
 * published plugin data and the user's licences from remote services, and fills each selected
 * product version with plugins merged from that remote data and from local plugin files. The class
 * listens to its own PropertyChanged event, so choosing a ProductVersion fills that version once
 * and then applies the paid, free, not-installed and search filters. Installing downloads an
 * installation package for each target, unpacks it and then rebuilds menus. Changing Product
 * starts a check that blocks management while that product is running. A version filled before
 * OnLoaded sets HasConnection gets plugins from local files alone, and it is not refilled later.
 */
using rensaRen.Enums;
using rensaRen.Infrastructure;
using rensaRen.Models.PluginManager;
using rensaRen.Utils;
using rensaRen.Web;
using rensaRen.Web.Dto;
using Microsoft.Win32;
using SupportedProducts.Products;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace rensaRen.UI
{
    /// <summary>
    /// View model shared by the window's bindings and commands; all work runs on the calling
    /// context, since awaits here are not configured away from it.
    /// </summary>
    internal class PluginManagerContext : ObservableObject
    {
        /// <summary>
        /// Published entries from the remote function list; stays null until OnLoaded gets that
        /// far.
        /// </summary>
        private List<PluginDto> _remotePlugins;
        /// <summary>
        /// Set before the first await in OnLoaded, so a second call made while loading is still
        /// running also returns at once.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// This flag and the next one exclude each other: the setter of either clears the other's
        /// field when set to true.
        /// </summary>
        private bool _showOnlyPaidPlugins;
        private bool _showOnlyFreePlugins;
        /// <summary>
        /// Filled in OnLoaded only when the registry holds a nonzero user id; while it is null,
        /// HasLicense returns false for every plugin.
        /// </summary>
        private UserInfoResponseDto _userInfo;
        /// <summary>
        /// Incremented by each running check; a check that resumes and finds a different number
        /// drops its own result.
        /// </summary>
        private int _productCheckVersion;

        /// <summary>
        /// Starts true so the view shows loading until the finally block in OnLoaded clears it.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// For every ProductFor value, builds a Product with one ProductVersion per external
        /// version that ProductStorage reports; products with no versions are left out of Products.
        /// </summary>
        public PluginManagerContext()
        {
            Products = new List<Product>();

            var productStorage = new ProductStorage();

            foreach (var productFor in Enum.GetValues(typeof(ProductFor)).OfType<ProductFor>())
            {
                var product = new Product(productFor);

                var versions = productStorage.GetExternalVersions(product.Name, false);
                foreach (var version in versions)
                {
                    var productVersion = new ProductVersion(version);
                    product.Versions.Add(productVersion);
                }

                // With two or more versions, an aggregate entry built from a copy of them goes
                // first; for example, versions A and B give [All(A,B), A, B], while a single
                // version gets no aggregate.
                if (product.Versions.Count > 1)
                    product.Versions.Insert(0, ProductVersion.CreateAllVersions(product.Versions.ToList()));

                if (product.Versions.Any())
                    Products.Add(product);
            }

            // Self-subscription: the notification raised by the ProductVersion setter reaches
            // OnPropertyChanged below, which fills and filters the chosen version.
            PropertyChanged += OnPropertyChanged;
        }

        public List<Product> Products { get; }

        private Product _product;
        public Product Product
        {
            get => _product;
            set
            {
                if (_product == value)
                    return;
                _product = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsProductAvailable));
                OnPropertyChanged(nameof(ProductRunningMessage));
                // Not awaited, so the setter returns at once; IsProductAvailable stays false until
                // the check clears IsCheckingProductRunning.
                _ = CheckProductRunningAsync(false);
            }
        }

        private ProductVersion _productVersion;
        public ProductVersion ProductVersion
        {
            get => _productVersion;
            set
            {
                if (_productVersion == value)
                    return;
                _productVersion = value;
                OnPropertyChanged();
                // AllCount and the selection flags are computed from ProductVersion, so the view
                // is told to reread them; the filling itself happens in the PropertyChanged
                // handler.
                OnPropertyChanged(nameof(AllCount));
                OnPropertyChanged(nameof(IsProductVersionSelected));
                OnPropertyChanged(nameof(IsAllVersionsSelected));
                OnPropertyChanged(nameof(IsVisibleSelectProductMessage));
            }
        }

        public bool IsProductVersionSelected => ProductVersion != null;

        public bool IsAllVersionsSelected => ProductVersion?.IsAll == true;

        public string AllVersionsMessage => Language.GetItem("h127");

        private bool _isCheckingProductRunning;
        public bool IsCheckingProductRunning
        {
            get => _isCheckingProductRunning;
            private set
            {
                if (_isCheckingProductRunning == value)
                    return;

                _isCheckingProductRunning = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsProductAvailable));
            }
        }

        private bool _isProductRunning;
        public bool IsProductRunning
        {
            get => _isProductRunning;
            private set
            {
                if (_isProductRunning == value)
                    return;

                _isProductRunning = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsProductAvailable));
                OnPropertyChanged(nameof(IsVisibleSelectProductMessage));
            }
        }

        /// <summary>
        /// False while a check is still pending, so actions stay blocked until the running state is
        /// known.
        /// </summary>
        public bool IsProductAvailable => Product != null && !IsCheckingProductRunning && !IsProductRunning;

        public string ProductRunningMessage => Product != null
            ? string.Format(Language.GetItem("h139"), Product.Name)
            : string.Empty;

        /// <summary>
        /// Passes true so IsProductRunning keeps its current value during the recheck; the command
        /// is disabled while any check is in progress.
        /// </summary>
        public ICommand RecheckProductRunningCommand =>
            new RelayCommand(
                () => CheckProductRunningAsync(true),
                _ => !IsCheckingProductRunning);

        /// <summary>
        /// The prompt to pick a version is hidden while the product is running, because the running
        /// message takes its place.
        /// </summary>
        public bool IsVisibleSelectProductMessage => !IsProductVersionSelected && !IsProductRunning;

        private bool _hasConnection;
        public bool HasConnection
        {
            get => _hasConnection;
            set
            {
                if (_hasConnection == value)
                    return;
                _hasConnection = value;
                OnPropertyChanged();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value)
                    return;
                _isLoading = value;
                OnPropertyChanged();
            }
        }

        private bool _isInstalling;
        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                if (_isInstalling == value)
                    return;
                _isInstalling = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Setting this to true clears the free-only field directly rather than through its setter,
        /// so FilterPlugins runs once; setting it to false leaves the free-only flag as it was.
        /// </summary>
        public bool ShowOnlyPaidPlugins
        {
            get => _showOnlyPaidPlugins;
            set
            {
                if (_showOnlyPaidPlugins == value)
                    return;

                _showOnlyPaidPlugins = value;
                OnPropertyChanged();

                if (value)
                {
                    _showOnlyFreePlugins = false;
                    OnPropertyChanged(nameof(ShowOnlyFreePlugins));
                }

                FilterPlugins();
            }
        }

        /// <summary>
        /// Mirror of ShowOnlyPaidPlugins with the roles swapped.
        /// </summary>
        public bool ShowOnlyFreePlugins
        {
            get => _showOnlyFreePlugins;
            set
            {
                if (_showOnlyFreePlugins == value)
                    return;

                _showOnlyFreePlugins = value;
                OnPropertyChanged();

                if (value)
                {
                    _showOnlyPaidPlugins = false;
                    OnPropertyChanged(nameof(ShowOnlyPaidPlugins));
                }

                FilterPlugins();
            }
        }

        private bool _showOnlyNotInstalledPlugins;
        public bool ShowOnlyNotInstalledPlugins
        {
            get => _showOnlyNotInstalledPlugins;
            set
            {
                if (_showOnlyNotInstalledPlugins == value)
                    return;
                _showOnlyNotInstalledPlugins = value;
                OnPropertyChanged();
                FilterPlugins();
            }
        }

        private string _searchValue;
        public string SearchValue
        {
            get => _searchValue;
            set
            {
                if (_searchValue == value)
                    return;
                _searchValue = value;
                OnPropertyChanged();
                FilterPlugins();
            }
        }

        /// <summary>
        /// Both counts are 0 when no version is selected; VisibleCount counts the IsVisible values
        /// written by FilterPlugins.
        /// </summary>
        public int VisibleCount => ProductVersion?.Plugins.Count(p => p.IsVisible) ?? 0;
        public int AllCount => ProductVersion?.Plugins.Count ?? 0;

        private string _progressText;
        public string ProgressText
        {
            get => _progressText;
            set
            {
                if (_progressText == value)
                    return;
                _progressText = value;
                OnPropertyChanged();
            }
        }

        private int _progressValue;
        public int ProgressValue
        {
            get => _progressValue;
            set
            {
                if (_progressValue == value)
                    return;
                _progressValue = value;
                OnPropertyChanged();
            }
        }

        private int _progressMaximum;
        public int ProgressMaximum
        {
            get => _progressMaximum;
            set
            {
                if (_progressMaximum == value)
                    return;
                _progressMaximum = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// After installing, the filters are reapplied because installation can change which
        /// plugins the not-installed filter hides.
        /// </summary>
        public ICommand InstallPluginCommand =>
            new RelayCommand<Plugin>(
                async plugin =>
                {
                    try
                    {
                        await InstallPlugin(plugin);
                        FilterPlugins();
                    }
                    catch (Exception e)
                    {
                        LocalLogger.Add($"[PLUGINMANAGER] ERROR in install plugin command: {e}");
                        MessageBox.Show(e.ToString());
                    }
                });

        /// <summary>
        /// Enabled when some visible plugin is missing or has a newer version; with no selected
        /// version the count is null, and null &gt; 0 is false, so the command is disabled.
        /// </summary>
        public ICommand InstallDisplayPluginsCommand =>
            new RelayCommand(
                async () =>
                {
                    try
                    {
                        await InstallDisplayPlugins();
                        FilterPlugins();
                    }
                    catch (Exception e)
                    {
                        LocalLogger.Add($"[PLUGINMANAGER] ERROR in install displayed plugins command: {e}");
                        MessageBox.Show(e.ToString());
                    }
                },
                _ => ProductVersion?.Plugins.Count(p => p.IsVisible && (!p.Exists || p.HasNewVersion)) > 0);

        /// <summary>
        /// Each OnOff change goes through PluginOnPropertyChanged, which saves the state for
        /// non-aggregated plugins; enabled while any visible plugin is off.
        /// </summary>
        public ICommand OnDisplayPluginsCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        foreach (var plugin in ProductVersion.Plugins.Where(p => p.IsVisible))
                        {
                            plugin.OnOff = true;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.ToString());
                    }                    
                },
                _ => ProductVersion?.Plugins.Count(p => p.IsVisible && !p.OnOff) > 0);

        /// <summary>
        /// Enabled while any visible plugin is on or partly on, as aggregated entries can be.
        /// </summary>
        public ICommand OffDisplayPluginsCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        foreach (var plugin in ProductVersion.Plugins.Where(p => p.IsVisible))
                        {
                            plugin.OnOff = false;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.ToString());
                    }                    
                },
                _ => ProductVersion?.Plugins.Count(p => p.IsVisible && (p.OnOff || p.IsPartiallyOn)) > 0);

        /// <summary>
        /// Loads remote data once per instance. Any failure leaves the window offline with
        /// HasConnection false, and IsLoading is cleared in every case so the view leaves its
        /// loading state.
        /// </summary>
        public async Task OnLoaded()
        {
            if (_isInitialized)
                return;
            _isInitialized = true;

            try
            {
                LocalLogger.Add("[PLUGINMANAGER] Window loading remote data");
                using (var apiClient = await UpdateApiClient.CreateClientAsync(10))
                {
                    var allFunctions = await apiClient.GetAllFunctions();
                    // Unpublished entries are dropped here, so later matching and the control
                    // panel update see published plugins alone.
                    _remotePlugins = allFunctions.Where(p => p.IsPublished).ToList();
                }

                // A missing value falls back to an empty string, which fails the parse, so no user
                // info is requested; a stored 0 is skipped the same way.
                var hkcu = Registry.CurrentUser.CreateSubKey("Software\\LanleTro");
                if (hkcu != null &&
                    int.TryParse(hkcu.GetValue("UserId", string.Empty).ToString(), out var userId) &&
                    userId != 0)
                {
                    using (var apiClient = await ApiClient.CreateClientAsync())
                    {
                        _userInfo = await apiClient.GetUserInfoAsync(userId);
                    }
                }

                // An empty published list counts as no connection. If the user-info request
                // throws, control goes to the catch block, so HasConnection is false even though
                // the plugin list is already set.
                HasConnection = _remotePlugins.Any();
                LocalLogger.Add($"[PLUGINMANAGER] Loaded: {_remotePlugins.Count} remote plugins, user info: {_userInfo != null}, connection: {HasConnection}");
            }
            catch (Exception e)
            {
                LocalLogger.Add("[PLUGINMANAGER] Failed to load remote data, working offline: "
                    + e.GetType().Name + ": " + e.Message);
                HasConnection = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Runs in a fixed order: add-in files are recreated, the control panel data is updated
        /// from the remote list (which may be null if loading failed), and then the general version
        /// is recalculated.
        /// </summary>
        public async Task OnClosed()
        {
            LocalLogger.Add("[PLUGINMANAGER] Window closed, finalizing (recreate addins, update control panel, recalc version)");

            Updater.RecreateRevitAddinFiles();
            Updater.UpdateControlPanelData(_remotePlugins);
            await CurrentGeneralVersionWatcher.ForceCalculateGeneralVersion();
        }

        /// <summary>
        /// Reacts only when ProductVersion is set to a non-null value. The selected version is held
        /// in a local so that a change of selection during the await does not switch which version
        /// gets filled.
        /// </summary>
        private async void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(ProductVersion) && ProductVersion != null)
                {
                    var productVersion = ProductVersion;
                    if (!productVersion.IsFilled)
                    {
                        if (productVersion.IsAll)
                        {
                            IsLoading = true;
                            try
                            {
                                // The short delay gives the view a turn to show IsLoading before
                                // the synchronous fill of all versions blocks it.
                                await Task.Delay(50);
                                FillAllVersions(productVersion);
                            }
                            finally
                            {
                                IsLoading = false;
                            }
                        }
                        else
                        {
                            FillVersion(productVersion);
                        }
                    }

                    // If the selection changed while the fill ran, the newer selection's own
                    // notification runs the filter, so it is skipped here.
                    if (productVersion == ProductVersion)
                        FilterPlugins();
                }
            }
            catch (Exception exception)
            {
                // Clears IsLoading in case the failure happened before the inner finally ran, then
                // logs, shows and records the error.
                IsLoading = false;
                LocalLogger.Add($"[PLUGINMANAGER] ERROR while filling plugins list: {exception}");
                MessageBox.Show(exception.ToString());
                ErrorsLogger.AddException(exception);
            }
        }

        /// <summary>
        /// Fills a version once; later calls return early because IsFilled is set at the end. Menu
        /// names come from the current Product unless the caller passes them in, so the version is
        /// expected to belong to Product. A plugin is flagged with the menu warning when its name
        /// is not in that menu.
        /// </summary>
        private void FillVersion(ProductVersion productVersion, List<string> menuPluginNames = null)
        {
            if (productVersion.IsFilled)
                return;

            if (menuPluginNames == null)
            {
                menuPluginNames = MenuUtils
                    .GetPluginNames(Product.ProductFor)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
            }

            foreach (var plugin in GetPlugins(productVersion).OrderBy(p => p.DisplayName))
            {
                plugin.HasLicense = HasLicense(plugin);
                plugin.IsVisibleWarningAboutMenu = !menuPluginNames.Contains(plugin.Name);
                // Subscribing here is what makes toggling OnOff save the plugin's state.
                plugin.PropertyChanged += PluginOnPropertyChanged;
                productVersion.Plugins.Add(plugin);
            }

            productVersion.IsFilled = true;
        }

        /// <summary>
        /// Заполняет список панелей "Все версии" единым списком плагинов: один плагин на имя,
        /// с перечнем всех версий продукта в которых он установлен
        /// </summary>
        private void FillAllVersions(ProductVersion allVersion)
        {
            if (allVersion.IsFilled)
                return;

            LocalLogger.Add($"[PLUGINMANAGER] Filling aggregated plugins list for all versions of {Product.Name}");

            // Read once and shared by every member version, rather than read again inside each
            // FillVersion call.
            var menuPluginNames = MenuUtils
                .GetPluginNames(Product.ProductFor)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();

            foreach (var version in allVersion.AggregatedVersions)
            {
                // Member versions that were opened earlier are already filled and return at once,
                // so their Plugin objects are reused.
                FillVersion(version, menuPluginNames);
            }

            // Агрегированный список для панели "Все версии"
            var aggregated = allVersion.AggregatedVersions.SelectMany(v => v.Plugins);
            // Grouping ignores case, so "Foo" installed for one version and "foo" for another
            // become one aggregated entry built from both.
            foreach (var plugin in aggregated
                         .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                         .Select(g => new Plugin(g))
                         .OrderBy(p => p.DisplayName))
            {
                plugin.PropertyChanged += PluginOnPropertyChanged;
                allVersion.Plugins.Add(plugin);
            }

            allVersion.IsFilled = true;
        }

        /// <summary>
        /// When online, remote plugins come first and a local-file plugin is added only if no
        /// plugin with the same Name is already listed (exact, case-sensitive match); offline, the
        /// list comes from local files alone. For example, remote [A, B] plus local [B, C] gives
        /// [A, B, C].
        /// </summary>
        private IEnumerable<Plugin> GetPlugins(ProductVersion productVersion)
        {
            if (HasConnection)
            {
                var plugins = GetPluginsByRemoteData(productVersion).ToList();
                foreach (var plugin in GetPluginsByLocalFiles(productVersion))
                {
                    if (!plugins.Any(p => p.Name == plugin.Name))
                        plugins.Add(plugin);
                }

                return plugins;
            }

            return GetPluginsByLocalFiles(productVersion);
        }

        /// <summary>
        /// Lazy iterator over published plugins for the current product kind. The local file list
        /// is read once and shared, so a file matched to one remote plugin is removed and cannot be
        /// matched to another.
        /// </summary>
        private IEnumerable<Plugin> GetPluginsByRemoteData(ProductVersion productVersion)
        {
            var localPluginFiles = PluginUtils.GetLocalPluginFiles(Product.ProductFor).ToList();
            foreach (var pluginDto in _remotePlugins)
            {
                if (pluginDto.ProductFor != Product.ProductFor)
                    continue;

                // последняя версия Product
                foreach (var availProductExternalVersion in pluginDto.AvailProductExternalVersion
                             .OrderByDescending(s => Version.TryParse(s, out var v) ? v : new Version()).ThenByDescending(s => s))
                {
                    if (ProductHelpers.IsPluginVersionMatchProductVersion(
                            availProductExternalVersion, productVersion.Name, Product.Name))
                    {
                        // Плагин поддерживается продуктом по версии
                        var plugin = GetModPlusPluginFromDto(pluginDto, availProductExternalVersion, localPluginFiles);

                        // A failed build stops the search over older versions, so this plugin is
                        // left out for this product version.
                        if (plugin == null)
                            break;

                        yield return plugin;

                        // Отсюда break, т.к. плагин мог совместим с новой версией продукта, но
                        // не совместим со старой
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lazy iterator over local plugin files, newest product version first; files whose Plugin
        /// cannot be built are skipped after being logged.
        /// </summary>
        private IEnumerable<Plugin> GetPluginsByLocalFiles(ProductVersion productVersion)
        {
            foreach (var localPluginFile in PluginUtils.GetLocalPluginFiles(Product.ProductFor).OrderByDescending(f => f.ProductVersion))
            {
                if (ProductHelpers.IsPluginVersionMatchProductVersion(
                        localPluginFile.ProductVersion, productVersion.Name, Product.Name))
                {
                    var plugin = GetPluginFromFile(localPluginFile);
                    if (plugin != null)
                        yield return plugin;
                }
            }
        }

        /// <summary>
        /// Builds a Plugin for the chosen product version. If the first local file with the same
        /// name and product version is found, its installed Version and Path are copied and that
        /// file is removed from the shared list. Returns null after logging when construction
        /// throws.
        /// </summary>
        private Plugin GetModPlusPluginFromDto(PluginDto pluginDto, string availProductExternalVersion, IList<LocalPluginFile> localPlugins)
        {
            try
            {
                var plugin = new Plugin(pluginDto, availProductExternalVersion);
                for (var index = 0; index < localPlugins.Count; index++)
                {
                    var localPlugin = localPlugins[index];
                    if (localPlugin.Name == plugin.Name && localPlugin.ProductVersion == plugin.AvailableProductVersion)
                    {
                        plugin.Version = localPlugin.Version;
                        plugin.Path = localPlugin.File;
                        localPlugins.RemoveAt(index);
                        break;
                    }
                }

                return plugin;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"[PLUGINMANAGER] ERROR creating plugin from server data ({pluginDto.Name} {availProductExternalVersion}): {e}");
                ErrorsLogger.AddException(e);
                return null;
            }
        }

        /// <summary>
        /// Returns null after logging, so the callers skip that file instead of stopping the whole
        /// fill.
        /// </summary>
        private Plugin GetPluginFromFile(LocalPluginFile localPluginFile)
        {
            try
            {
                return new Plugin(localPluginFile, Product.ProductFor);
            }
            catch (Exception e)
            {
                LocalLogger.Add($"[PLUGINMANAGER] ERROR creating plugin from local file ({localPluginFile.File}): {e}");
                ErrorsLogger.AddException(e);
                return null;
            }
        }

        /// <summary>
        /// Installs every target the plugin reports. An aggregated entry asks for confirmation
        /// first and lists each product version once; for example, targets for versions A, A and B
        /// are shown as "A, B".
        /// </summary>
        private async Task InstallPlugin(Plugin plugin)
        {
            var targets = plugin.GetInstallTargets().ToList();
            if (targets.Count == 0)
                return;

            if (plugin.IsAggregated)
            {
                var prompt = string.Format(
                    Language.GetItem("h128"),
                    string.Join(", ", targets.Select(p => p.AvailableProductVersion).Distinct()));
                if (MessageBox.Show(prompt, "ModPlus", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            await InstallPlugins(targets);
        }

        /// <summary>
        /// Asks for confirmation and then expands every visible plugin into its install targets, so
        /// an aggregated entry contributes one target per product version. The selected
        /// ProductVersion is read without a null check.
        /// </summary>
        private async Task InstallDisplayPlugins()
        {
            if (MessageBox.Show(Language.GetItem("msg51"), "ModPlus", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var plugins = ProductVersion
                .Plugins
                .Where(p => p.IsVisible)
                .SelectMany(p => p.GetInstallTargets())
                .ToList();
            await InstallPlugins(plugins);
        }

        /// <summary>
        /// Does nothing for an empty list. Otherwise it installs the targets one after another and
        /// keeps going after failures. IsInstalling is cleared in the finally block even if
        /// rebuilding the menus throws.
        /// </summary>
        private async Task InstallPlugins(IReadOnlyList<Plugin> pluginsToInstall)
        {
            if (pluginsToInstall.Count == 0)
                return;

            ProgressValue = 0;
            IsInstalling = true;
            try
            {
                LocalLogger.Add($"[PLUGINMANAGER] Install started: {pluginsToInstall.Count} plugin(s)");
                var failedPlugins = new List<string>();
                var installed = new List<Plugin>();
                ProgressMaximum = pluginsToInstall.Count;
                foreach (var plugin in pluginsToInstall)
                {
                    // Incremented before each install, so with 3 targets the bar shows 1, 2 and
                    // then 3 as each one starts.
                    ProgressValue++;

                    if (await InstallSinglePlugin(plugin))
                        installed.Add(plugin);
                    else
                        failedPlugins.Add(plugin.DisplayName + " " + plugin.AvailableProductVersion);
                }

                LocalLogger.Add($"[PLUGINMANAGER] Install finished: {installed.Count} installed, {failedPlugins.Count} failed");

                // Menus are rebuilt only when at least one install succeeded.
                if (installed.Count > 0)
                    await RebuildMenusAfterInstall(installed);

                // When everything failed, only the general message is shown; when some installs
                // failed, the message is followed by one "name version" line for each failure.
                if (failedPlugins.Count > 0)
                    MessageBox.Show(
                        failedPlugins.Count == pluginsToInstall.Count
                            ? Language.GetItem("msg50")
                            : Language.GetItem("msg50") + Environment.NewLine +
                              string.Join(Environment.NewLine, failedPlugins),
                        "ModPlus", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                IsInstalling = false;
            }
        }

        /// <summary>
        /// Возвращает <c>true</c>, если плагин устанавливился успешно
        /// </summary>
        private async Task<bool> InstallSinglePlugin(Plugin plugin)
        {
            LocalLogger.Add($"[PLUGINMANAGER] Installing plugin: {plugin.Name} {plugin.AvailableProductVersion} ({plugin.Product})");
            try
            {
                // Попытка скачать файл монтажа
                ProgressText = Language.GetItem("msg46") + ": " + plugin.DisplayName + " " +
                               plugin.AvailableProductVersion;
                // The short delays after each ProgressText change give the view a turn to show the
                // new text.
                await Task.Delay(100);
                Stream stream;
                using (var storageClient = StorageApiClient.CreateClient())
                {
                    stream = await storageClient.DownloadPluginMpif(
                        plugin.Product.ToString(),
                        plugin.AvailableProductVersion,
                        plugin.Name,
                        plugin.LastVersion.ToString());
                }
                // The first source gave nothing, so the empty stream is disposed and the file is
                // requested by name from the second service. With Name "Foo",
                // AvailableProductVersion "2022" and LastVersion printing as "1.2.0", the name is
                // "Foo_2022_1.2.0.mpif"; with no product version it is "Foo_1.2.0.mpif".
                if (stream == null || stream.Length == 0)
                {
                    stream?.Dispose();
                    // Попытка скачать файл монтажа с другого сервера
                    var fileName = string.IsNullOrEmpty(plugin.AvailableProductVersion)
                        ? $"{plugin.Name}_{plugin.LastVersion}.mpif"
                        : $"{plugin.Name}_{plugin.AvailableProductVersion}_{plugin.LastVersion}.mpif";
                    using (var apiClient = await UpdateApiClient.CreateClientAsync(60))
                    {
                        stream = await apiClient.DownloadInstallationFile(fileName);
                    }
                }

                if (stream == null || stream.Length == 0)
                    throw new Exception("Empty stream");

                ProgressText = Language.GetItem("msg47") + ": " + plugin.DisplayName + " " +
                               plugin.AvailableProductVersion;
                await Task.Delay(100);
                using (stream)
                {
                    if (!await UpdateInstaller.InstallMpif(stream, false, null, null))
                        throw new Exception("Unpack failed");
                }

                // After unpacking, the installed file is looked up again, and the plugin's Path
                // and Version are set from it so the card reflects the new install.
                var localFile = PluginUtils.GetPluginFile(plugin)
                    ?? throw new Exception("Installed file not found");
                plugin.Path = localFile.File;
                plugin.Version = localFile.Version;
                LocalLogger.Add($"[PLUGINMANAGER] Plugin installed: {plugin.Name} {plugin.AvailableProductVersion} {plugin.Version}");
                return true;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"[PLUGINMANAGER] ERROR installing {plugin.Name} {plugin.AvailableProductVersion}: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Перестроение ленты/панели (и стандартного меню, если пользователю разрешено) после установки плагинов
        /// </summary>
        private async Task RebuildMenusAfterInstall(IReadOnlyList<Plugin> installed)
        {
            var buildRevitMenu = installed.Any(p => p.Product == ProductFor.Revit && p.CanAddToRibbon);
            var buildAutocadMenu = installed.Any(p => p.Product == ProductFor.AutoCAD && p.CanAddToRibbon);
            var buildNanocadMenu = installed.Any(p => p.Product == ProductFor.nanoCAD && p.CanAddToRibbon);

            if (!(buildRevitMenu || buildAutocadMenu || buildNanocadMenu))
                return;

            ProgressText = Language.GetItem("msg48");
            await Task.Delay(100);
            var allowChangeMenu = false;
            if (!UpdaterSettings.GetStandardCui)
            {
                if (MessageBox.Show(Language.GetItem("msg49"), "ModPlus", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    allowChangeMenu = true;
            }
            else
                allowChangeMenu = true;

            if (allowChangeMenu)
            {
                if (buildRevitMenu)
                    await MenuUtils.SetStandardMenu(ProductFor.Revit);
                if (buildAutocadMenu)
                    await MenuUtils.SetStandardMenu(ProductFor.AutoCAD);
                if (buildNanocadMenu)
                    await MenuUtils.SetStandardMenu(ProductFor.nanoCAD);
            }

            // Menu warnings of the installed plugins are recomputed from the current Product's
            // menu, whether or not the menus were rebuilt.
            var menuPluginNames = MenuUtils.GetPluginNames(Product.ProductFor).Where(n => !string.IsNullOrEmpty(n)).ToList();
            foreach (var plugin in installed)
                plugin.IsVisibleWarningAboutMenu = !menuPluginNames.Contains(plugin.Name);
        }

        /// <summary>
        /// Команда создания/применения стандартного меню по запросу пользователя (ссылка в карточке плагина)
        /// </summary>
        public async Task BuildStandardMenu(Plugin plugin)
        {
            if (plugin == null || IsInstalling)
                return;

            var productFor = plugin.Product;
            MenuUtils.GetMenu(productFor, out var isOrganizationMenu);
            if (isOrganizationMenu)
            {
                LocalLogger.Add($"[PLUGINMANAGER] Standard menu build skipped: menu for {productFor} is set by organization settings");
                MessageBox.Show(
                    string.Format(Language.GetItem("h138"), productFor),
                    "ModPlus", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }       

            ProgressText = Language.GetItem("msg48");
            ProgressMaximum = 1;
            ProgressValue = 0;
            IsInstalling = true;
            bool result;
            try
            {
                LocalLogger.Add($"[PLUGINMANAGER] Building standard menu for {productFor} by user request (plugin: {plugin.Name})");
                await Task.Delay(100);
                result = await MenuUtils.SetStandardMenu(productFor);
                ProgressValue = 1;
                // Warnings are refreshed before the result is checked, so the plugin's own flag
                // below reflects the menu after the build.
                RefreshWarningsAboutMenu(productFor);
            }
            finally
            {
                IsInstalling = false;
            }

            if (!result)
            {
                LocalLogger.Add($"[PLUGINMANAGER] Standard menu for {productFor} was not built");
                MessageBox.Show(
                    Language.GetItem("h136"),
                    "ModPlus", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LocalLogger.Add($"[PLUGINMANAGER] Standard menu for {productFor} built, plugin {plugin.Name} in menu: {!plugin.IsVisibleWarningAboutMenu}");
            if (plugin.IsVisibleWarningAboutMenu)
            {
                MessageBox.Show(
                    string.Format(Language.GetItem("h137"), plugin.DisplayName),
                    "ModPlus", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Recomputes the menu warning for filled, non-aggregate versions of the given product
        /// kind; versions not yet filled get correct flags when FillVersion first runs on them.
        /// </summary>
        private void RefreshWarningsAboutMenu(ProductFor productFor)
        {
            var menuPluginNames = MenuUtils.GetPluginNames(productFor).Where(n => !string.IsNullOrEmpty(n)).ToList();
            foreach (var productVersion in Products
                .Where(p => p.ProductFor == productFor)
                .SelectMany(p => p.Versions)
                .Where(v => v.IsFilled && !v.IsAll))
            {
                foreach (var plugin in productVersion.Plugins)
                {
                    plugin.IsVisibleWarningAboutMenu = !menuPluginNames.Contains(plugin.Name);
                }
            }
        }

        /// <summary>
        /// Определяет доступность выбранного продукта (запущен / не запущен) и,
        /// при необходимости, сбрасывает выбор. Флаг устанавливается и при проверке и при перепроверке
        /// </summary>
        private async Task CheckProductRunningAsync(bool isRecheck)
        {
            var product = Product;
            var checkVersion = ++_productCheckVersion;

            // A first check clears the running flag, while a recheck keeps it, so the blocked
            // state does not flicker off while it waits.
            if (!isRecheck)
                IsProductRunning = false;

            if (product == null)
            {
                IsCheckingProductRunning = false;
                return;
            }

            IsCheckingProductRunning = true;
            bool isRunning;
            try
            {
                isRunning = await RunningProductChecker.IsRunningAsync(product.ProductFor);
            }
            catch (Exception e)
            {
                LocalLogger.Add($"[PLUGINMANAGER] ERROR checking whether {product.Name} is running: {e}");
                isRunning = false;
            }

            // Пользователь мог перепроверить/сменить группу за время ожидания — результат устарел
            if (checkVersion != _productCheckVersion)
                return;

            if (isRunning)
            {
                LocalLogger.Add("[PLUGINMANAGER] " + product.Name + " is running, management is blocked until it is closed");
                // Clearing the selection hides the plugin list until the product is closed and
                // rechecked.
                ProductVersion = null;
            }

            IsProductRunning = isRunning;
            IsCheckingProductRunning = false;
        }

        /// <summary>
        /// Определяет, есть ли у пользователя подписка, действующая для продукта, либо индивидуальная лицензия на плагин
        /// </summary>
        private bool HasLicense(Plugin plugin)
        {
            if (_userInfo == null)
                return false;

            foreach (var license in _userInfo.SubscribeLicenses)
            {
                if (!string.IsNullOrEmpty(license.Product) &&
                    !license.Product.Equals(plugin.Product.ToString(), StringComparison.OrdinalIgnoreCase))
                    continue;

                return true;
            }

            foreach (var license in _userInfo.SingleFunctionLicenses)
            {
                if (license.ProductFor != plugin.Product)
                    continue;
                if (license.FunctionName != plugin.Name)
                    continue;
                if (license.ProductVersion != plugin.AvailableProductVersion)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves a plugin's state when its OnOff value changes; aggregated entries are not saved
        /// here.
        /// </summary>
        private void PluginOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Plugin.OnOff))
            {
                if (sender is Plugin plugin && !plugin.IsAggregated)
                {
                    plugin.SavePluginData(true, true);
                }
            }
        }

        /// <summary>
        /// Does nothing until a version is selected and filled. The paid and free filters use
        /// else-if, so at most one of them can hide a plugin. The search runs only for plugins that
        /// are still visible and matches DisplayName or Description as a case-insensitive
        /// substring, so "pipe" matches "Pipes".
        /// </summary>
        private void FilterPlugins()
        {
            if (ProductVersion == null || !ProductVersion.IsFilled)
                return;

            foreach (var plugin in ProductVersion.Plugins)
            {
                var visible = true;

                if (ShowOnlyPaidPlugins && !plugin.IsPaidPlugin)
                    visible = false;
                else if (ShowOnlyFreePlugins && plugin.IsPaidPlugin)
                    visible = false;

                if (ShowOnlyNotInstalledPlugins && plugin.Exists)
                    visible = false;

                if (!string.IsNullOrEmpty(SearchValue) & visible)
                    visible =
                        plugin.DisplayName.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) > -1 ||
                        plugin.Description.IndexOf(SearchValue, StringComparison.OrdinalIgnoreCase) > -1;

                plugin.IsVisible = visible;
            }

            // The counts are computed from Plugins, so the view is told to reread them after
            // visibility changes.
            OnPropertyChanged(nameof(VisibleCount));
            OnPropertyChanged(nameof(AllCount));
        }
    }
}
