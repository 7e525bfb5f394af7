/*
 * Models one plugin entry for a menu list, or, when built from several per-product-version
 * entries, one aggregated entry that stands in for all of them. A single entry takes its on/off
 * and ribbon flags from the current user's registry, checks its install state with the file
 * system, and loads its icons over HTTP. An aggregated entry reads most state from its children
 * and pushes on/off changes and saves down to them. It also listens to the children's change
 * notifications so bound views stay current. Lazily computed values are cached in nullable fields,
 * and setters clear or re-notify them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using rensaRen.Infrastructure;
using rensaRen.Models.MenuManager;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using rensaRen.Enums;
using rensaRen.Web.Dto;

namespace rensaRen.Models.PluginManager;

/// <summary>
/// Display and state model for one plugin, or for a group of version entries of the same plugin;
/// the IMenuItem side exposes Items and ParentMenuItem for menu trees.
/// </summary>
internal class Plugin : ObservableObject, IMenuItem
{
    /// <summary>
    /// One client is shared by every instance for icon downloads.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();

    private bool _isVisible = true;
    /// <summary>
    /// These three nullable fields are lazy caches: null means not yet computed, and the getters
    /// fill them on first read.
    /// </summary>
    private bool? _onOff;
    private bool? _prohibited;
    private bool? _exists;

    /// <summary>
    /// Null for a single-version entry; non-null exactly when the entry is aggregated, which is
    /// what IsAggregated tests.
    /// </summary>
    private readonly List<Plugin> _versionPlugins;
    /// <summary>
    /// Raised while this entry pushes OnOff into its children, so their change events do not bounce
    /// back and reset the cache.
    /// </summary>
    private bool _isUpdatingVersionPlugins;

    private BitmapImage _largeIcon;
    private BitmapImage _smallIcon;
    /// <summary>
    /// Each flag starts the matching icon download only once, on the first read of the icon
    /// property.
    /// </summary>
    private bool _largeIconRequested;
    private bool _smallIconRequested;

    private Plugin()
    {
        Items = new ObservableCollection<IMenuItem>();
        DisabledVersions = new List<string>();
        // The disabled-versions message appends an extra sentence when Items is non-empty, so any
        // change to Items re-notifies it.
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DisabledVersionsMessage));
    }

    public Plugin(PluginDto pluginDto, string availProductExternalVersion)
        : this()
    {
        Name = pluginDto.Name;
        Product = pluginDto.ProductFor;
        AvailableProductVersion = availProductExternalVersion;
        // A plugin counts as paid whenever its price is non-zero.
        IsPaidPlugin = pluginDto.Price != 0;
        LastVersion = pluginDto.Version;
        CanAddToRibbon = pluginDto.CanAddToRibbon;
    }

    public Plugin(LocalPluginFile localPluginFile, ProductFor product)
        : this()
    {
        Name = localPluginFile.Name;
        Product = product;
        AvailableProductVersion = localPluginFile.ProductVersion;
        Version = localPluginFile.Version;
        LastVersion = localPluginFile.Version;
        Path = localPluginFile.File;
        // The ribbon flag comes from the registry here, so it needs Name, Product and
        // AvailableProductVersion set first.
        CanAddToRibbon = GetCanAddToRibbon();
    }

    public Plugin(PluginInstallItem pluginInstallItem)
        : this()
    {
        Name = pluginInstallItem.Name;
        Product = pluginInstallItem.ProductFor;
        AvailableProductVersion = pluginInstallItem.AvailProductExternalVersion;
        CanAddToRibbon = pluginInstallItem.CanAddToRibbon;
    }

    public Plugin(string name, string availProductVersion, bool onOff, bool canAddToRibbon)
        : this()
    {
        Name = name;
        AvailableProductVersion = availProductVersion;
        OnOff = onOff;
        CanAddToRibbon = canAddToRibbon;
    }

    public Plugin(IEnumerable<Plugin> versionPlugins)
        : this()
    {
        // Null and already aggregated entries are dropped, so groups never nest; ordering is by
        // string, so "2023" comes before "2024", but "9" would sort after "10".
        _versionPlugins = versionPlugins
            .Where(p => p != null && !p.IsAggregated)
            .OrderBy(p => p.AvailableProductVersion, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every aggregated member reads _versionPlugins[0] or calls All/Any on it, so an empty
        // group is rejected here.
        if (_versionPlugins.Count == 0)
            throw new ArgumentException("Не заданы плагины версий продукта", nameof(versionPlugins));

        var first = _versionPlugins[0];
        Name = first.Name;
        Product = first.Product;
        // An empty product version is what SavePluginData and GetOnOff use to tell the group apart
        // from a single-version entry.
        AvailableProductVersion = string.Empty;
        IsPaidPlugin = _versionPlugins.Any(p => p.IsPaidPlugin);
        // The group shows as licensed only when every child is licensed, but as paid when any
        // child is paid.
        HasLicense = _versionPlugins.All(p => p.HasLicense);
        CanAddToRibbon = _versionPlugins.Any(p => p.CanAddToRibbon);
        // Picks the highest non-null child version, e.g. children at 1.2 and 1.4 give 1.4; if all
        // are null the result is null.
        LastVersion = _versionPlugins
            .Select(p => p.LastVersion)
            .Where(v => v != null)
            .OrderByDescending(v => v)
            .FirstOrDefault();

        // Subscribing lets the group re-raise derived properties when a child changes; see
        // OnVersionPluginPropertyChanged.
        foreach (var versionPlugin in _versionPlugins)
            versionPlugin.PropertyChanged += OnVersionPluginPropertyChanged;
    }

    public string Name { get; }

    public bool IsAggregated => _versionPlugins != null;

    public IReadOnlyList<Plugin> VersionPlugins => (IReadOnlyList<Plugin>)_versionPlugins ?? Array.Empty<Plugin>();

    public string DisplayName => _displayName ?? (_displayName = Language.GetPluginLocalName(Name));
    private string _displayName;

    /// <summary>
    /// Computed once per instance from the organization settings and then cached.
    /// </summary>
    public bool Prohibited =>
        _prohibited ?? (bool)(_prohibited = PluginUtils.IsProhibitedByOrganizationSettings(Name));

    /// <summary>Продукт</summary>
    public ProductFor Product { get; }

    /// <summary>Версия продукта</summary>
    public string AvailableProductVersion { get; }

    public string Description => _description ?? (_description = Language.GetPluginShortDescription(Name));
    private string _description;

    public bool IsPaidPlugin { get; set; }

    public bool HasLicense { get; set; }

    /// <summary>
    /// The non-licensed brush is parsed from the hex string on every read.
    /// </summary>
    public SolidColorBrush PaidIconBrush => HasLicense
        ? Brushes.Gray
        : (SolidColorBrush)new BrushConverter().ConvertFrom("#4CAF50");
    public string PaidIconToolTip => HasLicense ? Language.GetItem("h88") : Language.GetItem("h82");

    // Иконки загружаются ленивой асинхронной подгрузкой
    public BitmapImage LargeIcon
    {
        get
        {
            // The first read starts an async download without awaiting it and returns null; when
            // the download finishes, LoadImageAsync sets the field and raises the property change.
            if (!_largeIconRequested)
            {
                _largeIconRequested = true;
                LoadImageAsync(true);
            }

            return _largeIcon;
        }
    }

    public BitmapImage SmallIcon
    {
        get
        {
            if (!_smallIconRequested)
            {
                _smallIconRequested = true;
                LoadImageAsync(false);
            }

            return _smallIcon;
        }
    }

    public PluginSize Size
    {
        get => _size;
        set
        {
            // Switching size changes both the side length and which icon MenuIcon returns, so
            // those two are re-notified as well.
            if (_size == value)
                return;
            _size = value;
            OnPropertyChanged(nameof(Size));
            OnPropertyChanged(nameof(MenuIconSideSize));
            OnPropertyChanged(nameof(MenuIcon));
        }
    }
    private PluginSize _size;

    public bool IsEnabledChangeSize
    {
        get => _isEnabledChangeSize;
        set
        {
            if (_isEnabledChangeSize == value)
                return;
            _isEnabledChangeSize = value;
            OnPropertyChanged(nameof(IsEnabledChangeSize));
        }
    }
    private bool _isEnabledChangeSize;

    /// <summary>
    /// Each read of the property builds a new command, which toggles between Large and Small.
    /// </summary>
    public ICommand ChangeSizeCommand => new RelayCommand(() =>
    {
        Size = Size == PluginSize.Large ? PluginSize.Small : PluginSize.Large;
    });

    public int MenuIconSideSize => Size == PluginSize.Large ? 32 : 16;
    /// <summary>
    /// Reading MenuIcon reads one icon property, so it can start that icon's download.
    /// </summary>
    public BitmapImage MenuIcon => Size == PluginSize.Large ? LargeIcon : SmallIcon;

    /// <summary>Путь к файлу</summary>
    public string Path
    {
        get => _path;
        set
        {
            // Changing the path clears the cached file check so the next Exists read hits the disk
            // again.
            if (value == _path)
                return;
            _path = value;
            _exists = null;
            OnPropertyChanged(nameof(Path));
            OnPropertyChanged(nameof(Exists));
            OnPropertyChanged(nameof(ExistsAny));
        }
    }
    private string _path;

    public bool Exists
    {
        get
        {
            // A group counts as installed only when every child is installed; ExistsAny is the "at
            // least one" variant.
            if (IsAggregated)
                return _versionPlugins.All(p => p.Exists);

            // Checks the disk once and caches the result until Path or Version changes.
            return (bool)(_exists ?? (_exists = !string.IsNullOrEmpty(Path) && File.Exists(Path)));
        }
    }

    public bool ExistsAny => IsAggregated
        ? _versionPlugins.Any(p => p.Exists)
        : Exists;

    /// <summary>Текущая версия</summary>
    public Version Version
    {
        get => _version;
        set
        {
            if (Equals(value, _version)) 
                return;
            _version = value;
            // A new version usually means a reinstall, so the cached file check is dropped as
            // well.
            _exists = null;
            OnPropertyChanged(nameof(Version));
            OnPropertyChanged(nameof(Exists));
            OnPropertyChanged(nameof(ExistsAny));
            OnPropertyChanged(nameof(VersionText));
            OnPropertyChanged(nameof(HasNewVersion));
        }
    }

    private Version _version;

    public string VersionText
    {
        get
        {
            if (!IsAggregated)
                return Version?.ToString();

            // Only installed children with a known version count, e.g. 1.2.0 and 1.3.1 give
            // "1.2.0…1.3.1", and a single distinct version is shown alone.
            var versions = _versionPlugins
                .Where(p => p.Exists && p.Version != null)
                .Select(p => p.Version)
                .Distinct()
                .OrderBy(v => v)
                .ToList();

            return versions.Count switch
            {
                0 => null,
                1 => versions[0].ToString(),
                _ => $"{versions[0]}…{versions[versions.Count - 1]}"
            };
        }
    }

    /// <summary>Последняя версия</summary>
    public Version LastVersion { get; set; }

    public string LastVersionMessage => $"{Language.GetItem("h67")} {LastVersion}";

    public bool HasNewVersion
    {
        get
        {
            // A missing latest or current version counts as an update, so a plugin that is not
            // installed (Version null) always reports true.
            if (!IsAggregated)
                return LastVersion == null || Version == null || LastVersion > Version;

            return _versionPlugins.Any(p => p.HasNewVersion);
        }
    }

    /// <summary>Можно добавить на ленту</summary>
    public bool CanAddToRibbon { get; set; }

    public bool IsVisibleWarningAboutMenu
    {
        // For a group the getter reports whether any child shows the warning; the setter writes
        // only this entry's own field.
        get => IsAggregated
            ? _versionPlugins.Any(p => p.IsVisibleWarningAboutMenu)
            : _isVisibleWarningAboutMenu;
        set
        {
            if (_isVisibleWarningAboutMenu == value)
                return;
            _isVisibleWarningAboutMenu = value;
            OnPropertyChanged(nameof(IsVisibleWarningAboutMenu));
        }
    }
    private bool _isVisibleWarningAboutMenu;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
                return;
            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    /// <summary>Загружен / Не загружен</summary>
    public bool OnOff
    {
        // Lazily read from the registry, or from the children for a group, and cached until set or
        // until a child's OnOff changes.
        get => _onOff ?? (bool)(_onOff = GetOnOff());
        set
        {
            // A group that is partially on is never skipped, so setting the value its All-check
            // already returns still switches every child.
            if (OnOff == value && !IsPartiallyOn)
                return;

            if (IsAggregated)
            {
                // The children raise OnOff while they are set; the flag keeps those events from
                // clearing _onOff before the final value is stored below.
                _isUpdatingVersionPlugins = true;
                try
                {
                    foreach (var versionPlugin in _versionPlugins)
                        versionPlugin.OnOff = value;
                }
                finally
                {
                    _isUpdatingVersionPlugins = false;
                }
            }

            _onOff = value;
            RaiseOnOffChanged();
        }
    }

    public string OnOffToolTip => Language.GetItem(OnOff ? "h86": "h85");

    /// <summary>
    /// Built once for a group from the children's distinct product versions and never rebuilt.
    /// </summary>
    public string AvailableProductVersionsText => IsAggregated
        ? _availProductVersionsText ?? (_availProductVersionsText = FormatVersionsCompact(GetDistinctAvailableProductVersions()))
        : string.Empty;
    private string _availProductVersionsText;

    public string AvailableProductVersionsToolTip => IsAggregated
        ? _availProductVersionsToolTip ?? (_availProductVersionsToolTip = string.Format(
              Language.GetItem("h124"),
              string.Join(", ", GetDistinctAvailableProductVersions())))
        : string.Empty;
    private string _availProductVersionsToolTip;

    /// <summary>
    /// True only for a group with at least one installed and at least one missing child.
    /// </summary>
    public bool IsPartiallyInstalled =>
        IsAggregated && _versionPlugins.Any(p => p.Exists) && _versionPlugins.Any(p => !p.Exists);

    public string PartiallyInstalledMessage => IsAggregated
        ? string.Format(Language.GetItem("h125"),
            FormatVersionsCompact(_versionPlugins.Where(p => p.Exists).Select(p => p.AvailableProductVersion)))
        : string.Empty;

    /// <summary>
    /// True only for a group in which some children are on and some are off.
    /// </summary>
    public bool IsPartiallyOn =>
        IsAggregated && _versionPlugins.Any(p => p.OnOff) && _versionPlugins.Any(p => !p.OnOff);

    public string PartiallyOnMessage => IsAggregated
        ? string.Format(Language.GetItem("h126"),
            FormatVersionsCompact(_versionPlugins.Where(p => p.OnOff).Select(p => p.AvailableProductVersion)))
        : string.Empty;

    public List<string> DisabledVersions { get; }
    /// <summary>
    /// Changes to DisabledVersions raise no notification; only changes to Items re-notify the
    /// message.
    /// </summary>
    public bool IsVisibleMessageIfHasDisabledVersions => DisabledVersions.Count > 0;
    public string DisabledVersionsMessage
    {
        get
        {
            var message = string.Format(Language.GetItem("h112"), string.Join(", ", DisabledVersions));
            if (Items.Count > 0)
                message += ". " + Language.GetItem("h113");
            return message;
        }
    }

    public ObservableCollection<IMenuItem> Items { get; }
    public IMenuItem ParentMenuItem { get; set; }

    public ICommand GoToBuyCommand => new RelayCommand(() => OpenPluginPage(true));
    public ICommand GoToHelpCommand => new RelayCommand(() => OpenPluginPage(false));

    private void OpenPluginPage(bool forBuy)
    {
        try
        {
            // Для пакетной записи версию продукта не подставляем, чтобы на сайте открыть последнюю доступную версию продукта
            string version = forBuy && !IsAggregated ? "?version=" + AvailableProductVersion : string.Empty;
            // The site path depends on the product, and the plugin name is lowercased in the
            // current culture; an unknown product throws, which the catch below reports like any
            // other failure.
            switch (Product)
            {
                case ProductFor.AutoCAD:
                    Process.Start(new ProcessStartInfo("https://lanletro.example/autocadplugins/" + Name.ToLower() + version));
                    break;
                case ProductFor.Revit:
                    Process.Start(new ProcessStartInfo("https://lanletro.example/revitplugins/" + Name.ToLower() + version));
                    break;
                case ProductFor.Renga:
                    Process.Start(new ProcessStartInfo("https://lanletro.example/rengaplugins/" + Name.ToLower() + version));
                    break;
                case ProductFor.nanoCAD:
                    Process.Start(new ProcessStartInfo("https://lanletro.example/nanocadplugins/" + Name.ToLower() + version));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception exception)
        {
            // Any failure, including the process start, is shown to the user and logged instead of
            // being thrown on.
            MessageBox.Show(exception.ToString());
            ErrorsLogger.AddException(exception);
        }
    }

    /// <summary>
    /// The two flags choose which current values are written; passing false for both writes
    /// nothing, though the keys are still created.
    /// </summary>
    public void SavePluginData(bool onOff, bool canAddToRibbon)
    {
        // A group has no registry key of its own, so each child saves under its own version key.
        if (IsAggregated)
        {
            foreach (var versionPlugin in _versionPlugins)
                versionPlugin.SavePluginData(onOff, canAddToRibbon);
            return;
        }

        // Keys are created under the current user when missing; the current property values are
        // written as "True" or "False" strings, which GetOnOff and GetCanAddToRibbon read back
        // with bool.TryParse.
        using (var companyKey = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro"))
        {
            using (var pluginsKey = companyKey?.CreateSubKey("Plugins"))
            {
                using (var pluginKey = pluginsKey?.CreateSubKey(Name))
                {
                    // An entry tied to a product version saves under a subkey named after that
                    // version; otherwise under the plugin key itself.
                    if (!string.IsNullOrEmpty(AvailableProductVersion))
                    {
                        using (var versionKey = pluginKey?.CreateSubKey(AvailableProductVersion))
                        {
                            if (onOff)
                                versionKey?.SetValue("OnOff", OnOff.ToString(), RegistryValueKind.String);
                            if (canAddToRibbon)
                                versionKey?.SetValue("CanAddToRibbon", CanAddToRibbon.ToString(), RegistryValueKind.String);
                        }
                    }
                    else
                    {
                        if (onOff)
                            pluginKey?.SetValue("OnOff", OnOff.ToString(), RegistryValueKind.String);
                        if (canAddToRibbon)
                            pluginKey?.SetValue("CanAddToRibbon", CanAddToRibbon.ToString(), RegistryValueKind.String);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields each single-version entry that is missing or out of date: for a group, the
    /// matching children; otherwise this entry or nothing.
    /// </summary>
    public IEnumerable<Plugin> GetInstallTargets()
    {
        if (!IsAggregated)
        {
            if (!Exists || HasNewVersion)
                yield return this;
            yield break;
        }

        foreach (var versionPlugin in _versionPlugins)
        {
            if (!versionPlugin.Exists || versionPlugin.HasNewVersion)
                yield return versionPlugin;
        }
    }

    public override string ToString() => Name;

    /// <summary>
    /// Joins version strings into a short list that compresses consecutive integer runs; the result
    /// is empty when no non-blank value remains.
    /// </summary>
    private static string FormatVersionsCompact(IEnumerable<string> versions)
    {
        var list = versions.Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (list.Count == 0)
            return string.Empty;

        var numeric = new List<int>();
        // One non-integer value switches the whole list to plain ordinal order with comma
        // separators, with no ranges.
        foreach (var v in list)
        {
            if (!int.TryParse(v, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                list.Sort(StringComparer.OrdinalIgnoreCase);
                return string.Join(", ", list);
            }

            numeric.Add(n);
        }

        numeric.Sort();
        var parts = new List<string>();
        // Walks the sorted numbers, growing the run [start, end] while the next value is equal or
        // one more; equal values come from strings like "07" and "7", which survive the string
        // Distinct.
        int start = numeric[0], end = start;
        // The loop runs one step past the end so the last run is written out.
        for (int i = 1; i <= numeric.Count; i++)
        {
            if (i < numeric.Count && (numeric[i] == end || numeric[i] == end + 1))
            {
                end = numeric[i];
                continue;
            }

            // A run of one gives a single number, a run of two gives "a, b", and a longer run
            // gives "a-b"; e.g. 2021, 2022, 2023, 2025, 2026 gives "2021-2023, 2025, 2026".
            if (start == end)
                parts.Add(start.ToString(System.Globalization.CultureInfo.InvariantCulture));
            else if (end - start == 1)
                parts.Add($"{start}, {end}");
            else
                parts.Add($"{start}-{end}");

            if (i < numeric.Count)
            {
                start = numeric[i];
                end = start;
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Blank versions are dropped, case-insensitive duplicates are removed, and the rest are
    /// ordered as strings.
    /// </summary>
    private IEnumerable<string> GetDistinctAvailableProductVersions()
    {
        return _versionPlugins
            .Select(p => p.AvailableProductVersion)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase);
    }

    private void OnVersionPluginPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores the events the group caused itself while pushing OnOff into its children.
        if (_isUpdatingVersionPlugins)
            return;

        switch (e.PropertyName)
        {
            case nameof(OnOff):
                // Clearing the cache makes the next OnOff read recompute All over the children.
                _onOff = null;
                RaiseOnOffChanged();
                break;

            // A child's path or version change can alter every install-related value of the group,
            // so each one is re-notified.
            case nameof(Path):
            case nameof(Version):
                OnPropertyChanged(nameof(Exists));
                OnPropertyChanged(nameof(ExistsAny));
                OnPropertyChanged(nameof(VersionText));
                OnPropertyChanged(nameof(HasNewVersion));
                OnPropertyChanged(nameof(IsPartiallyInstalled));
                OnPropertyChanged(nameof(PartiallyInstalledMessage));
                break;

            case nameof(IsVisibleWarningAboutMenu):
                OnPropertyChanged(nameof(IsVisibleWarningAboutMenu));
                break;
        }
    }

    /// <summary>
    /// Every property that depends on the on/off state is notified together.
    /// </summary>
    private void RaiseOnOffChanged()
    {
        OnPropertyChanged(nameof(OnOff));
        OnPropertyChanged(nameof(OnOffToolTip));
        OnPropertyChanged(nameof(IsPartiallyOn));
        OnPropertyChanged(nameof(PartiallyOnMessage));
    }

    /// <summary>
    /// A missing or unparsable OnOff value counts as on; a version key that is present wins,
    /// otherwise the plugin key is used, and with no plugin key at all the plugin counts as off.
    /// </summary>
    private bool GetOnOff()
    {
        if (IsAggregated)
            return _versionPlugins.All(p => p.OnOff);

        // When no version key exists, reading falls back to the plugin key.
        if (!string.IsNullOrEmpty(AvailableProductVersion))
        {
            using (RegistryKey versionKey = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro\Plugins\" + Name + @"\" + AvailableProductVersion))
            {
                if (versionKey != null)
                    return !bool.TryParse(versionKey.GetValue("OnOff") as string, out var b) || b;
            }
        }

        using (RegistryKey pluginKey = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro\Plugins\" + Name))
        {
            if (pluginKey == null)
                return false;
            return !bool.TryParse(pluginKey.GetValue("OnOff") as string, out var b) || b;
        }
    }

    /// <summary>
    /// Same lookup order as GetOnOff, except that with no plugin key at all the ribbon is allowed.
    /// </summary>
    private bool GetCanAddToRibbon()
    {
        // Renga не поддерживает добавление ленточных кнопок для плагинов
        if (Product == ProductFor.Renga)
            return false;

        if (!string.IsNullOrEmpty(AvailableProductVersion))
        {
            using (RegistryKey versionKey = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro\Plugins\" + Name + @"\" + AvailableProductVersion))
            {
                if (versionKey != null)
                    return !bool.TryParse(versionKey.GetValue("CanAddToRibbon") as string, out var b) || b;
            }
        }

        using (RegistryKey pluginKey = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro\Plugins\" + Name))
        {
            if (pluginKey == null)
                return true;
            return !bool.TryParse(pluginKey.GetValue("CanAddToRibbon") as string, out var b) || b;
        }
    }

    /// <summary>
    /// Runs after the icon getter returns; MenuIcon is re-notified only when it currently shows the
    /// icon that just loaded.
    /// </summary>
    private async Task LoadImageAsync(bool big)
    {
        if (big)
        {
            _largeIcon = await GetImageAsync("32x32");
            OnPropertyChanged(nameof(LargeIcon));
            if (Size == PluginSize.Large)
                OnPropertyChanged(nameof(MenuIcon));
            return;
        }

        _smallIcon = await GetImageAsync("16x16");
        OnPropertyChanged(nameof(SmallIcon));
        if (Size == PluginSize.Small)
            OnPropertyChanged(nameof(MenuIcon));
    }

    // Лёгкий сетевой запрос с коротким таймаутом; иконка меню не критична — при любой ошибке отдаём заглушку
    private async Task<BitmapImage> GetImageAsync(string size)
    {
        try
        {
            // The token cancels the request after two seconds, and a timeout lands in the same
            // fallback as any other error.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                var url = "https://lanletro.example/images/Icons/" + Name + "_" + size + ".png";
                using (var response = await _httpClient.GetAsync(url, cts.Token))
                {
                    response.EnsureSuccessStatusCode();
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    using (var ms = new MemoryStream(bytes))
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the stream can be
                        // disposed right after; Freeze makes the image read-only and usable from
                        // other threads.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                        bi.Freeze();
                        return bi;
                    }
                }
            }
        }
        catch
        {
            return GetFallbackImage(size);
        }
    }

    /// <summary>
    /// Loads a placeholder of the requested size from the application's own resources, e.g. "16x16"
    /// picks NoIcon_16x16.png.
    /// </summary>
    private static BitmapImage GetFallbackImage(string size)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.UriSource = new Uri("pack://application:,,,/rensaRen;component/Resources/NoIcon_" + size + ".png");
        bi.EndInit();
        bi.Freeze();
        return bi;
    }
}
