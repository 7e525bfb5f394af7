/*
 * Builds the view model for one version entry of the change history from its XML element. The
 * constructor first composes the header, which also sets ComponentDisplayName and the help link.
 * It then turns each Change child into a ChangeStorySubItem and picks up the news link. Last, it
 * decides IsInstalled by finding the installed file for the entry and comparing its version with
 * the entry's Version attribute. The commands open the help and news pages through the shell.
 */
namespace rensaRen.Utils
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml.Linq;
    using Infrastructure;
    using SupportedProducts.Products;

    /// <summary>
    /// Item of change story
    /// </summary>
    internal class ChangeStoryItem : ObservableObject
    {
        /// <summary>
        /// Backing field for Visibility, the only property that raises PropertyChanged; the others
        /// are fixed after construction.
        /// </summary>
        private Visibility _visibility;
        /// <summary>
        /// Default help address, replaced by GetChangeStoryItemHeader when the entry has a Link
        /// attribute.
        /// </summary>
        private string _url = "https://product.example/";
        /// <summary>
        /// Set only in the constructor, from the first Change element that carries a Link
        /// attribute; stays null when none does.
        /// </summary>
        private readonly string _newsUrl;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeStoryItem"/>
        /// </summary>
        public ChangeStoryItem(XElement item)
        {
            // Must run first, because it fills ComponentDisplayName and _url, which nothing else
            // sets.
            Header = GetChangeStoryItemHeader(item);
            Changes = new List<ChangeStorySubItem>();
            foreach (var change in item.Elements("Change"))
            {
                // A Change without a Type attribute keeps an empty type and a collapsed badge.
                // Values such as New or Fix are the strings ChangeItemTypeToBrushConverter maps to
                // brushes.
                var typeVisibility = Visibility.Collapsed;
                var tType = string.Empty;
                var typeAttr = change.Attribute("Type");
                if (typeAttr != null)
                {
                    typeVisibility = Visibility.Visible;
                    tType = typeAttr.Value;
                }

                // Only the first link found is kept; later Link attributes are ignored.
                if (string.IsNullOrEmpty(_newsUrl))
                {
                    var linkAttr = change.Attribute("Link");
                    if (linkAttr != null)
                    {
                        _newsUrl = "http://product.example/" + linkAttr.Value;
                    }
                }

                Changes.Add(new ChangeStorySubItem(change.Value, typeVisibility, tType));
            }

            // The news link is shown only when some Change supplied an address.
            LinkToNewsVisibility = string.IsNullOrEmpty(_newsUrl) ? Visibility.Collapsed : Visibility.Visible;
            // Evaluated once against the files present at construction; later installs do not
            // update it.
            IsInstalled = CheckIsInstalled(item);
        }

        /// <summary>
        /// Display name
        /// </summary>
        public string ComponentDisplayName { get; private set; }

        /// <summary>
        /// Item header
        /// </summary>
        public string Header { get; }

        /// <summary>
        /// Item changes
        /// </summary>
        public List<ChangeStorySubItem> Changes { get; }

        /// <summary>
        /// Visibility
        /// </summary>
        public Visibility Visibility
        {
            get => _visibility;
            set
            {
                if (_visibility == value)
                    return;

                _visibility = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Visibility of link to news
        /// </summary>
        public Visibility LinkToNewsVisibility { get; }

        /// <summary>
        /// Gets a value indicatin whether a specific or higher version is installed for the current update story item"
        /// </summary>
        public bool IsInstalled { get; }

        /// <summary>
        /// Gets header for  <see cref="IsInstalled"/>
        /// </summary>
        public string IsInstalledHeader =>
            IsInstalled
                ? Language.GetItem("h52")
                : Language.GetItem("h54");

        /// <summary>
        /// Gets tool tip for <see cref="IsInstalled"/>
        /// </summary>
        public string IsInstalledToolTip =>
            IsInstalled
                ? Language.GetItem("h53")
                : Language.GetItem("h55");

        /// <summary>
        /// Go to help page command
        /// </summary>
        public ICommand GoToHelpPage =>
            new RelayCommand(() =>
            {
                // Process.Start with a web address relies on shell execution, the .NET Framework
                // default, to open it in the default browser.
                Process.Start(_url);
            });

        /// <summary>
        /// Go to news page command
        /// </summary>
        public ICommand GoToNewsPage =>
            new RelayCommand(() =>
            {
                Process.Start(_newsUrl);
            });

        /// <summary>
        /// Builds text such as "Revit: &lt;name&gt; 1.2.0 (&lt;Date&gt;)", where each part appears
        /// only when its attribute exists.
        /// </summary>
        private string GetChangeStoryItemHeader(XElement item)
        {
            var result = string.Empty;
            var product = string.Empty;
            var productAttr = item.Attribute("Product");
            if (productAttr != null)
            {
                product = productAttr.Value;
                result += product + ": ";
            }

            // name of component
            var name = Language.GetPluginLocalName(item.Attribute("Name")?.Value ?? string.Empty);
            // Falls back to the DisplayName attribute when localization returns nothing or its
            // error text. If DisplayName is also missing, name is null and the header keeps only
            // the other parts.
            if (string.IsNullOrEmpty(name) || name == "Localization error")
            {
                name = item.Attribute("DisplayName")?.Value;
            }

            result += name + " ";

            // Entries without a Product attribute are labeled Core.
            ComponentDisplayName = string.IsNullOrEmpty(product)
                ? $"Core: {name}"
                : $"{product}: {name}";

            var versionAttr = item.Attribute("Version");
            if (versionAttr != null)
            {
                result += versionAttr.Value + " ";
            }

            var dateAttr = item.Attribute("Date");
            if (dateAttr != null)
            {
                result += "(" + dateAttr.Value + ")";
            }

            var linkAttr = item.Attribute("Link");
            if (linkAttr != null)
            {
                // The Link value is appended to the base with no separator added.
                _url = "https://product.example" + linkAttr.Value;
            }

            return result;
        }

        /// <summary>
        /// Returns false when there is no Name or no parseable Version. Otherwise it picks one file
        /// for the entry, and returns true only if that file exists and its file version is at
        /// least the entry's Version.
        /// </summary>
        private bool CheckIsInstalled(XElement item)
        {
            var name = item.Attribute("Name")?.Value;
            if (string.IsNullOrEmpty(name))
                return false;
            if (!System.Version.TryParse(item.Attribute("Version")?.Value ?? string.Empty, out System.Version version))
                return false;

            var werePath = string.Empty;

            // Core tools map by name to fixed files in the program folder.
            if (name == "Configurator")
            {
                werePath = Path.Combine(UpdaterSettings.CurDir, "mpConfig.exe");
            }

            if (name == "AutoUpdater")
            {
                werePath = Path.Combine(UpdaterSettings.CurDir, "rensaRen.exe");
            }

            if (name == "DataBase")
            {
                werePath = Path.Combine(UpdaterSettings.CurDir, "Data", "mpBaseInt.dll");
            }

            // The drawing base is versioned by the version attribute on the root of its XML file,
            // which is compared and returned here when it can be read.
            if (name == "DwgBase")
            {
                werePath = Path.Combine(UpdaterSettings.DwgBaseDirectory, "mpDwgBase.xml");

                if (File.Exists(werePath))
                {
                    if (System.Version.TryParse(
                        XDocument.Load(werePath).Root?.Attribute("version")?.Value ?? string.Empty,
                        out System.Version installedVersion))
                    {
                        return installedVersion >= version;
                    }
                }
            }

            // Host libraries are located by the DisplayName text. AutoCAD, Revit and nanoCAD use
            // the first version in each supported-version list, while Renga takes the first
            // matching file of any version.
            if (name is "RevitDlls" or "AutocadDlls" or "RengaDlls" or "NanocadDlls")
            {
                var product = item.Attribute("DisplayName")?.Value ?? string.Empty;
                // получаем путь к библиотеке
                if (product.Contains("AutoCAD"))
                {
                    werePath = Path.Combine(
                        UpdaterSettings.ExtensionsDirectory,
                        $"ModPlus_{ProductHelpers.SupportedAutocadExternalVersions.First()}.dll");
                }
                else if (product.Contains("Revit"))
                {
                    werePath = Path.Combine(
                        UpdaterSettings.ExtensionsDirectory,
                        $"ModPlus_Revit_{ProductHelpers.SupportedRevitVersions.First()}.dll");
                }
                else if (product.Contains("Renga"))
                {
                    werePath = Directory.EnumerateFiles(
                        UpdaterSettings.ExtensionsDirectory,
                        $"ModPlus_Renga_*.dll",
                        SearchOption.TopDirectoryOnly).FirstOrDefault();
                }
                else if (product.Contains("nanoCAD"))
                {
                    werePath = Path.Combine(
                        UpdaterSettings.ExtensionsDirectory,
                        $"ModPlus_nanoCAD_{ProductHelpers.SupportedNanocadVersions.First()}.dll");
                }
            }

            // A function folder under Functions/<Product>/<Name> takes precedence. If it exists,
            // its first DLL replaces any path chosen above, and a folder with no DLLs leaves no
            // path, which gives false.
            var peDirectory = string.Empty;

            var peProduct = item.Attribute("Product")?.Value ?? string.Empty;
            if (peProduct == "AutoCAD")
                peDirectory = Path.Combine(UpdaterSettings.CurDir, "Functions", "AutoCAD", name);
            else if (peProduct == "Revit")
                peDirectory = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", name);
            else if (peProduct == "Renga")
                peDirectory = Path.Combine(UpdaterSettings.CurDir, "Functions", "Renga", name);
            else if (peProduct == "nanoCAD")
                peDirectory = Path.Combine(UpdaterSettings.CurDir, "Functions", "nanoCAD", name);

            if (!string.IsNullOrEmpty(peDirectory) && Directory.Exists(peDirectory))
            {
                werePath = Directory.GetFiles(peDirectory, "*.dll", SearchOption.TopDirectoryOnly).FirstOrDefault();
            }

            return !string.IsNullOrEmpty(werePath) &&
                   File.Exists(werePath) &&
                   System.Version.TryParse(
                       FileVersionInfo.GetVersionInfo(werePath).FileVersion,
                       out System.Version fileVersion) &&
                   fileVersion >= version;
        }
    }
}
