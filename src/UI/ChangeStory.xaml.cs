/*
 * Fills in the change-history window. At construction it sets the two version header labels from
 * localized common items. Once the content has rendered, it starts the data context's change-story
 * load without awaiting it. It then asks the update API for two figures: a current general
 * version, computed locally from UpdaterHelpers.GetMissedPlugins over all functions, and the
 * remote general version. Loaded and Closed keep UpdaterHelpers.IsChangeStoryWindowOpen in step
 * with whether the window is showing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using rensaRen.Web;
using rensaRen.Web.Dto;
using SupportedProducts;

namespace rensaRen.UI
{
    /// <summary>
    /// Логика взаимодействия для ChangeStory.xaml
    /// </summary>
    public partial class ChangeStory
    {
        public ChangeStory()
        {
            InitializeComponent();
            rensaRen.Language.SetLanguageProvider(Resources);
            TbCurrentGeneralVersionHeader.Text = rensaRen.Language.GetCommonItem("currentGeneralVersion") + ":";
            TbRemoteGeneralVersionHeader.Text = rensaRen.Language.GetCommonItem("remoteGeneralVersion") + ":";
        }

        private async void ChangeStory_OnContentRendered(object sender, EventArgs e)
        {
            ((ChangeStoryContext)DataContext).LoadChangeStory();

            // Any failure while creating the client or querying it is swallowed. The version text
            // blocks then keep whatever they held before.
            try
            {
                using (var apiClient = await UpdateApiClient.CreateClientAsync(60))
                {
                    // The current version is not fetched as a single value. It is derived on this
                    // side from the list of functions the API returns.
                    TbCurrentGeneralVersion.Text = VersionUtils.GetGeneralVersion(
                            UpdaterHelpers.GetMissedPlugins(await apiClient.GetAllFunctions())
                                .ToList())
                        .ToString();
                    TbRemoteGeneralVersion.Text = (await apiClient.GetGeneralVersion()).ToString();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Lets the window be dragged by pressing on the border.
        /// </summary>
        private void Border_OnMouseDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void BtClose_OnClick(object sender, RoutedEventArgs e) => Close();

        private void ChangeStory_OnLoaded(object sender, RoutedEventArgs e) => UpdaterHelpers.IsChangeStoryWindowOpen = true;

        private void ChangeStory_OnClosed(object sender, EventArgs e) => UpdaterHelpers.IsChangeStoryWindowOpen = false;
    }
}
