/*
 * Polls the vendor's news feed about once an hour and shows at most one unseen item per pass as a
 * popup. StartLoopAsync runs a background loop that calls CheckForNewsAsync and picks the next
 * wait from its CheckResult. Ids of items already shown are read from subkey names under the
 * per-user registry key. The user's notification scopes come from UpdaterSettings. The title is
 * chosen by the current UI language and handed to NotificationService.
 */
using Microsoft.Win32;
using rensaRen.UI;
using rensaRen.Web;
using rensaRen.Web.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;

namespace rensaRen.TimeCheckers
{
    public class NewsChecker
    {
        /// <summary>
        /// Receives the popup that the factory lambda builds each time an item is shown, so it
        /// always refers to the latest one.
        /// </summary>
        private NewsOnSite _newsOnSite;

        /// <summary>
        /// Tells the loop how long to wait before the next pass. Several items mean a shorter wait,
        /// and a busy UI means a retry soon.
        /// </summary>
        internal enum CheckResult
        {
            Error,
            WasOneNewsItem,
            WasSeveralNewsItems,
            NoNewsItems,
            DispatcherIsBusy
        }

        /// <summary>
        /// Each cycle waits 4 minutes before checking, then waits again by result. After Error, one
        /// item or none the cycle is 60 minutes, after several items 25, and while busy 10.
        /// Cancelling the shared token during a delay throws, which ends the task as canceled.
        /// </summary>
        public Task StartLoopAsync()
        {
            return Task.Run(async () =>
            {
                LocalLogger.Add("[NEWSCHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromMinutes(4), ct);
                    switch (await CheckForNewsAsync())
                    {
                        case CheckResult.Error:
                        case CheckResult.WasOneNewsItem:
                        case CheckResult.NoNewsItems:
                            await Task.Delay(TimeSpan.FromMinutes(56), ct);
                            break;
                        case CheckResult.WasSeveralNewsItems:
                            await Task.Delay(TimeSpan.FromMinutes(21), ct);
                            break;
                        case CheckResult.DispatcherIsBusy:
                            await Task.Delay(TimeSpan.FromMinutes(6), ct);
                            break;
                        default:
                            await Task.Delay(TimeSpan.FromMinutes(56), ct);
                            break;
                    }
                }
            });
        }

        private async Task<CheckResult> CheckForNewsAsync()
        {
            List<long> listOfShowedIds;
            try
            {
                if (!UpdaterSettings.ShowNews)
                    return CheckResult.NoNewsItems;

                // QuietMode check
                if (UpdaterSettings.QuietMode)
                    return CheckResult.NoNewsItems;
                // An open updater window or an update in progress defers the popup instead of
                // dropping it, because DispatcherIsBusy leads to a quick retry.
                if (UpdaterHelpers.IsAnyWindowOpen() || UpdaterHelpers.IsUpdatingProcess)
                    return CheckResult.DispatcherIsBusy;

                // Check showed news
                using (var lanleTroKey = Registry.CurrentUser.CreateSubKey("Software\\LanleTro"))
                {
                    using (var newsKey = lanleTroKey?.CreateSubKey("News"))
                    {
                        listOfShowedIds = new List<long>();
                        if (newsKey != null)
                            listOfShowedIds.AddRange(newsKey.GetSubKeyNames().Select(s => Convert.ToInt64(s)));

                        var userItemNotificationStateIds = UpdaterSettings.NewsItemNotificationStateIds;

                        // A -1 entry in the user's scope list switches on every scope.
                        bool showAll = userItemNotificationStateIds.Contains(-1);
                        // Use API client
                        using (var apiClient = await ApiClient.CreateClientAsync())
                        {
                            var news = await apiClient.GetNewsAsync(DateTime.Now);
                            if (news == null || !news.Any())
                                return CheckResult.NoNewsItems;

                            // Only the first unseen item in feed order is handled. Later unseen
                            // items wait for the following passes.
                            var newsItem = news.FirstOrDefault(i => !listOfShowedIds.Contains(i.Id));
                            if (newsItem == null)
                                return CheckResult.NoNewsItems;

                            var strId = Convert.ToString(newsItem.Id);
                            // Local items are always shown. Other scopes are compared by their
                            // integer value against the user's list, so a filtered item is recorded
                            // as seen without being shown, and the next pass takes the next item.
                            if (showAll || newsItem.Scope == Enums.NewsItemScope.Local ||
                                userItemNotificationStateIds.Contains((int)newsItem.Scope))
                            {
                                string newsName;

                                if (Language.CurrentLanguageName == "ru-RU")
                                    newsName = newsItem.NameRu;
                                else if (Language.CurrentLanguageName == "en-US")
                                    newsName = newsItem.NameEn;
                                else if (Language.CurrentLanguageName == "uk-UA")
                                    newsName = newsItem.NameUa;
                                else if (Language.CurrentLanguageName == "de-DE")
                                    newsName = newsItem.NameDe;
                                else if (Language.CurrentLanguageName == "es-ES")
                                    newsName = newsItem.NameEs;
                                else if (Language.CurrentLanguageName == "zh-CN")
                                    newsName = newsItem.NameZh;
                                else
                                {
                                    // An unlisted culture falls back to the Russian title when it
                                    // is in RusWebLanguages, and to the English title otherwise.
                                    if (Language.RusWebLanguages.Contains(Language.CurrentLanguageName))
                                        newsName = newsItem.NameRu;
                                    else
                                        newsName = newsItem.NameEn;
                                }

                                // An item with no title in the chosen language shows nothing and
                                // is recorded as seen, but the pass still counts as a news result.
                                if (!string.IsNullOrEmpty(newsName))
                                {
                                    LocalLogger.Add("[NEWSCHECKER] Showing news item id=" + strId);
                                    await NotificationService.ShowCustom(
                                        () => _newsOnSite = new NewsOnSite(newsName, strId, newsItem.Url),
                                        PopupAnimation.None);
                                }
                                else
                                    newsKey?.CreateSubKey(strId)?.Dispose();
                            }
                            else
                                newsKey?.CreateSubKey(strId)?.Dispose();

                            // The count covers everything the feed returned, including items
                            // already seen or filtered out. For example, three returned items
                            // where only an already-seen one remains still give
                            // WasSeveralNewsItems, so the next pass comes 25 minutes later.
                            return news.Count > 1
                                ? CheckResult.WasSeveralNewsItems
                                : CheckResult.WasOneNewsItem;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A bad item URL is kept out of the error log but still written to the local log,
                // and it still ends the pass as Error.
                if (exception is UriFormatException)
                {
                    // Ignore - Url is invalid
                }
                else
                    ErrorsLogger.AddException(exception);
                LocalLogger.Add("[NEWSCHECKER] ERROR while checking news: " + exception.GetType().Name + ": " + exception.Message);
                return CheckResult.Error;
            }
        }
    }
}
