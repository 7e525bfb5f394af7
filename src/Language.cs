/*
 * Loads localized UI strings from XML files in a Languages folder beside the program and keeps
 * those files current from two web sources. Initialize scans the local files and asks the storage
 * source, or the server if storage fails, for an index of languages. It downloads every language
 * that is missing locally or has a newer version, then picks the current language from the
 * registry or the installed UI culture and loads it into CurrentLanguageDocument. The getters read
 * sections of that document, and a table of CUI group headers built from all local files maps a
 * group name from any language to the current one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Xml.Linq;
using rensaRen.UI;
using rensaRen.Utils;
using rensaRen.Web;

namespace rensaRen
{
    public static class Language
    {
        public static readonly string[] RusWebLanguages = { "ru-RU", "be-BY", "kk-KZ", "ky-KZ", "tt-RU", "uk-UA", "Cy-uz-UZ", "Lt-uz-UZ" };

        /// <summary>
        /// Built by SetCuiGroupsMapping with one entry per readable language file that has a CUI
        /// section. It stays null until Initialize succeeds, and TryGetCuiLocalGroupName then
        /// returns its input unchanged.
        /// </summary>
        private static List<CuiGroupsForCulture> _cuiGroupsForCultures;

        /// <summary>
        /// Computed once, from UpdaterSettings.CurDir, when the class is first used.
        /// </summary>
        private static readonly string LangDir = Path.Combine(UpdaterSettings.CurDir, "Languages");

        /// <summary>
        /// Current language for program e.x. ru-Ru
        /// </summary>
        public static string CurrentLanguageName;

        /// <summary>
        /// Current language document
        /// </summary>
        public static XDocument CurrentLanguageDocument;

        /// <summary>
        /// Ensure updated language files and load the selected localization document
        /// </summary>
        /// <returns>
        /// True when at least one language file exists locally or was downloaded successfully;
        /// otherwise False and the localization problem window was shown.
        /// </returns>
        public static bool Initialize()
        {
            UpdaterSettings.EnsureDirectory(LangDir);
            // DownloadLanguages is evaluated first, so hasAnyLocalFiles is assigned before the
            // right-hand side reads it. Either a fresh download or an already present, parseable
            // file is enough to continue.
            if (DownloadLanguages(out bool hasAnyLocalFiles) || hasAnyLocalFiles)
            {
                // Runs after the download step because choosing the language checks which .xml
                // files exist on disk. The getters dereference CurrentLanguageDocument, so they
                // depend on this call having loaded it.
                SetCurrentLanguage(GetLangNameFromConfigFile());
                SetCuiGroupsMapping();
                return true;
            }

            // Reached only when no local file could be parsed and nothing was downloaded, so
            // CurrentLanguageDocument is left unset.
            ShowLocalizationProblemMessage();
            return false;
        }

        private static void ShowLocalizationProblemMessage()
        {
            var problemMessage = new LocalizationProblemMessage();
            problemMessage.ShowDialog();
        }

        /// <summary>
        /// Checks and downloads language files. Blocks the calling thread.
        /// </summary>
        public static bool DownloadLanguages(out bool hasAnyLocalFiles)
        {
            hasAnyLocalFiles = false;
            try
            {
                var localLanguages = new List<LocalLang>();
                string langDir = Path.Combine(UpdaterSettings.CurDir, "Languages");
                Directory.CreateDirectory(langDir);
                // Only top-level *.xml files are scanned. A file that fails to open or parse is
                // skipped rather than ending the scan.
                foreach (var localFile in Directory.EnumerateFiles(langDir, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    XElement xElement;
                    try
                    {
                        using var fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                        xElement = XElement.Load(fileStream);
                    }
                    catch
                    {
                        continue;
                    }

                    var nameAttr = xElement.Attribute("Name");
                    var verAttr = xElement.Attribute("Version");

                    // A file counts as installed only if its root has a Name and a parseable
                    // Version attribute, such as 1.2.0.0. Other files are left out of
                    // localLanguages, so a name the web index lists for them is downloaded again.
                    if (nameAttr != null && verAttr != null && Version.TryParse(verAttr.Value, out var version))
                    {
                        localLanguages.Add(new LocalLang
                        {
                            Name = nameAttr.Value,
                            File = localFile,
                            Version = version
                        });

                        hasAnyLocalFiles = true;
                    }
                }

                // Web updates
                int updatedCount = TryUpdateLanguageFilesSync(localLanguages);
                if (updatedCount > 0)
                    hasAnyLocalFiles = true;

                // True only when at least one file was replaced on this run; callers learn about
                // files that already existed through hasAnyLocalFiles. Any exception yields false,
                // with hasAnyLocalFiles keeping whatever value it had reached.
                return updatedCount > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get string item from localization file
        /// </summary>
        /// <param name="id">Element ID</param>
        /// <returns></returns>
        public static string GetItem(string id)
        {
            // Reads root/AutoUpdater/<id>. A missing element at any level gives "Localization
            // error" instead of throwing.
            return CurrentLanguageDocument.Element("ModPlus")?
                .Element("AutoUpdater")?
                .Element(id)?
                .Value.ReplaceSymbols() ?? "Localization error";
        }

        /// <summary>
        /// Get string item from common localization
        /// </summary>
        /// <param name="id">Element ID</param>
        /// <returns></returns>
        public static string GetCommonItem(string id)
        {
            // Same lookup as GetItem, but under the Common section.
            return CurrentLanguageDocument.Element("ModPlus")?
                .Element("Common")?
                .Element(id)?
                .Value.ReplaceSymbols() ?? "Localization error";
        }

        /// <summary>
        /// Get string item from ModPlus API localization
        /// </summary>
        /// <param name="id">Element ID</param>
        /// <returns></returns>
        public static string GetLanleTroApiItem(string id)
        {
            // Same lookup as GetItem, but under the ModPlusAPI section.
            return CurrentLanguageDocument.Element("ModPlus")?
                .Element("ModPlusAPI")?
                .Element(id)?
                .Value.ReplaceSymbols() ?? "Localization error";
        }

        /// <summary>
        /// Get string item from CUI localization
        /// </summary>
        /// <param name="id">Element ID</param>
        /// <returns></returns>
        public static string GetCUIItem(string id)
        {
            // Same lookup as GetItem, but under the CUI section.
            return CurrentLanguageDocument.Element("ModPlus")?
                .Element("CUI")?
                .Element(id)?
                .Value.ReplaceSymbols() ?? "Localization error";
        }

        /// <summary>
        /// Get local name of plugin
        /// </summary>
        /// <param name="funcName">Plugin function name</param>
        /// <returns></returns>
        public static string GetPluginLocalName(string funcName)
        {
            // Unlike the section getters, a missing plugin element or LocalName attribute falls
            // back to the function name itself, so callers always get displayable text.
            var pluginElement = CurrentLanguageDocument.Element("ModPlus")?.Element(funcName);
            if (pluginElement == null)
                return funcName;
            return pluginElement.Attribute("LocalName")?.Value.ReplaceSymbols() ?? funcName;
        }

        /// <summary>
        /// Get short description of plugin
        /// </summary>
        /// <param name="funcName">Plugin function name</param>
        /// <returns></returns>
        public static string GetPluginShortDescription(string funcName)
        {
            var pluginElement = CurrentLanguageDocument.Element("ModPlus")?.Element(funcName);
            if (pluginElement == null)
                return funcName;
            // A missing Description also returns the function name, not an empty string.
            return pluginElement.Attribute("Description")?.Value.ReplaceSymbols() ?? funcName;
        }

        /// <summary>
        /// Sets groups of plugin cui mapper
        /// </summary>
        private static void SetCuiGroupsMapping()
        {
            // Rebuilt on each call from every language file, not only the current one. This lets a
            // group name stored in any language be traced back to its element key.
            _cuiGroupsForCultures = new List<CuiGroupsForCulture>();
            foreach (var langFile in Directory.GetFiles(LangDir, "*.xml", SearchOption.TopDirectoryOnly))
            {
                XElement xElement;
                try
                {
                    using (var fileStream = new FileStream(langFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        xElement = XElement.Load(fileStream);
                    }
                }
                catch
                {
                    continue;
                }

                var langName = xElement.Attribute("Name");
                var cuiElement = xElement.Element("CUI");
                if (langName is not null && cuiElement is not null)
                {
                    var cuiGroupsForCulture = new CuiGroupsForCulture
                    {
                        LangName = langName.Value
                    };
                    foreach (var cuiGroupElement in cuiElement.Elements())
                    {
                        // Only child elements whose name contains "group" are kept, keyed by
                        // element name. A repeated element name within one file makes
                        // Dictionary.Add throw, and nothing in this method catches it.
                        if (cuiGroupElement.Name.LocalName.Contains("group"))
                            cuiGroupsForCulture.Headers.Add(cuiGroupElement.Name.LocalName, cuiGroupElement.Value);
                    }

                    _cuiGroupsForCultures.Add(cuiGroupsForCulture);
                }
            }
        }

        /// <summary>
        /// Возвращает имя группы CUI из локализации по умолчанию
        /// </summary>
        public static string TryGetCuiLocalGroupName(string group)
        {
            // Works in two passes: first find the element key whose text equals group in any
            // language, then return that key's text in the current language. For example, if en-US
            // has group3 = "Drawing", passing "Drawing" returns the current language's group3
            // text, or "Drawing" itself when that key is absent there.
            string result = group;
            if (_cuiGroupsForCultures is null)
                return result;

            string groupId = string.Empty;
            foreach (var cuiGroupsForCulture in _cuiGroupsForCultures)
            {
                foreach (var cuiGroupHeader in cuiGroupsForCulture.Headers)
                {
                    if (cuiGroupHeader.Value.Equals(group))
                    {
                        groupId = cuiGroupHeader.Key;
                        // This break leaves only the inner loop, so when several languages contain
                        // the same text the last matching language's key wins.
                        break;
                    }
                }
            }

            // A name that no language contains comes back unchanged.
            if (string.IsNullOrEmpty(groupId))
                return result;

            foreach (var cuiGroupsForCulture in _cuiGroupsForCultures)
            {
                // Compared case-sensitively with CurrentLanguageName. The first matching language
                // is used, and the outer loop stops there whether or not the key was found.
                if (cuiGroupsForCulture.LangName.Equals(CurrentLanguageName))
                {
                    foreach (var cuiGroupHeader in cuiGroupsForCulture.Headers)
                    {
                        if (cuiGroupHeader.Key.Equals(groupId))
                        {
                            result = cuiGroupHeader.Value;
                            break;
                        }
                    }

                    break;
                }
            }

            return result;
        }

        private static int TryUpdateLanguageFilesSync(List<LocalLang> localLanguages)
        {
            try
            {
                // Task.Run starts the async work without the caller's synchronization context, so
                // blocking with Wait does not wait on a continuation queued back to the calling
                // thread. Any exception, arriving wrapped in an AggregateException, makes the
                // result 0.
                var task = Task.Run(() => UpdateLanguageFilesAsync(localLanguages, CancellationToken.None));
                task.Wait();
                return task.Result;
            }
            catch
            {
            }

            return 0;
        }

        private static async Task<int> UpdateLanguageFilesAsync(List<LocalLang> localLanguages, CancellationToken token)
        {
            // Records which source answered the index request, so that each file download tries
            // the same source first and the other one second.
            bool storageAvailable = true;
            var downloaded = await TryDownloadXmlAsync(
                LanguageSource.Storage,
                "Langs",
                attemptTimeout: null,
                token).ConfigureAwait(false);
            if (downloaded is null)
            {
                storageAvailable = false;
                downloaded = await TryDownloadXmlAsync(
                    LanguageSource.Server,
                    "Langs",
                    attemptTimeout: null,
                    token).ConfigureAwait(false);
            }

            if (downloaded is null)
                return 0;

            var langsForUpdate = new List<string>();
            foreach (var xLang in downloaded.Elements("lang"))
            {
                var nameAttr = xLang.Attribute("Name");
                var verAttr = xLang.Attribute("Version");
                if (nameAttr is null || verAttr is null || !Version.TryParse(verAttr.Value, out var webVer))
                    continue;

                var local = localLanguages.FirstOrDefault(x => x.Name.Equals(nameAttr.Value));
                if (local != null && webVer <= local.Version)
                    continue;

                langsForUpdate.Add(nameAttr.Value);
            }

            if (langsForUpdate.Count == 0)
                return 0;

            // A fresh GUID subfolder keeps concurrent runs from sharing temporary files. The
            // finally block removes it even when downloads fail.
            string temporaryDirectory = Path.Combine(UpdaterSettings.TemporaryDirectory, Guid.NewGuid().ToString());
            Directory.CreateDirectory(temporaryDirectory);

            try
            {
                var first = storageAvailable ? LanguageSource.Storage : LanguageSource.Server;
                var second = storageAvailable ? LanguageSource.Server : LanguageSource.Storage;
                // All files download concurrently. Each task catches its own exceptions and
                // returns false, so one failure does not fault WhenAll.
                var downloadTasks = langsForUpdate
                    .Select(langName => DownloadLanguageFileAsync(langName, temporaryDirectory, first, second, token))
                    .ToArray();

                var results = await Task.WhenAll(downloadTasks).ConfigureAwait(false);
                // The number of successfully replaced files, which DownloadLanguages uses as
                // updatedCount.
                return results.Count(r => r);
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so they cannot replace the computed result.
                    Directory.Delete(temporaryDirectory, true);
                }
                catch
                {
                }
            }
        }

        private static async Task<bool> DownloadLanguageFileAsync(
            string langName,
            string temporaryDirectory,
            LanguageSource first,
            LanguageSource second,
            CancellationToken token)
        {
            string tempFile = null;
            try
            {
                // The second source is tried only when the first returns null, which covers
                // failure, an empty body or bad XML.
                var xDoc = await TryDownloadXmlAsync(first, langName, attemptTimeout: null, token).ConfigureAwait(false)
                           ?? await TryDownloadXmlAsync(second, langName, attemptTimeout: null, token).ConfigureAwait(false);

                if (xDoc is null)
                    return false;

                string finalFile = Path.Combine(LangDir, langName + ".xml");
                tempFile = Path.Combine(temporaryDirectory, langName + ".xml.tmp");
                // Saved into the temporary folder first and copied over the live file only when
                // non-empty. A failed save therefore never truncates an existing language file.
                xDoc.Save(tempFile);

                var tempInfo = new FileInfo(tempFile);
                if (!tempInfo.Exists || tempInfo.Length == 0)
                    return false;

                // The last cancellation check before the live file is overwritten.
                token.ThrowIfCancellationRequested();
                System.IO.File.Copy(tempFile, finalFile, true);
                // Cleared after a successful copy, so the finally block leaves that copy to the
                // caller's directory cleanup. On any earlier exit, the temporary file is deleted
                // below.
                tempFile = null;
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (tempFile is not null && System.IO.File.Exists(tempFile))
                {
                    try
                    {
                        System.IO.File.Delete(tempFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing for cancellation, an empty response, network errors and
        /// malformed XML. When attemptTimeout is set, a linked token cancels this one attempt after
        /// that time; all callers here pass null, so only the outer token applies.
        /// </summary>
        private static async Task<XElement> TryDownloadXmlAsync(
            LanguageSource source,
            string fileName,
            TimeSpan? attemptTimeout,
            CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return null;

            try
            {
                string xml;
                CancellationTokenSource attemptCts = null;
                var attemptToken = token;
                try
                {
                    if (attemptTimeout.HasValue)
                    {
                        attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        attemptCts.CancelAfter(attemptTimeout.Value);
                        attemptToken = attemptCts.Token;
                    }

                    if (source == LanguageSource.Storage)
                    {
                        using (var client = StorageApiClient.CreateClient())
                        {
                            xml = await client.DownloadLanguageFile(fileName, attemptToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        using (var client = await UpdateApiClient.CreateClientAsync(60).ConfigureAwait(false))
                        {
                            xml = await client.DownloadLanguageFile(fileName, attemptToken).ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    // Disposed whether the download succeeded or threw.
                    attemptCts?.Dispose();
                }

                // XElement.Parse throws on malformed XML, and the catch below turns that into
                // null.
                return string.IsNullOrEmpty(xml) ? null : XElement.Parse(xml);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets language name for program from settings file
        /// </summary>
        private static string GetLangNameFromConfigFile()
        {
            // The registry value takes precedence over the system culture, and either is used only
            // if its .xml file exists. Example: registry "de-DE" with no de-DE.xml returns "ru-RU"
            // without trying the system culture.
            string registryLanguage = RegistryUtils.GetValue("CurrentLanguage");
            if (!string.IsNullOrEmpty(registryLanguage))
            {
                if (!File.Exists(Path.Combine(UpdaterSettings.CurDir, "Languages", registryLanguage + ".xml")))
                    return "ru-RU";
                return registryLanguage;
            }
            var systemLanguage = CultureInfo.InstalledUICulture.Name;
            if (!File.Exists(Path.Combine(UpdaterSettings.CurDir, "Languages", systemLanguage + ".xml")))
                return "ru-RU";

            return systemLanguage;
        }

        /// <summary>
        /// Sets the current language from localization file loads and loads it into the memory
        /// </summary>
        private static void SetCurrentLanguage(string name)
        {
            // When the requested file is missing, ru-RU.xml is used, or else the first .xml file
            // found. First throws if the folder has none, but Initialize only calls this after a
            // file was found or downloaded. On the fallback path, CurrentLanguageName comes from
            // the file name, not from the Name attribute.
            string file = Path.Combine(LangDir, name + ".xml");
            if (File.Exists(file))
            {
                CurrentLanguageName = name;
                // FileShare.ReadWrite allows the file to be opened even while another handle has
                // it open for writing.
                using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    CurrentLanguageDocument = XDocument.Load(fileStream);
                }
            }
            else
            {
                file = Path.Combine(LangDir, "ru-RU.xml");
                if (!File.Exists(file))
                    file = Directory.EnumerateFiles(LangDir, "*.xml", SearchOption.TopDirectoryOnly).First();
                CurrentLanguageName = Path.GetFileNameWithoutExtension(file);
                using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    CurrentLanguageDocument = XDocument.Load(fileStream);
                }
            }
        }

        /// <summary>
        /// Converts literal sequences left in element text after XML parsing. For example, the two
        /// characters backslash and n become a line break, and &amp;lt; becomes &lt;. The
        /// replacements run in the order listed.
        /// </summary>
        private static string ReplaceSymbols(this string item)
        {
            return item
                .Replace("\\n", Environment.NewLine)
                .Replace("&qout;", "\"")
                .Replace("&#x0a;", Environment.NewLine)
                .Replace("&lt;", "<")
                .Replace("&gt;", ">");
        }

        /// <summary>
        /// Points the XmlDataProviders keyed Lang, LangApi and LangCommon at the current language
        /// file, so XAML bindings read the same strings as the getters. A missing key gives null
        /// from the indexer and is skipped; a resource of another type makes the cast throw.
        /// CurrentLanguageName must already be set.
        /// </summary>
        public static void SetLanguageProvider(ResourceDictionary dictionary)
        {
            var xmlDataProvider = (XmlDataProvider)dictionary["Lang"];
            if (xmlDataProvider != null)
            {
                xmlDataProvider.Source = GetCurrentLangUri();
            }

            xmlDataProvider = (XmlDataProvider)dictionary["LangApi"];
            if (xmlDataProvider != null)
            {
                xmlDataProvider.Source = GetCurrentLangUri();
            }

            xmlDataProvider = (XmlDataProvider)dictionary["LangCommon"];
            if (xmlDataProvider != null)
            {
                xmlDataProvider.Source = GetCurrentLangUri();
            }
        }

        private static Uri GetCurrentLangUri()
        {
            return new Uri(Path.Combine(UpdaterSettings.CurDir, "Languages", CurrentLanguageName + ".xml"), UriKind.RelativeOrAbsolute);
        }

        private enum LanguageSource
        {
            Storage,
            Server,
        }

        /// <summary>
        /// Holds the Name and Version read from a local file's root; Version drives the newer-than
        /// check against the web index.
        /// </summary>
        private class LocalLang
        {
            public string Name { get; set; }
            public Version Version { get; set; }
            public string File { get; set; }
        }

        private class CuiGroupsForCulture
        {
            public string LangName { get; set; }

            /// <summary>
            /// Maps group element names to their text in the language named by LangName.
            /// </summary>
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        }
    }
}
