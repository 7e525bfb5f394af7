// Stand-in for the outside library SupportedProducts: only the members rensaRen calls, written from its callers.
// The supported versions are this stand-in's choice: AutoCAD 2013 ... 2026, Revit 2019 ... 2026 (older ones are
// removed by rensaRen's Cleaner), nanoCAD 20 ... 25.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SupportedProducts.Products
{
    /// <summary>
    /// Supported host versions and helpers around them
    /// </summary>
    public static class ProductHelpers
    {
        // AutoCAD releases (their registry key names) and the external versions they are sold as
        internal static readonly (string Release, string Year)[] AutocadReleases =
        {
            ("R19.0", "2013"), ("R19.1", "2014"), ("R20.0", "2015"), ("R20.1", "2016"), ("R21.0", "2017"),
            ("R22.0", "2018"), ("R23.0", "2019"), ("R23.1", "2020"), ("R24.0", "2021"), ("R24.1", "2022"),
            ("R24.2", "2023"), ("R24.3", "2024"), ("R25.0", "2025"), ("R25.1", "2026")
        };

        /// <summary>
        /// Supported AutoCAD versions
        /// </summary>
        public static IEnumerable<string> SupportedAutocadExternalVersions => AutocadReleases.Select(r => r.Year);

        /// <summary>
        /// Supported Revit versions
        /// </summary>
        public static IEnumerable<string> SupportedRevitVersions { get; } =
            new[] { "2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026" };

        /// <summary>
        /// Supported nanoCAD versions
        /// </summary>
        public static IEnumerable<string> SupportedNanocadVersions { get; } = new[] { "20", "21", "22", "23", "24", "25" };

        /// <summary>
        /// A plugin built for <paramref name="pluginVersion"/> works in <paramref name="productVersion"/> of the product:
        /// for Renga the major versions are the same, for the other products the versions are
        /// </summary>
        /// <param name="pluginVersion">Product version the plugin is built for</param>
        /// <param name="productVersion">External version of the product</param>
        /// <param name="productName">Product name, in any case</param>
        public static bool IsPluginVersionMatchProductVersion(string pluginVersion, string productVersion, string productName)
        {
            return productName.Equals("renga", StringComparison.OrdinalIgnoreCase)
                ? pluginVersion.Split('.')[0] == productVersion.Split('.')[0]
                : pluginVersion == productVersion;
        }

        /// <summary>
        /// Points the suite's Revit add-in manifest (ModPlus.addin in <paramref name="addinFolder"/>) at the suite's
        /// library for that Revit version in <see cref="SupportProductInteraction.ExtensionsDirectory"/>. The manifest's
        /// add-in id and entry class stay as the installer wrote them
        /// </summary>
        /// <param name="addinFolder">Revit add-ins folder</param>
        /// <param name="revitVersion">Revit version</param>
        /// <param name="overwrite">Rewrite a manifest that exists; false leaves it as it is</param>
        /// <returns>False when it failed; the exception goes to <see cref="SupportProductInteraction.ShowExceptionAction"/></returns>
        public static bool TryAttachModPlusToRevit(string addinFolder, string revitVersion, bool overwrite)
        {
            var file = Path.Combine(addinFolder, "ModPlus.addin");
            if (File.Exists(file) && !overwrite)
                return true;
            try
            {
                var manifest = XDocument.Load(file);
                foreach (var assembly in manifest.Descendants("Assembly"))
                    assembly.Value = Path.Combine(SupportProductInteraction.ExtensionsDirectory, $"ModPlus_Revit_{revitVersion}.dll");
                manifest.Save(file);
                return true;
            }
            catch (Exception exception)
            {
                SupportProductInteraction.ShowExceptionAction?.Invoke(exception);
                return false;
            }
        }
    }
}
