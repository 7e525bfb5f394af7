/*
 * Builds the settings window and ties its lifetime to the updater. The constructor fills each tab
 * header, label and check-box caption from the localization table by key, fills the license server
 * type list, and opens the requested tab. Loading and closing set a shared flag on UpdaterHelpers.
 * Every close also saves the updater settings; when the data context reports that a reload is
 * needed, closing also writes a registry marker, starts the executing assembly again and shuts the
 * application down. The window is dragged by its border and closed by its own button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using rensaRen.Utils;

namespace rensaRen.UI.Settings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsWindow"/> class.
        /// </summary>
        /// <param name="tabIndex">Индекс открываемой вкладки</param>
        public SettingsWindow(int tabIndex)
        {
            // InitializeComponent must run first, because the named elements given captions below
            // exist only after it.
            InitializeComponent();
            Title = rensaRen.Language.GetItem("cm6");

            TiGeneral.Header = rensaRen.Language.GetItem("s1");
            TbLanguage.Text = rensaRen.Language.GetItem("s5");
            ChkChangeLanguageBySupportedProduct.Content = rensaRen.Language.GetItem("s6");
            TbPluginStyle.Text = rensaRen.Language.GetItem("s7");
            ChkSaveWindowsPosition.Content = rensaRen.Language.GetItem("s8");
            ChkCloseWindowsByEsc.Content = rensaRen.Language.GetItem("s9");

            TiAutoUpdater.Header = rensaRen.Language.GetItem("c2");
            TbOrganizationOverrides.Text = rensaRen.Language.GetItem("s17");
            TbUpdateCheckTime.Text = rensaRen.Language.GetItem("s10");
            ChkGetStandardCui.Content = rensaRen.Language.GetItem("s11");
            ChkShowProgressDialog.Content = rensaRen.Language.GetItem("s12");
            ChkShowResultDialog.Content = rensaRen.Language.GetItem("s13");
            ChkNotShowNotificationsForUnimportantUpdates.Content = rensaRen.Language.GetItem("s14");
            ChkShowHtmlExceptionMessage.Content = rensaRen.Language.GetItem("s15");
            ChkAutoInstallNewPlugins.Content = rensaRen.Language.GetItem("s16");

            TiNotifications.Header = rensaRen.Language.GetItem("s2");
            TbNewsNotifications.Text = rensaRen.Language.GetItem("s18");

            TiProxy.Header = rensaRen.Language.GetItem("s3");
            ChkUseProxySettings.Content = rensaRen.Language.GetItem("s19");
            TbProxyAddress.Text = rensaRen.Language.GetItem("s20");
            TbProxyPort.Text = rensaRen.Language.GetItem("s21");
            TbProxyLogin.Text = rensaRen.Language.GetItem("s22");
            TbProxyPassword.Text = rensaRen.Language.GetItem("s23");
            BtCheckProxy.Content = rensaRen.Language.GetItem("s24");

            TiLicenseServer.Header = rensaRen.Language.GetItem("s4");
            TbServerType.Text = rensaRen.Language.GetItem("s25");
            // Each entry pairs a LicenseServerType with its localized caption, so the combo box
            // offers the three types None, LAN and Web as key-value items.
            CbServerType.ItemsSource = new Dictionary<LicenseServerType, string>
            {
                [LicenseServerType.None] = rensaRen.Language.GetItem("s26"),
                [LicenseServerType.LAN] = rensaRen.Language.GetItem("s27"),
                [LicenseServerType.Web] = rensaRen.Language.GetItem("s28")
            };
            TbLocalIpAddress.Text = rensaRen.Language.GetItem("s29");
            // The same key "s21" labels both the proxy port and the local license server port, and
            // "s24" labels both check buttons.
            TbLocalPort.Text = rensaRen.Language.GetItem("s21");
            TbWebGuid.Text = rensaRen.Language.GetItem("s30");
            TbWebEmail.Text = rensaRen.Language.GetItem("s31");
            BtCheckWebLicenseServer.Content = rensaRen.Language.GetItem("s24");

            // The tab is chosen by zero-based index into TcSettings, so a caller can open the
            // window directly on one tab.
            TcSettings.SelectedIndex = tabIndex;
        }

        private void SettingsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The flag is static on UpdaterHelpers, so code outside this window can see that the
            // window is open.
            UpdaterHelpers.IsSettingsWindowOpen = true;
        }

        private void SettingsWindow_OnClosed(object sender, EventArgs e)
        {
            // The flag is cleared and the settings are saved on every close, whether or not a
            // restart follows.
            UpdaterHelpers.IsSettingsWindowOpen = false;
            UpdaterSettings.SaveSettings();

            // Смена языка локализации: перезапуск модуля автообновлений
            if (((SettingsContext)DataContext).General.NeedReload)
            {
                // The marker is written before the new process starts and before this application
                // shuts down.
                RegistryUtils.SetValue("IsRestarting", "true");
                // Starts a new process from the executing assembly's own file, then the current
                // application shuts itself down.
                Process.Start(Assembly.GetExecutingAssembly().Location);
                Application.Current.Shutdown();
            }
        }

        private void Border_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, because WPF's DragMove throws when the left
            // mouse button is not pressed.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void BtClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
