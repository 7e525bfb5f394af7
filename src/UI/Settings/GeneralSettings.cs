/*
 * Backs the general settings page: language, theme and two window flags, each read from and
 * written straight to the registry through RegistryUtils. The constructor builds a fixed language
 * table and a theme list, then wraps a sorted copy of the themes in a grouped view for binding.
 * The only state kept in memory besides those tables is the language read at construction. Setting
 * the language compares the new value with that one to decide NeedReload, and raises notifications
 * so a bound reload message is re-read in the newly chosen language. Lookups that match nothing
 * fall back to ru-RU for language and LightBlue for theme.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using rensaRen.Infrastructure;
using rensaRen.Utils;

namespace rensaRen.UI.Settings
{
    internal class GeneralSettings : ObservableObject
    {
        /// <summary>
        /// Index-to-culture table; its numbering must match the arms of the switch in
        /// MessageAboutReload, since both are keyed by the same index.
        /// </summary>
        private readonly List<LangItem> _langItems;
        /// <summary>
        /// Language as stored when this object was built; NeedReload always compares against it,
        /// and it is never refreshed afterwards.
        /// </summary>
        private readonly string _languageOnLoad;

        public GeneralSettings()
        {
            // Materialized once so the lookups in CurrentLanguage search one fixed list instead of
            // re-running the iterator and creating new items on each call.
            _langItems = GetLangItems().ToList();
            _languageOnLoad = RegistryUtils.GetValue("CurrentLanguage");

            // Materialized so the view and PluginStyle work with the same Theme instances, which
            // lets a bound selection match by reference.
            Themes = GetThemes().ToList();
            // The view gets its own sorted copy: ordering by IsDark puts false before true, so
            // light themes come first, each group alphabetical by DisplayName.
            var view = new ListCollectionView(Themes
                .OrderBy(t => t.IsDark)
                .ThenBy(t => t.DisplayName).ToList());
            // Grouping on the same key used for the primary sort keeps each group's items
            // contiguous in the view.
            view.GroupDescriptions.Add(new PropertyGroupDescription("IsDark"));
            ThemesView = view;
        }

        public List<Theme> Themes { get; }

        public ICollectionView ThemesView { get; }

        /// <summary>
        /// Exposes the language as an index into _langItems, reading the registry on every get; no
        /// stored value, or a name not in the table, yields 0, the ru-RU entry.
        /// </summary>
        public int CurrentLanguage
        {
            get
            {
               var lang = RegistryUtils.GetValue("CurrentLanguage");
               return _langItems.FirstOrDefault(i => i.Name == lang)?.Index ?? 0;
            }
            set
            {
                // An index outside the table stores ru-RU. Example: loaded as en-US, setting 2
                // stores uk-UA and NeedReload becomes true; setting 1 afterwards makes it false
                // again.
                var newLang = _langItems.FirstOrDefault(i => i.Index == value)?.Name ?? "ru-RU";
                RegistryUtils.SetValue("CurrentLanguage", newLang);
                NeedReload = _languageOnLoad != newLang;
                // Only these two notifications are raised; MessageAboutReload re-reads
                // CurrentLanguage from the registry, so after this set it returns the text for the
                // newly chosen language.
                OnPropertyChanged("NeedReload");
                OnPropertyChanged("MessageAboutReload");
            }
        }

        public bool NeedReload { get; private set; }

        /// <summary>
        /// Picks the reload notice by CurrentLanguage in the same order as GetLangItems, so index 1
        /// (en-US) gives the English text and index 0 the Russian one.
        /// </summary>
        public string MessageAboutReload
        {
            get
            {
                // CurrentLanguage only returns indexes found in _langItems or 0, so the throwing
                // arm is reached only if that table gains an index with no arm here.
                return CurrentLanguage switch
                {
                    0 => "После закрытия окна настроек модуль автообновлений будет перезагружен для смены языка локализации",
                    1 => "After closing the settings window, the auto-update module will be restarted to change the localization language",
                    2 => "Після закриття вікна налаштувань модуль автооновлень буде перезавантажено для зміни мови локалізації",
                    3 => "Nach dem Schließen des Einstellungsfensters wird das Auto-Update-Modul neu gestartet, um die Lokalisierungssprache zu ändern",
                    4 => "Después de cerrar la ventana de configuración, el módulo de autoactualización se reiniciará para cambiar el idioma de localización",
                    5 => "关闭设置窗口后，自动更新模块将重新启动以更改本地化语言",
                    6 => "Après la fermeture de la fenêtre des paramètres, le module de mise à jour automatique sera redémarré pour changer la langue de localisation",
                    7 => "Após fechar a janela de configurações, o módulo de atualização automática será reiniciado para alterar o idioma de localização",
                    8 => "Sozlamalar oynasi yopilgandan soʻng, lokalizatsiya tilini oʻzgartirish uchun avtoyangilash moduli qayta ishga tushiriladi",
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
        }

        public bool ChangeCurrentLanguageBySupportedProduct
        {
            // Booleans are written as bool.ToString text and read back through the generic
            // GetValue overload.
            get => RegistryUtils.GetValue<bool>("ChangeCurrentLanguageBySupportedProduct");
            set => RegistryUtils.SetValue("ChangeCurrentLanguageBySupportedProduct", value.ToString());
        }

        /// <summary>
        /// The stored theme Name is matched against Themes; no stored value or an unknown name
        /// returns the theme named LightBlue.
        /// </summary>
        public Theme PluginStyle
        {
            get
            {
                var pluginStyle = RegistryUtils.GetValue("PluginStyle");
                var result = Themes.FirstOrDefault(t => t.Name == pluginStyle);
                // First throws if no theme is named LightBlue, so that entry must stay in
                // GetThemes.
                return result ?? Themes.First(t => t.Name == "LightBlue");
            }
            // Only the Name is persisted, so changing a theme's Name makes earlier saved choices
            // fall back to LightBlue.
            set => RegistryUtils.SetValue("PluginStyle", value.Name);
        }

        /// <summary>
        /// This flag and CloseWindowsByEsc are plain registry-backed values with no change
        /// notification of their own.
        /// </summary>
        public bool SaveWindowsPosition
        {
            get => RegistryUtils.GetValue<bool>("SaveWindowsPosition");
            set => RegistryUtils.SetValue("SaveWindowsPosition", value.ToString());
        }

        public bool CloseWindowsByEsc
        {
            get => RegistryUtils.GetValue<bool>("CloseWindowsByEsc");
            set => RegistryUtils.SetValue("CloseWindowsByEsc", value.ToString());
        }

        /// <summary>
        /// Fixed language table; the indexes are what CurrentLanguage exposes, so their numbering
        /// must stay in step with the MessageAboutReload switch.
        /// </summary>
        private IEnumerable<LangItem> GetLangItems()
        {
            yield return new LangItem(0, "ru-RU");
            yield return new LangItem(1, "en-US");
            yield return new LangItem(2, "uk-UA");
            yield return new LangItem(3, "de-DE");
            yield return new LangItem(4, "es-ES");
            yield return new LangItem(5, "zh-CN");
            yield return new LangItem(6, "fr-FR");
            yield return new LangItem(7, "pt-BR");
            yield return new LangItem(8, "uz-Latn-UZ");
        }

        /// <summary>
        /// Fixed theme catalogue read once by the constructor. Each entry passes a key, a readable
        /// title and seven color strings, mostly hex and in one case a named color; the entry keyed
        /// LightBlue must remain because PluginStyle falls back to it.
        /// </summary>
        private IEnumerable<Theme> GetThemes()
        {
            yield return new Theme(
                "AutodeskDark", "Autodesk Dark", "#0696d7", "#2e3441", "#758379", "#222933", "#43484e",
                "#3B4453", "#f5f5f5");
            yield return new Theme(
                "AutodeskLight", "Autodesk Light", "#0696d7", "#eeeeee", "#b7b7b7", "#eeeeee", "#c8c8c8",
                "#ffffff", "#3c3c3c");
            yield return new Theme(
                "BlackBlue", "Black Blue", "#42a5f5", "#000000", "#817F7F", "#000000", "#b8b8b8", "#252525",
                "#FFFFFF");
            yield return new Theme(
                "BlackGreen", "Black Green", "#4caf50", "#000000", "#817F7F", "#000000", "#b8b8b8", "#252525",
                "#FFFFFF");
            yield return new Theme(
                "BlackOrange", "Black Orange", "#ef6c00", "#000000", "#817F7F", "#000000", "#b8b8b8", "#252525",
                "#FFFFFF");
            yield return new Theme(
                "BlackWhite", "Black White", "#fafafa", "#000000", "#817F7F", "#000000", "#b8b8b8", "#252525",
                "#FFFFFF");
            yield return new Theme(
                "CornflowerBlue", "Cornflower Blue", "#5b8be5", "#FFFFFF", "#817F7F", "#F8FBFF", "#b8b8b8",
                "#FFFFFF", "#2A384E");
            yield return new Theme(
                "DarkDeepOrange", "Dark DeepOrange", "#e64a19", "#1B232F", "#817F7F", "#202020", "#b8b8b8",
                "#303030", "#FFFFFFFF");
            yield return new Theme(
                "DarkMatrix", "Dark Matrix", "#388e3c", "#1B232F", "#817F7F", "#202020", "#b8b8b8", "#303030",
                "#FFFFFF");
            yield return new Theme(
                "DarkPink", "Dark Pink", "#ff4081", "#1B232F", "#817F7F", "#202020", "#b8b8b8", "#303030", "#FFFFFF");
            yield return new Theme(
                "DarkRed", "Dark Red", "#e53935", "#1B232F", "#817F7F", "#202020", "#b8b8b8", "#303030", "#FFFFFF");
            yield return new Theme(
                "DarkWindows11", "Dark Windows 11", "#80B8ED", "#393939", "#393939", "#202020", "#9A9A9A", "#2D2D2D",
                "#FEFEFE");
            yield return new Theme(
                "GrayAutocad", "Gray AutoCAD", "#B2B2B2", "#383838", "#817F7F", "#383838", "#b8b8b8", "#5C5C5C",
                "#FFFFFFFF");
            yield return new Theme(
                "GrayAutocadInverse", "Gray AutoCAD Inverse", "#383838", "#EBEBEB", "#817F7F", "#CBCBCB", "#b8b8b8",
                "#FCFCFC", "#1A1A1A");
            yield return new Theme(
                "LightBlue", "Light Blue", "#1976d2", "#FFFFFFFF", "#817F7F", "#F4F4F5", "#b8b8b8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "LightBlueGray", "Light BlueGray", "#546e7a", "#FFFFFFFF", "#817F7F", "#F4F4F5", "#b8b8b8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "LightCarnation", "Light Carnation", "#f26c63", "#FFFFFFFF", "#817F7F", "#fbfbfb", "#b8b8b8",
                "#FFFFFF", "#384C58");
            yield return new Theme(
                "LightGreen", "Light Green", "#2E7D32", "#FFFFFFFF", "#817F7F", "#F4F4F5", "#b8b8b8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "LightIndigo", "Light Indigo", "#3f51b5", "#FFFFFF", "#817F7F", "#F4F4F5", "#b8b8b8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "LightPurple", "Light Purple", "#ab47bc", "#FFFFFF", "#817F7F", "#F4F4F5", "#b8b8b8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "LightRed", "Light Red", "#b71c1c", "#FFFFFF", "#817F7F", "#F4F4F5", "#b8b8b8", "#FFFFFF", "#1A1A1A");
            yield return new Theme(
                "LightStrict", "Light Strict", "#4495FD", "#E2E2E2", "#E2E2E2", "#FAFAFA", "#b8b8b8", "#FFFFFF",
                "#212121");
            yield return new Theme(
                "LightValencia", "Light Valencia", "#db4c3f", "#FFFFFF", "#817F7F", "#fafafa", "#b8b8b8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "LightWindows11", "Light Windows 11", "#556071", "#FDFDFD", "#D2D2D2", "#F2F2F2", "#B1B1B1", "#FDFDFD",
                "#323232");
            yield return new Theme(
                "Midnight", "Midnight", "#5287C0", "#1B232F", "#817F7F", "#202020", "#b8b8b8", "#303030", "#FFFFFF");
            yield return new Theme(
                "Monochrome", "Monochrome", "Black", "#FFFFFF", "#817F7F", "#FFFFFF", "#b8b8b8", "#FFFFFF", "#1A1A1A");
            yield return new Theme(
                "PowderAmaranth", "Powder Amaranth", "#ee2f3e", "#191826", "#817F7F", "#191826", "#b8b8b8", "#3f3c51",
                "#FFFFFF");
            yield return new Theme(
                "Renga", "Renga", "#697C8B", "#FEFEFE", "#A8B3BD", "#E6EAED", "#b8b8b8", "#FEFEFE", "#1A1A1A");
            yield return new Theme(
                "SoftBlue", "Soft Blue", "#4B99FE", "#FFFFFF", "#817F7F", "#FAFAFA", "#b8b8b8", "#FFFFFF", "#1A1A1A");
            yield return new Theme(
                "WhiteBlue", "White Blue", "#1976d2", "#FFFFFF", "#817F7F", "#FFFFFF", "#B8B8B8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "WhiteCyan", "White Cyan", "#006064", "#FFFFFF", "#817F7F", "#FFFFFF", "#B8B8B8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "WhiteDeepOrange", "White Deep Orange", "#bf360c", "#FFFFFF", "#817F7F", "#FFFFFF", "#B8B8B8",
                "#FFFFFF", "#1A1A1A");
            yield return new Theme(
                "WhiteLime", "White Lime", "#827717", "#FFFFFF", "#817F7F", "#FFFFFF", "#B8B8B8", "#FFFFFF",
                "#1A1A1A");
            yield return new Theme(
                "WhitePurple", "White Purple", "#8e24aa", "#FFFFFF", "#817F7F", "#FFFFFF", "#B8B8B8", "#FFFFFF",
                "#1A1A1A");
        }
    }
}
