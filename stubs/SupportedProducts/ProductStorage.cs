// Stand-in for the outside library SupportedProducts: only the members rensaRen calls, written from its callers.
//
// ProductStorage finds the installed host products from their registration, read through Microsoft.Win32.Registry
// under both HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER. Each subkey below is one installation:
//   AutoCAD  Software\Autodesk\AutoCAD\<release>\<product key>  e.g. ...\AutoCAD\R24.1\ACAD-5101:409 -> "2022"
//            (releases R19.0 ... R25.1 = 2013 ... 2026 in any case, see ProductHelpers; other release keys are skipped)
//   Revit    Software\Autodesk\Revit\<year>                     e.g. ...\Revit\2024 -> "2024"
//   Renga    Software\Renga Software\Renga\<version>             e.g. ...\Renga\8.4 -> "8.4"
//   nanoCAD  Software\Nanosoft\nanoCAD x64\<version>             e.g. ...\nanoCAD x64\23.0 -> "23"
// The suite is connected to an AutoCAD, Renga or nanoCAD installation when that key has the subkey
// Applications\ModPlus (its load entry), and to a Revit version when ModPlus.addin lies in that version's add-ins
// folder (RevitAddinsLocation.GetAddinFolder(year, false)).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace SupportedProducts.Products
{
    /// <summary>
    /// Host products installed on this PC
    /// </summary>
    public class ProductStorage
    {
        /// <summary>
        /// Reads the installations from the registry
        /// </summary>
        public ProductStorage()
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                ForEachSubKey(hive.OpenSubKey(@"Software\Autodesk\AutoCAD"), (release, releaseKey) =>
                {
                    var year = ProductHelpers.AutocadReleases.FirstOrDefault(
                        r => r.Release.Equals(release, StringComparison.OrdinalIgnoreCase)).Year;
                    if (year != null)
                        ForEachSubKey(releaseKey, (_, productKey) => Autocad.Add(new HostProductInstallation(year, HasLoadEntry(productKey))));
                });
                ForEachSubKey(hive.OpenSubKey(@"Software\Autodesk\Revit"), (year, _) => Revit.Add(new HostProductInstallation(
                    year, File.Exists(Path.Combine(RevitAddinsLocation.GetAddinFolder(year, false), "ModPlus.addin")))));
                ForEachSubKey(hive.OpenSubKey(@"Software\Renga Software\Renga"), (version, key) =>
                    Renga.Add(new HostProductInstallation(version, HasLoadEntry(key))));
                ForEachSubKey(hive.OpenSubKey(@"Software\Nanosoft\nanoCAD x64"), (version, key) =>
                    Nanocad.Add(new HostProductInstallation(version.Split('.')[0], HasLoadEntry(key))));
            }
        }

        /// <summary>
        /// Installed AutoCAD
        /// </summary>
        public List<HostProductInstallation> Autocad { get; } = new();

        /// <summary>
        /// Installed Revit
        /// </summary>
        public List<HostProductInstallation> Revit { get; } = new();

        /// <summary>
        /// Installed Renga
        /// </summary>
        public List<HostProductInstallation> Renga { get; } = new();

        /// <summary>
        /// Installed nanoCAD
        /// </summary>
        public List<HostProductInstallation> Nanocad { get; } = new();

        /// <summary>
        /// External versions of the installed product, each once
        /// </summary>
        /// <param name="productName">autocad, revit, renga or nanocad, in any case</param>
        /// <param name="onlyConnected">Only installations the suite is connected to</param>
        public IEnumerable<string> GetExternalVersions(string productName, bool onlyConnected)
        {
            var installations = productName.ToLowerInvariant() switch
            {
                "autocad" => Autocad,
                "revit" => Revit,
                "renga" => Renga,
                "nanocad" => Nanocad,
                _ => new List<HostProductInstallation>()
            };
            return installations.Where(i => i.IsConnected || !onlyConnected).Select(i => i.ExternalVersion).Distinct();
        }

        private static bool HasLoadEntry(RegistryKey key)
        {
            using (var loadEntry = key.OpenSubKey(@"Applications\ModPlus"))
                return loadEntry != null;
        }

        private static void ForEachSubKey(RegistryKey key, Action<string, RegistryKey> action)
        {
            if (key == null)
                return;
            using (key)
            {
                foreach (var name in key.GetSubKeyNames())
                {
                    using (var subKey = key.OpenSubKey(name))
                    {
                        if (subKey != null)
                            action(name, subKey);
                    }
                }
            }
        }
    }
}
