/*
 * Works out which core components need an update by comparing server component versions with what
 * is on disk, and returns one install item for each component that is out of date. CheckForUpdates
 * takes the first ComponentDto of each ComponentType from the constructor's list and passes it to
 * a per-component check. Each check returns an empty or one-item list, and the results are joined
 * in a fixed order. All checks share the caller's UpdateMessage and may set its
 * HasImportantUpdates flag under rules that differ slightly from check to check. Each check
 * catches and logs its own exceptions, so one failing component does not stop the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using rensaRen.Enums;
using SupportedProducts.Products;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using rensaRen.Web.Dto;
using rensaRen.Web;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Update checker for core components
    /// </summary>
    public class CoreUpdateChecker : IUpdateChecker
    {
        /// <summary>
        /// Server data for all component types. Only the first entry of each type is read; later
        /// duplicates are ignored.
        /// </summary>
        private readonly List<ComponentDto> _components;
        /// <summary>
        /// Owned by the caller. Code here only ever sets HasImportantUpdates to true and never
        /// resets it, so a flag raised by one check survives the others.
        /// </summary>
        private readonly UpdateMessage _updateMessage;

        public CoreUpdateChecker(List<ComponentDto> components, UpdateMessage updateMessage)
        {
            _components = components;
            _updateMessage = updateMessage;
        }

        /// <summary>
        /// Runs the six checks in sequence and returns their items. If something throws outside the
        /// checks, such as FirstOrDefault on a null _components, it is logged and whatever was
        /// collected so far is still returned.
        /// </summary>
        public List<BaseUpdateItem> CheckForUpdates()
        {
            var result = new List<BaseUpdateItem>();
            try
            {
                // ExtAutocadDlls
                result.AddRange(CheckExtAutocadDllsVersion(_components.FirstOrDefault(c => c.ComponentType == ComponentType.ExtAutocadDlls)));

                // ExtNanocadDlls
                result.AddRange(CheckExtNanocadDllsVersion(_components.FirstOrDefault(c => c.ComponentType == ComponentType.ExtNanocadDlls)));

                // ExtRevitDlls
                result.AddRange(CheckExtRevitDllsVersion(_components.FirstOrDefault(c => c.ComponentType == ComponentType.ExtRevitDlls)));

                // ExtRengaDlls
                result.AddRange(CheckExtRengaDllsVersion(_components.FirstOrDefault(c => c.ComponentType == ComponentType.ExtRengaDlls)));

                // Data
                result.AddRange(CheckDataVersion(_components.FirstOrDefault(c => c.ComponentType == ComponentType.Data)));

                // DwgBase
                result.AddRange(CheckDwgBaseVersion(_components.FirstOrDefault(c => c.ComponentType == ComponentType.DwgBase)));
            }
            catch (Exception exception)
            {
                // Logged to both loggers so the summary below is still written after a failure.
                LocalLogger.Add($"ERROR during core update check: {exception}");
                ErrorsLogger.AddException(exception);
            }

            LocalLogger.Add(result.Count == 0
                ? "Core update check: no updates found"
                : $"Core update check: {result.Count} update(s) found: {string.Join(", ", result.Select(i => i.Name + " " + i.Version))}");
            return result;
        }

        /// <summary>
        /// Flags an update when any expected per-version library in the extensions directory is
        /// missing or older than the server version. One hit is enough for the single item, so the
        /// loop stops at the first such file.
        /// </summary>
        private IEnumerable<AppUpdateItem> CheckExtAutocadDllsVersion(ComponentDto extAutocadComponent)
        {
            var result = new List<AppUpdateItem>();
            try
            {
                // A missing server entry gives the user a localized error and returns no item,
                // instead of throwing on the Version access further down.
                if (extAutocadComponent == null)
                {
                    LocalLogger.Add("ERROR: no server data for ExtAutocadDlls component");
                    ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    return result;
                }

                var needUpdate = false;
                // Each supported version has its own library file, and files are inspected in list
                // order. Once one file needs updating, the later files are not checked.
                foreach (var supportedAutocadExternalVersion in ProductHelpers.SupportedAutocadExternalVersions)
                {
                    var file = Path.Combine(UpdaterSettings.ExtensionsDirectory, $"ModPlus_{supportedAutocadExternalVersion}.dll");
                    // There is no installed version to compare against, so a missing file always
                    // counts as an update. It is also marked important unless this product's
                    // messages are ignored.
                    if (!File.Exists(file))
                    {
                        needUpdate = true;
                        if (_updateMessage.IgnoreMessageForProduct("AutoCAD"))
                        {
                            break;
                        }

                        _updateMessage.HasImportantUpdates = true;
                        break;
                    }

                    if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion, out var fileVersion)
                        && extAutocadComponent.Version > fileVersion)
                    {
                        needUpdate = true;
                        // IsImportantUpdate decides the importance. An unimportant or ignored
                        // update still produces the item; it just leaves the shared flag alone.
                        if (!UpdaterHelpers.IsImportantUpdate(extAutocadComponent.Version, fileVersion)
                            || _updateMessage.IgnoreMessageForProduct("AutoCAD"))
                        {
                            break;
                        }

                        _updateMessage.HasImportantUpdates = true;
                        break;
                    }
                }

                if (needUpdate)
                {
                    var item = new AppUpdateItem
                    {
                        Name = "ExtDlls",
                        LocalName = Language.GetPluginLocalName("AutocadDlls"),
                        Version = extAutocadComponent.Version.ToString(),
                        InstallationFileName = $"ExtDlls_{extAutocadComponent.Version}.mpif",
                        Product = "AutoCAD"
                    };
                    result.Add(item);
                    LocalLogger.Add($"Core update found: AutoCAD ext dlls -> {extAutocadComponent.Version}");
                }
            }
            catch (Exception exception)
            {
                // Any exception, for example while reading file version info, is logged and the
                // list built so far is returned.
                LocalLogger.Add($"ERROR checking AutoCAD ext dlls version: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return result;
        }

        /// <summary>
        /// Applies the same first-hit rule as the check above to a second product's per-version
        /// libraries, each with its own file name pattern, installer prefix and product string. Its
        /// item reuses the Name ExtDlls, so only Product separates the two.
        /// </summary>
        private IEnumerable<AppUpdateItem> CheckExtNanocadDllsVersion(ComponentDto extNanocadComponent)
        {
            var result = new List<AppUpdateItem>();
            try
            {
                if (extNanocadComponent == null)
                {
                    LocalLogger.Add("ERROR: no server data for ExtNanocadDlls component");
                    ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    return result;
                }

                var needUpdate = false;
                foreach (var supportedNanocadVersion in ProductHelpers.SupportedNanocadVersions)
                {
                    // The file name pattern differs from the previous check, so the two product
                    // families never test each other's files.
                    var file = Path.Combine(UpdaterSettings.ExtensionsDirectory, $"ModPlus_nanoCAD_{supportedNanocadVersion}.dll");
                    if (!File.Exists(file))
                    {
                        needUpdate = true;
                        if (_updateMessage.IgnoreMessageForProduct("nanoCAD"))
                        {
                            break;
                        }

                        _updateMessage.HasImportantUpdates = true;
                        break;
                    }

                    if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion, out var fileVersion)
                        && extNanocadComponent.Version > fileVersion)
                    {
                        needUpdate = true;
                        if (!UpdaterHelpers.IsImportantUpdate(extNanocadComponent.Version, fileVersion)
                            || _updateMessage.IgnoreMessageForProduct("nanoCAD"))
                        {
                            break;
                        }

                        _updateMessage.HasImportantUpdates = true;
                        break;
                    }
                }

                if (needUpdate)
                {
                    var item = new AppUpdateItem
                    {
                        Name = "ExtDlls",
                        LocalName = Language.GetPluginLocalName("NanocadDlls"),
                        Version = extNanocadComponent.Version.ToString(),
                        InstallationFileName = $"ExtNanocadDlls_{extNanocadComponent.Version}.mpif",
                        Product = "nanoCAD"
                    };
                    result.Add(item);
                    LocalLogger.Add($"Core update found: nanoCAD ext dlls -> {extNanocadComponent.Version}");
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR checking nanoCAD ext dlls version: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return result;
        }

        /// <summary>
        /// Applies the same first-hit rule again to a third product's per-version libraries. This
        /// item gets a Name and installer prefix of its own.
        /// </summary>
        private IEnumerable<AppUpdateItem> CheckExtRevitDllsVersion(ComponentDto revitComponent)
        {
            var result = new List<AppUpdateItem>();
            try
            {
                if (revitComponent == null)
                {
                    LocalLogger.Add("ERROR: no server data for ExtRevitDlls component");
                    ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    return result;
                }

                var needUpdate = false;
                foreach (var supportedRevitVersion in ProductHelpers.SupportedRevitVersions)
                {
                    var file = Path.Combine(UpdaterSettings.ExtensionsDirectory, $"ModPlus_Revit_{supportedRevitVersion}.dll");
                    if (!File.Exists(file))
                    {
                        needUpdate = true;
                        if (_updateMessage.IgnoreMessageForProduct("Revit"))
                        {
                            break;
                        }

                        _updateMessage.HasImportantUpdates = true;
                        break;
                    }

                    if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion, out var fileVersion)
                        && revitComponent.Version > fileVersion)
                    {
                        needUpdate = true;
                        if (!UpdaterHelpers.IsImportantUpdate(revitComponent.Version, fileVersion)
                            || _updateMessage.IgnoreMessageForProduct("Revit"))
                        {
                            break;
                        }

                        _updateMessage.HasImportantUpdates = true;
                        break;
                    }
                }

                if (needUpdate)
                {
                    var item = new AppUpdateItem
                    {
                        Name = "ExtRevitDlls",
                        LocalName = Language.GetPluginLocalName("RevitDlls"),
                        Version = revitComponent.Version.ToString(),
                        InstallationFileName = $"ExtRevitDlls_{revitComponent.Version}.mpif",
                        Product = "Revit"
                    };
                    result.Add(item);
                    LocalLogger.Add($"Core update found: Revit ext dlls -> {revitComponent.Version}");
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR checking Revit ext dlls version: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return result;
        }

        /// <summary>
        /// Finds the libraries with a wildcard instead of a fixed version list. It inspects every
        /// match without stopping, so any outdated file among them can raise the important flag.
        /// </summary>
        private IEnumerable<AppUpdateItem> CheckExtRengaDllsVersion(ComponentDto rengaComponent)
        {
            var result = new List<AppUpdateItem>();
            try
            {
                if (rengaComponent == null)
                {
                    LocalLogger.Add("ERROR: no server data for ExtRengaDlls component");
                    ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    return result;
                }

                var needUpdate = false;
                var rengaFilesExists = false;
                // Only the top level of the extensions directory is searched. If that directory
                // does not exist, EnumerateFiles throws, and the catch below turns that into an
                // empty result.
                foreach (var f in Directory.EnumerateFiles(UpdaterSettings.ExtensionsDirectory, "ModPlus_Renga_*.dll", SearchOption.TopDirectoryOnly))
                {
                    rengaFilesExists = true;
                    if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(f).FileVersion, out var fileVersion)
                        && rengaComponent.Version > fileVersion)
                    {
                        needUpdate = true;
                        // The flag is raised only for an important update on a product that is not
                        // ignored. Because the loop keeps going after a hit, a later older file
                        // can still raise it.
                        if (UpdaterHelpers.IsImportantUpdate(rengaComponent.Version, fileVersion)
                            && !_updateMessage.IgnoreMessageForProduct("Renga"))
                        {
                            _updateMessage.HasImportantUpdates = true;
                        }
                    }
                }

                // With no matching file at all, an item is still produced. Unlike the fixed-list
                // checks, this case leaves HasImportantUpdates unchanged.
                if (!rengaFilesExists)
                {
                    needUpdate = true;
                }

                if (needUpdate)
                {
                    var item = new AppUpdateItem
                    {
                        Name = "ExtRengaDlls",
                        LocalName = Language.GetPluginLocalName("RengaDlls"),
                        Version = rengaComponent.Version.ToString(),
                        InstallationFileName = $"ExtRengaDlls_{rengaComponent.Version}.mpif",
                        Product = "Renga"
                    };
                    result.Add(item);
                    LocalLogger.Add($"Core update found: Renga ext dlls -> {rengaComponent.Version}");
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR checking Renga ext dlls version: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return result;
        }

        /// <summary>
        /// Compares the server Data version with the file version of one library in the Data folder
        /// under the current directory.
        /// </summary>
        private IEnumerable<AppUpdateItem> CheckDataVersion(ComponentDto dataComponent)
        {
            var result = new List<AppUpdateItem>();
            try
            {
                if (dataComponent == null)
                {
                    LocalLogger.Add("ERROR: no server data for Data component");
                    ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    return result;
                }

                var needUpdate = false;
                // Despite its name, this holds the server version. It is both the value compared
                // against and the version written into the item and installer name.
                var fileVersion = dataComponent.Version;

                var localFilePath = Path.Combine(UpdaterSettings.CurDir, "Data", "mpBaseInt.dll");

                if (File.Exists(localFilePath))
                {
                    // An unparseable FileVersion, or one equal to or above the server version,
                    // produces no item.
                    if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(localFilePath).FileVersion, out var localVersion)
                        && fileVersion > localVersion)
                    {
                        needUpdate = true;
                        // Data and DwgBase are filed under the same product string as the first
                        // library check, so ignoring that product also keeps their updates from
                        // being marked important.
                        if (UpdaterHelpers.IsImportantUpdate(fileVersion, localVersion)
                            && !_updateMessage.IgnoreMessageForProduct("AutoCAD"))
                        {
                            _updateMessage.HasImportantUpdates = true;
                        }
                    }
                }
                else
                {
                    // A missing library always needs an update, and it is marked important unless
                    // that product is ignored.
                    needUpdate = true;
                    if (!_updateMessage.IgnoreMessageForProduct("AutoCAD"))
                    {
                        _updateMessage.HasImportantUpdates = true;
                    }
                }

                if (needUpdate)
                {
                    // The display name comes from a localized resource, unlike the library checks,
                    // which use plugin local names.
                    var item = new AppUpdateItem
                    {
                        Name = "Data",
                        LocalName = Language.GetItem("h34"),
                        Version = fileVersion.ToString(),
                        InstallationFileName = $"Data_{fileVersion}.mpif",
                        Product = "AutoCAD"
                    };
                    result.Add(item);
                    LocalLogger.Add($"Core update found: Data -> {fileVersion}");
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR checking Data version: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return result;
        }

        /// <summary>
        /// Reads the local version from the version attribute on the root element of an XML file in
        /// the DwgBase directory, not from a file version.
        /// </summary>
        private IEnumerable<AppUpdateItem> CheckDwgBaseVersion(ComponentDto dwgBaseComponent)
        {
            var result = new List<AppUpdateItem>();
            try
            {
                if (dwgBaseComponent == null)
                {
                    LocalLogger.Add("ERROR: no server data for DwgBase component");
                    ErrorsLogger.AddUserError(Language.GetItem("err1"));
                    return result;
                }

                var needUpdate = false;
                var fileVersion = dwgBaseComponent.Version;

                var localFilePath = Path.Combine(UpdaterSettings.DwgBaseDirectory, "mpDwgBase.xml");
                if (File.Exists(localFilePath))
                {
                    // XDocument.Load throws on malformed XML, and Version.Parse below throws on a
                    // malformed attribute. Both cases reach the catch and return no item.
                    var dwgBaseXml = System.Xml.Linq.XDocument.Load(localFilePath);
                    var versionAttr = dwgBaseXml.Root?.Attribute("version")?.Value;
                    // A missing or empty version attribute is treated like an unknown install: an
                    // update is needed and, unless the product is ignored, it is important.
                    if (!string.IsNullOrEmpty(versionAttr))
                    {
                        var localVersion = Version.Parse(versionAttr);
                        if (fileVersion > localVersion)
                        {
                            needUpdate = true;
                            if (UpdaterHelpers.IsImportantUpdate(fileVersion, localVersion)
                                && !_updateMessage.IgnoreMessageForProduct("AutoCAD"))
                            {
                                _updateMessage.HasImportantUpdates = true;
                            }
                        }
                    }
                    else
                    {
                        needUpdate = true;
                        if (!_updateMessage.IgnoreMessageForProduct("AutoCAD"))
                        {
                            _updateMessage.HasImportantUpdates = true;
                        }
                    }
                }
                else
                {
                    // When the XML file is absent, an item is produced but HasImportantUpdates is
                    // left as it was.
                    needUpdate = true;
                }

                if (needUpdate)
                {
                    var item = new AppUpdateItem
                    {
                        Name = "DwgBase",
                        LocalName = Language.GetItem("h35"),
                        Version = fileVersion.ToString(),
                        InstallationFileName = $"DwgBase_{fileVersion}.mpif",
                        Product = "AutoCAD"
                    };
                    result.Add(item);
                    LocalLogger.Add($"Core update found: DwgBase -> {fileVersion}");
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR checking DwgBase version: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return result;
        }
    }
}
