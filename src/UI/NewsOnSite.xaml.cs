/*
 * Shows a news notification balloon with a link to the item. Every way out goes through OnClosing:
 * the close button, the link, a mouse-down on the view, or the notification-settings link.
 * OnClosing records the news id under the current user's registry key, closes the parent taskbar
 * balloon and clears UpdaterHelpers.IsShowedNewsMessage, which the constructor sets true.
 */
namespace rensaRen.UI
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using Hardcodet.Wpf.TaskbarNotification;
    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for NewsOnSite.xaml
    /// </summary>
    public partial class NewsOnSite
    {
        private readonly string _id;

        /// <summary>
        /// Initializes a new instance of the <see cref="NewsOnSite"/> class.
        /// </summary>
        /// <param name="newsName">News name</param>
        /// <param name="id">News ID</param>
        /// <param name="uri">Uri address for navigate</param>
        public NewsOnSite(string newsName, string id, string uri)
        {
            InitializeComponent();
            TbNewsName.Text = newsName;
            _id = id;
            // new Uri throws for a null or relative-only string, and that happens before the shown
            // flag is set.
            Hyperlink.NavigateUri = new Uri(uri);
            UpdaterHelpers.IsShowedNewsMessage = true;
            rensaRen.Language.SetLanguageProvider(Resources);
        }

        private void BtClose_OnClick(object sender, RoutedEventArgs e)
        {
            OnClosing();
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
            OnClosing();
        }

        private void NewsOnSite_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            OnClosing();
        }

        private void OnClosing()
        {
            // CreateSubKey opens a key that already exists, so repeated showings of the same id
            // leave a single News subkey named after it.
            using (var modPlusKey = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro"))
            {
                using var newsKey = modPlusKey?.CreateSubKey("News");
                newsKey?.CreateSubKey(_id)?.Dispose();
            }

            TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
            UpdaterHelpers.IsShowedNewsMessage = false;
        }

        private void HyperlinkNotificationSettings_OnClick(object sender, RoutedEventArgs e)
        {
            OnClosing();
            UpdaterSettings.ShowSettings(2);
        }
    }
}
