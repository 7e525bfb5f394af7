/*
 * Shows a window with the component change history, fetched as XML, and the local and remote
 * general versions. Once the content is rendered, LoadChangeStory checks connectivity and then
 * shows either the history list and version grid or only the no-internet message. The XML is
 * downloaded and parsed off the UI thread into ChangeStoryItem objects, and the version numbers
 * come from the update API client. Loading and closing set and clear the shared
 * IsChangeStoryWindowOpen flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using rensaRen.Utils;
using rensaRen.Web;
using SupportedProducts;

namespace rensaRen.Xaml
{
    /// <summary>
    /// История изменений обновляемых компонентов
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

        private void ChangeStory_OnContentRendered(object sender, EventArgs e)
        {
            LoadChangeStory();
        }

        /// <summary>
        /// Загрузка истории изменений из интернета
        /// </summary>
        private async void LoadChangeStory()
        {
            // Only the first element of the tuple returned by the connectivity check decides which
            // set of controls is shown.
            bool hasInternetConnection = (await WebUtils.HasAllConnectionAsync(3, 2000)).Item1;
            if (hasInternetConnection)
            {
                LbChangeStory.Visibility = Visibility.Visible;
                TbNoInternet.Visibility = Visibility.Collapsed;
                GridGeneralVersion.Visibility = Visibility.Visible;
                // Chooses between two localized XML addresses by whether the current language name
                // is in RusWebLanguages.
                string url = rensaRen.Language.RusWebLanguages.Contains(rensaRen.Language.CurrentLanguageName)
                    ? "https://updates.example/Downloads/ChangeStory/ChangeStory_RU.xml"
                    : "https://updates.example/Downloads/ChangeStory/ChangeStory_EN.xml";
                // Parsing runs as a separate task so the synchronous XElement.Load download does
                // not block the UI thread; after the await, execution continues on the UI thread,
                // where ItemsSource can be set.
                var loadTask = System.Threading.Tasks.Task<List<ChangeStoryItem>>.Factory.StartNew(() =>
                {
                    return ParseChangeStory(url);
                });
                await loadTask;
                // A null result means the download or parsing failed and was logged, so the list
                // is left without items.
                if (loadTask.Result != null)
                {
                    LbChangeStory.ItemsSource = loadTask.Result;
                }

                // The client is disposed when the block ends; the local general version is derived
                // from what GetMissedPlugins returns for the server's function list, while the
                // remote one is read from the server directly.
                using (var apiClient = await UpdateApiClient.CreateClientAsync())
                {
                    TbCurrentGeneralVersion.Text =
                        VersionUtils.GetGeneralVersion(
                                UpdaterHelpers.GetMissedPlugins(await apiClient.GetAllFunctions()).ToList())
                            .ToString();
                    TbRemoteGeneralVersion.Text = (await apiClient.GetGeneralVersion()).ToString();
                }
            }
            else
            {
                LbChangeStory.Visibility = Visibility.Collapsed;
                TbNoInternet.Visibility = Visibility.Visible;
                GridGeneralVersion.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds one ChangeStoryItem from each top-level Item element; any exception is logged and
        /// yields null rather than a partial list.
        /// </summary>
        private static List<ChangeStoryItem> ParseChangeStory(string fileUrl)
        {
            try
            {
                var result = new List<ChangeStoryItem>();
                var xDocument = XElement.Load(fileUrl);
                foreach (var xElement in xDocument.Elements("Item"))
                {
                    result.Add(new ChangeStoryItem(xElement));
                }

                return result;
            }
            catch (Exception exception)
            {
                ErrorsLogger.AddException(exception);
                return null;
            }
        }

        private void ChangeStory_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdaterHelpers.IsChangeStoryWindowOpen = true;
        }

        private void ChangeStory_OnClosed(object sender, EventArgs e)
        {
            UpdaterHelpers.IsChangeStoryWindowOpen = false;
        }
    }
}
