/*
 * Builds, stores and reads per-product plugin menus as XML. GetStandardMenu tries the storage
 * client, then the update server, then a bundled "<product> standard menu.xml" in the program
 * folder. Every menu it returns, like every menu GetMenu returns, passes through
 * GetActualizedMenu, which keeps only functions whose plugin files exist. SetStandardMenu saves
 * that result to "<product> menu.xml" in the user data folder through a temporary file and a
 * retried replace, and SetMenu may also mirror it into the current user's registry. GetMenu reads
 * in priority order: an organization config override, the user file, the registry, then the
 * bundled file.
 */
namespace rensaRen.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Enums;
    using Microsoft.Win32;
    using Web;

    internal static class MenuUtils
    {
        /// <summary>
        /// Pause between replace attempts in ReplaceMenuFile. With three attempts there are at most
        /// two pauses, 400 ms in total, before the last error is thrown.
        /// </summary>
        private static readonly TimeSpan ReplaceRetryDelay = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Each attempt tries File.Replace and then an overwriting copy, so up to six write
        /// operations are made before giving up.
        /// </summary>
        private const int ReplaceAttempts = 3;

        /// <summary>
        /// Загрузка и установка меню для группового продукта либо в папку пользователя с данными или в реестр
        /// </summary>
        /// <param name="productFor">productFor</param>
        /// <returns></returns>
        public static async Task<bool> SetStandardMenu(ProductFor productFor)
        {
            // Every failure path returns false instead of throwing, so callers see only success or
            // failure while the cause goes to the logs.
            try
            {
                LocalLogger.Add($"Setting standard menu for {productFor}");
                // Download failures are absorbed inside GetStandardMenu. Null here means that
                // neither download nor the bundled file produced a menu.
                var downloadedMenu = await GetStandardMenu(productFor);

                #region Проверка для возможности использования локальной копии

                if (downloadedMenu == null)
                {
                    LocalLogger.Add(
                        $"ERROR: standard menu for {productFor} is null (not downloaded and no local copy)");
                    return false;
                }

                #endregion

                // Writing the file may throw. A file held by another process goes to the keyed log
                // below, and other errors go to the general handler.
                SetMenu(productFor, downloadedMenu);
                LocalLogger.Add($"Standard menu for {productFor} set successfully");
                return true;
            }
            catch (Exception ex) when (IoErrorUtils.IsFileInUse(ex))
            {
                // Файл меню занят другим процессом — меню не сохранено
                LocalLogger.AddThrottled(
                    $"menuutils:file-in-use:{productFor}",
                    $"[MENU] Menu file for {productFor} is in use by another process, menu was not saved: " + ex.Message);
                // The log key is built from the product, so throttling of repeated lock messages
                // is tracked separately for each product.
                return false;
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR setting standard menu for {productFor}: {exception}");
                ErrorsLogger.AddException(exception);
                // A full disk additionally raises a localized user-facing error, on top of the log
                // entries written for every exception that reaches this handler.
                if (IoErrorUtils.IsDiskFull(exception))
                    ErrorsLogger.AddUserError(Language.GetItem("err25"));
                return false;
            }
        }

        /// <summary>
        /// Установка загруженного стандартного меню
        /// </summary>
        /// <param name="productFor">productFor</param>
        /// <param name="menuXElement">standard menu as Xml element</param>
        public static void SetMenu(ProductFor productFor, XElement menuXElement)
        {
            // Save new menu to user application data folder
            SaveMenuToFile(
                Path.Combine(UpdaterSettings.UserDataDirectory, $"{productFor} menu.xml"),
                menuXElement);
            LocalLogger.Add($"Menu for {productFor} saved to disk");

            // The file is written first, so a failed save throws before the registry is touched.
            // The registry copy is refreshed only for these two products, and only when their
            // adaptation key already exists, so it is not created for users who lack it.
            if (productFor == ProductFor.AutoCAD || productFor == ProductFor.Revit)
            {
                // Opened read-only just to test whether the key exists. SaveMenuToRegistry opens
                // its own writable keys.
                using var adaptationKey = Registry.CurrentUser.OpenSubKey($@"Software\ModPlus\Adaptation\{productFor}");
                if (adaptationKey != null)
                {
                    SaveMenuToRegistry(productFor.ToString(), menuXElement);
                    LocalLogger.Add($"Menu for {productFor} also saved to registry (backward compatibility)");
                }
            }
        }

        /// <summary>
        /// Получение кастомного меню. Сначала проверяет настройки организации и только
        /// если путь к файлу не задан, читает меню пользователя из файла или реестра
        /// </summary>
        /// <param name="productFor">productFor</param>
        /// <param name="isSetByOrganizationSettings">True, если меню загружено из файла настроек организации</param>
        /// <returns>Custom menu as XML element</returns>
        public static XElement GetMenu(ProductFor productFor, out bool isSetByOrganizationSettings)
        {
            // Сначала проверяем настройки организации. Корпоративная политика должна иметь
            // приоритет над персональным меню пользователя из файла или реестра
            try
            {
                // Any exception in this block, including malformed XML in the override file, is
                // logged and falls through to the user's own menu.
                if (OrganizationConfigFile.Exists)
                {
                    // An empty value, or a path to a file that does not exist, also falls through
                    // to the per-user sources.
                    var organizationMenuOverride = OrganizationConfigFile.GetValue("Menu", productFor.ToString());
                    if (!string.IsNullOrEmpty(organizationMenuOverride) &&
                        File.Exists(organizationMenuOverride))
                    {
                        // FileShare.ReadWrite lets the menu be read while another process keeps
                        // the file open for writing.
                        using (var fileStream = new FileStream(organizationMenuOverride, FileMode.Open,
                                   FileAccess.Read, FileShare.ReadWrite))
                        {
                            // The flag is set only after the override file was opened. If parsing
                            // then fails, it is reset to false after the catch.
                            isSetByOrganizationSettings = true;
                            return GetActualizedMenu(productFor, XElement.Load(fileStream));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add(
                    $"Could not read {productFor} menu from organization config: {exception.GetType().Name}: {exception.Message}");
            }

            // Reached when the override is absent or unreadable. From here the user file wins over
            // the registry.
            isSetByOrganizationSettings = false;
            var file = Path.Combine(UpdaterSettings.UserDataDirectory, $"{productFor} menu.xml");
            XElement standardMenu;
            if (File.Exists(file))
            {
                using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    standardMenu = XElement.Load(fileStream);
                }
            }
            else
                standardMenu = GetMenuFromRegistry(productFor.ToString());

            // IsEmpty holds only for an element with no content at all, such as the bare root that
            // GetMenuFromRegistry returns when no key or group was found. In that case the bundled
            // standard menu in the program folder is used.
            if (standardMenu.IsEmpty)
            {
                file = Path.Combine(UpdaterSettings.CurDir, $"{productFor} standard menu.xml");
                // If the bundled file is missing as well, the empty element goes on, and
                // GetActualizedMenu yields a root with no groups.
                if (File.Exists(file))
                {
                    using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        standardMenu = XElement.Load(fileStream);
                    }
                }
            }

            // User and registry menus are filtered again here, so functions whose plugin files
            // were removed after saving drop out of the result.
            return GetActualizedMenu(productFor, standardMenu);
        }

        /// <summary>
        /// Получение стандартного меню из хранилища или с сервера (программы наследия)
        /// </summary>
        /// <param name="productFor">productFor</param>
        /// <returns></returns>
        public static async Task<XElement> GetStandardMenu(ProductFor productFor)
        {
            XElement downloadedMenu = null;
            try
            {
                // Сначала пробуем скачать из хранилища
                using (var storageClient = StorageApiClient.CreateClient())
                {
                    // TryParseMenu turns an empty or malformed download into null, which sends
                    // control to the server fallback just as a failed download would.
                    downloadedMenu = TryParseMenu(await storageClient.DownloadMenuFile(productFor.ToString()));
                }

                // Если не скачалось — пробуем скачать с сервера
                if (downloadedMenu == null)
                {
                    LocalLogger.Add($"Could not get {productFor} menu from storage, trying server");
                    // Consulted only when storage produced no usable menu. An exception from
                    // either client skips straight to the catch below.
                    using (var apiClient = await UpdateApiClient.CreateClientAsync(60))
                    {
                        downloadedMenu = TryParseMenu(await apiClient.DownloadMenuFile(productFor.ToString()));
                    }
                }
            }
            // Сбой сети или сервера при скачивании меню — локальная копия ниже. Причина в журнале
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR getting {productFor} menu: {exception.GetType().Name}: {exception.Message}");
                // Cleared so that the local fallback below runs after any exception.
                downloadedMenu = null;
            }

            // Если скачать не удалось - пробуем использовать локальную копию
            if (downloadedMenu == null)
            {
                LocalLogger.Add($"Could not get {productFor} menu from storage and server, trying local copy");
                var localFile = Path.Combine(UpdaterSettings.CurDir, $"{productFor} standard menu.xml");
                if (File.Exists(localFile))
                {
                    // This load is outside the try block, so a malformed bundled file throws to
                    // the caller. SetStandardMenu logs that exception and returns false.
                    downloadedMenu = XElement.Load(localFile);
                    LocalLogger.Add($"Loaded {productFor} standard menu from local file");
                }
                else
                {
                    LocalLogger.Add($"ERROR: local standard menu for {productFor} not found");
                }
            }

            // A menu from any of the three sources is filtered by installed plugin files before it
            // is returned. Null is returned only when all three failed.
            return downloadedMenu != null ? GetActualizedMenu(productFor, downloadedMenu) : null;
        }

        /// <summary>
        /// Returns null for a null or empty string and for text that is not well-formed XML,
        /// logging the parse error. Callers can treat all these cases as no menu from this source.
        /// </summary>
        private static XElement TryParseMenu(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;
            try
            {
                return XElement.Parse(xml);
            }
            catch (Exception e)
            {
                LocalLogger.Add("Menu file is not valid xml: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lazy iterator: GetMenu runs only when enumeration starts, and again for each new
        /// enumeration. All Function names come first, then all SubFunction names, taken from the
        /// already filtered menu. A name that appears in several entries is yielded each time.
        /// </summary>
        public static IEnumerable<string> GetPluginNames(ProductFor productFor)
        {
            var menu = GetMenu(productFor, out _);
            foreach (var eFunction in menu.Descendants("Function"))
            {
                yield return eFunction.Attribute("Name")!.Value;
            }

            foreach (var eSubFunction in menu.Descendants("SubFunction"))
            {
                yield return eSubFunction.Attribute("Name")!.Value;
            }
        }

        /// <summary>
        /// Writes to a sibling ".new" file and then swaps it in, so a save that fails midway leaves
        /// the existing target file intact.
        /// </summary>
        private static void SaveMenuToFile(string file, XElement menuXElement)
        {
            var newFile = file + ".new";
            try
            {
                menuXElement.Save(newFile);
                // After a successful copy fallback the temporary file still exists. The finally
                // block below removes it.
                ReplaceMenuFile(newFile, file);
            }
            finally
            {
                // The cleanup runs on both success and failure. Its own errors are only logged, so
                // an exception from the save or replace is not masked.
                try
                {
                    if (File.Exists(newFile))
                        File.Delete(newFile);
                }
                catch (Exception exception)
                {
                    LocalLogger.Add($"WARNING: temporary menu file was not removed ({newFile}): {exception.GetType().Name}: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Moves the temporary file into place, or replaces an existing target with retries. Only
        /// IOException is caught, so any other exception type leaves immediately without retry.
        /// </summary>
        private static void ReplaceMenuFile(string temporaryFile, string file)
        {
            // With no existing target, File.Replace cannot be used, so a single Move is done
            // without retries.
            if (!File.Exists(file))
            {
                File.Move(temporaryFile, file);
                return;
            }

            IOException lastException = null;
            for (var attempt = 1; attempt <= ReplaceAttempts; attempt++)
            {
                try
                {
                    // Passing null as the backup name means the previous menu file is not kept.
                    File.Replace(temporaryFile, file, null);
                    return;
                }
                catch (IOException exception)
                {
                    lastException = exception;
                }

                try
                {
                    // Fallback when Replace fails: overwrite the target with a copy, leaving the
                    // temporary file for the caller to delete.
                    File.Copy(temporaryFile, file, true);
                    LocalLogger.Add($"Menu file was replaced by copying (attempt {attempt}): {file}");
                    return;
                }
                catch (IOException exception)
                {
                    lastException = exception;
                }

                // No pause follows the last attempt, so failure is reported straight away.
                if (attempt < ReplaceAttempts)
                    Thread.Sleep(ReplaceRetryDelay);
            }

            // The last recorded cause comes from the final copy attempt and is kept as
            // InnerException.
            throw new IOException($"Не удалось заменить файл меню \"{file}\"", lastException);
        }

        /// <summary>
        /// Получение актуализированного меню
        /// </summary>
        /// <param name="productFor">Для какого продукта требуется меню</param>
        /// <param name="standardMenu">Стандартное меню</param>
        /// <returns></returns>
        private static XElement GetActualizedMenu(ProductFor productFor, XElement standardMenu)
        {
            // Builds a fresh tree rather than editing the input, so the source element stays
            // unchanged. The root is named after the product, whatever the input root is called.
            var resultMenu = new XElement(productFor.ToString());
            foreach (var eGroup in standardMenu.Elements("Group"))
            {
                var gr = new XElement("Group");
                // The group name goes through the localization lookup, and a missing
                // SwitchableMenu defaults to General.
                gr.SetAttributeValue("GroupName",
                    Language.TryGetCuiLocalGroupName(eGroup.Attribute("GroupName")?.Value));
                gr.SetAttributeValue("SwitchableMenu",
                    eGroup.Attribute("SwitchableMenu")?.Value ?? "General");
                // Children other than StackedPanel and Function are dropped.
                foreach (var element in eGroup.Elements())
                {
                    if (element.Name == "StackedPanel")
                    {
                        var stackedPanel = new XElement("StackedPanel");
                        foreach (var eFunction in element.Elements("Function"))
                        {
                            var functionName = eFunction.Attribute("Name")?.Value;
                            // A function survives only when its plugin has files installed for
                            // this product.
                            if (PluginUtils.PluginAnyFileExist(productFor, functionName))
                            {
                                var function = new XElement("Function");
                                function.SetAttributeValue("Name", functionName);
                                // Functions inside a stacked panel always get size 16 and lose any
                                // SubFunction children, whatever the source said.
                                function.SetAttributeValue("WH", "16");
                                stackedPanel.Add(function);
                            }
                        }

                        // Panels and groups left without functions are omitted. For example, a
                        // group holding Function A and a panel with B and C, where only A and C
                        // are installed, becomes A plus a panel holding C alone.
                        if (stackedPanel.HasElements)
                            gr.Add(stackedPanel);
                    }
                    else if (element.Name == "Function")
                    {
                        var functionName = element.Attribute("Name")?.Value;
                        if (PluginUtils.PluginAnyFileExist(productFor, functionName))
                        {
                            var function = new XElement("Function");
                            function.SetAttributeValue("Name", functionName);
                            // WH is copied as is, and SetAttributeValue with null leaves the
                            // attribute out. Sub functions are copied by name without checking
                            // their own plugin files.
                            function.SetAttributeValue("WH", element.Attribute("WH")?.Value);
                            foreach (var eSubFunction in element.Elements("SubFunction"))
                            {
                                var subFunction = new XElement("SubFunction");
                                subFunction.SetAttributeValue("Name", eSubFunction.Attribute("Name")?.Value);
                                function.Add(subFunction);
                            }

                            gr.Add(function);
                        }
                    }
                }

                if (gr.HasElements)
                    resultMenu.Add(gr);
            }

            return resultMenu;
        }

        /// <summary>
        /// Сохраняем стандартное меню в реестр для обратной совместимости
        /// </summary>
        /// <param name="menuName">Identity menu</param>
        /// <param name="cuiXElement">Menu to save</param>
        private static void SaveMenuToRegistry(string menuName, XElement cuiXElement)
        {
            // Writes a key tree under the current user: a product key, a subkey per group, then
            // one per function or stacked panel, then one per sub function. Each level stores its
            // child order in an "Order" value joined with "$", so groups Draw and Edit give
            // "Draw$Edit". GetMenuFromRegistry reads this layout back. The null-conditional calls
            // skip every write below a key that came back null.
            using (var productsKey = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus"))
            using (var adaptationKey = productsKey?.CreateSubKey("Adaptation"))
            {
                // При пересоборке меню устаревшие группы удаляем
                adaptationKey?.DeleteSubKeyTree(menuName, false);

                // Recreated empty after the delete. The delete passes false, so a missing subtree
                // is not an error.
                using (var menuKey = adaptationKey?.CreateSubKey(menuName))
                {
                    // This first pass only builds the group order. It uses the same skip rule as
                    // the second pass, so Order names the same groups that get keys there.
                    var orderString = string.Empty;
                    foreach (var eGroup in cuiXElement.Elements("Group"))
                    {
                        var groupName = eGroup.Attribute("GroupName")?.Value;

                        // Для пустой группы ключ не создается, поэтому не добавляем ее в Order
                        if (!eGroup.HasElements || string.IsNullOrEmpty(groupName))
                            continue;

                        orderString += groupName + "$";
                    }

                    // TrimEnd drops the trailing separator. A menu with no usable groups stores an
                    // empty Order string.
                    menuKey?.SetValue("Order", orderString.TrimEnd('$'));

                    foreach (var eGroup in cuiXElement.Elements("Group"))
                    {
                        var groupName = eGroup.Attribute("GroupName")?.Value;
                        var switchableMenu = eGroup.Attribute("SwitchableMenu")?.Value ?? "General";

                        // Для пустой группы ключ не создается
                        if (!eGroup.HasElements || string.IsNullOrEmpty(groupName))
                            continue;

                        using (var groupKey = menuKey?.CreateSubKey(groupName))
                        {
                            var groupOrderString = string.Empty;
                            // Stacked panels have no name of their own, so each group numbers them
                            // in order of appearance as StkPanel_0, StkPanel_1 and so on. Empty
                            // panels are skipped and take no number.
                            var innerPanelIndex = 0;
                            foreach (var group in eGroup.Elements())
                            {
                                if (group.Name == "Function")
                                {
                                    var name = group.Attribute("Name")?.Value;
                                    var wh = group.Attribute("WH")?.Value;
                                    // A function without Name or WH gets no key and no entry in
                                    // the group Order.
                                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(wh))
                                        continue;

                                    groupOrderString += name + "$";
                                    using (var functionKey = groupKey?.CreateSubKey(name))
                                    {
                                        // Function Order is written only when the function has
                                        // child elements. Sub functions without a name are left
                                        // out of it.
                                        if (group.HasElements)
                                        {
                                            var functionOrderString = string.Empty;
                                            foreach (var eSubFunction in group.Elements("SubFunction"))
                                            {
                                                var subName = eSubFunction.Attribute("Name")?.Value;
                                                if (string.IsNullOrEmpty(subName))
                                                    continue;

                                                functionOrderString += subName + "$";
                                                // Sub function keys carry no values, since only
                                                // their existence and the parent Order are used.
                                                // Each key is therefore disposed at once.
                                                functionKey?.CreateSubKey(subName)?.Dispose();
                                            }

                                            functionKey?.SetValue("Order", functionOrderString.TrimEnd('$'));
                                        }

                                        // WH is stored explicitly as a string value.
                                        // GetMenuFromRegistry requires a string when it reads the
                                        // value back.
                                        functionKey?.SetValue("WH", wh, RegistryValueKind.String);
                                    }
                                }
                                else if (group.Name == "StackedPanel" && group.HasElements)
                                {
                                    var name = $"StkPanel_{innerPanelIndex}";
                                    innerPanelIndex++;
                                    groupOrderString += name + "$";
                                    using (var stackedPanelKey = groupKey?.CreateSubKey(name))
                                    {
                                        var stackedPanelOrderString = string.Empty;
                                        foreach (var eSubFunction in group.Elements("Function"))
                                        {
                                            var subName = eSubFunction.Attribute("Name")?.Value;
                                            if (string.IsNullOrEmpty(subName))
                                                continue;

                                            stackedPanelOrderString += subName + "$";
                                            stackedPanelKey?.CreateSubKey(subName)?.Dispose();
                                        }

                                        // Panel member functions store no WH. When the menu is
                                        // read back, GetActualizedMenu gives them size 16 again.
                                        stackedPanelKey?.SetValue("Order",
                                            stackedPanelOrderString.TrimEnd('$'));
                                    }
                                }
                            }

                            // The group Order mixes function names and panel names in their
                            // original sequence, such as "A$StkPanel_0$B".
                            groupKey?.SetValue("Order", groupOrderString.TrimEnd('$'));
                            groupKey?.SetValue("SwitchableMenu", switchableMenu);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Получение меню из реестра
        /// </summary>
        /// <param name="menuName">Identity menu</param>
        /// <returns></returns>
        private static XElement GetMenuFromRegistry(string menuName)
        {
            // The bare root is returned when neither key exists or nothing usable is found.
            // GetMenu relies on its IsEmpty state to fall back to the bundled menu.
            var resultMenu = new XElement(menuName);
            // The path under Software is tried first. The second path, directly under the current
            // user root, is read only when the first one is absent.
            using (var openKey = Registry.CurrentUser.OpenSubKey($@"Software\ModPlus\Adaptation\{menuName}") ??
                                 Registry.CurrentUser.OpenSubKey($@"ModPlus\Adaptation\{menuName}"))
            {
                // A missing Order value yields the empty default, which splits into a single empty
                // name that is skipped.
                if (openKey?.GetValue("Order", string.Empty) is string groups)
                {
                    var gNames = groups.Split('$');
                    if (gNames.Any())
                    {
                        foreach (var gName in gNames)
                        {
                            if (string.IsNullOrEmpty(gName))
                                continue;
                            using var keyGroup = openKey.OpenSubKey(gName);
                            // Groups named in Order but missing as keys, or having no subkeys, are
                            // left out, so a stale Order entry does not create a group.
                            if (keyGroup == null || keyGroup.SubKeyCount == 0)
                                continue;

                            var group = new XElement("Group");
                            group.SetAttributeValue("GroupName", gName);

                            // Falls back to General when the value is missing, as
                            // GetActualizedMenu does.
                            var switchableMenu = keyGroup.GetValue("SwitchableMenu")?.ToString() ?? "General";

                            group.SetAttributeValue("SwitchableMenu", switchableMenu);

                            if (keyGroup.GetValue("Order", string.Empty) is string functions)
                            {
                                var funNames = functions.Split('$');
                                if (funNames.Any())
                                {
                                    foreach (var funName in funNames)
                                    {
                                        if (string.IsNullOrEmpty(funName))
                                            continue;

                                        // Names with the StkPanel_ prefix are read as stacked
                                        // panels. Their functions get only a Name, and
                                        // GetActualizedMenu assigns them size 16.
                                        if (funName.StartsWith("StkPanel_"))
                                        {
                                            var stackedPanel = new XElement("StackedPanel");
                                            // A missing panel key is skipped. A panel key with an
                                            // empty Order still adds an empty panel, which
                                            // GetActualizedMenu drops later.
                                            using var eStackedPanel = keyGroup.OpenSubKey(funName);
                                            if (eStackedPanel != null)
                                            {
                                                if (eStackedPanel.GetValue("Order", string.Empty) is string
                                                    panelCommands)
                                                {
                                                    var pcNames = panelCommands.Split('$');
                                                    if (pcNames.Any())
                                                    {
                                                        foreach (var pcName in pcNames)
                                                        {
                                                            if (string.IsNullOrEmpty(pcName))
                                                                continue;

                                                            var pcFunc = new XElement("Function");
                                                            pcFunc.SetAttributeValue("Name", pcName);
                                                            stackedPanel.Add(pcFunc);
                                                        }
                                                    }
                                                }

                                                group.Add(stackedPanel);
                                            }
                                        }
                                        else
                                        {
                                            var function = new XElement("Function");
                                            function.SetAttributeValue("Name", funName);
                                            using var functionKey = keyGroup.OpenSubKey(funName);
                                            // A function is kept only when its key holds a
                                            // non-empty string WH, which matches what
                                            // SaveMenuToRegistry writes.
                                            if (functionKey?.GetValue("WH") is string wh && !string.IsNullOrEmpty(wh))
                                            {
                                                function.SetAttributeValue("WH", wh);

                                                if (functionKey.GetValue("Order", string.Empty) is string subsStr)
                                                {
                                                    var subs = subsStr.Split('$');
                                                    if (subs.Any())
                                                    {
                                                        foreach (var sub in subs)
                                                        {
                                                            if (string.IsNullOrEmpty(sub))
                                                                continue;
                                                            var subFun = new XElement("SubFunction");
                                                            subFun.SetAttributeValue("Name", sub);
                                                            function.Add(subFun);
                                                        }
                                                    }
                                                }

                                                group.Add(function);
                                            }
                                        }
                                    }
                                }
                            }

                            // Every group that passed the key checks is added, even if none of its
                            // functions survived. GetActualizedMenu removes such groups later.
                            resultMenu.Add(group);
                        }
                    }
                }
            }

            return resultMenu;
        }
    }
}
