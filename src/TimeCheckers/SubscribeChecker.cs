/*
 * Warns the signed-in user that a subscription is running out, at most once per threshold of 14,
 * 7, 3 and 1 days for each subscription period. The loop checks 2 minutes after start and then
 * every 2 hours and 2 minutes. Each pass reads the already-notified periods from registry values
 * named after NotifyDay and asks the API for the user's licenses. It then picks the first
 * subscription that is ending, not renewed and not yet notified at its threshold. The updated
 * lists are written back before the popup is shown.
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
    internal class SubscribeChecker
    {
        /// <summary>
        /// Each name is also a registry value name. That value holds a comma-separated list of
        /// start-end periods already notified at this threshold.
        /// </summary>
        internal enum NotifyDay
        {
            D14,
            D7,
            D3,
            D1
        }

        public Task StartLoopAsync()
        {
            return Task.Run(async () =>
            {
                LocalLogger.Add("[SUBSCRIBECHECKER] Loop started");
                var ct = UpdaterHelpers.CancellationTokenSource.Token;
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromMinutes(2), ct);
                    await CheckSubscribes();
                    await Task.Delay(TimeSpan.FromHours(2), ct);
                }
            });
        }

        /// <summary>
        /// Существует ли более поздняя по дате окончания подписка, охватывающая тот же продукт.
        /// </summary>
        private static bool HasFollowingSubscribe(SubscribeLicenseInfoDto endingSubscribe,
            IEnumerable<SubscribeLicenseInfoDto> allSubscribes)
        {
            // A subscription counts as renewed when another one ends later, covers the same
            // product and starts no later than the day after this one ends. For example, for an
            // end on day D, a start on D+1 counts, while a start on D+2 leaves a gap and does not.
            // ReferenceEquals keeps the subscription from matching itself.
            var endDate = endingSubscribe.EndDate.Date;
            return allSubscribes.Any(s =>
                ReferenceEquals(s, endingSubscribe) == false
                && s.EndDate.Date > endDate
                && s.StartDate.Date <= endDate.AddDays(1)
                && IsCoveringProduct(s.Product, endingSubscribe.Product));
        }

        /// <summary>
        /// The product comparison ignores case.
        /// </summary>
        private static bool IsCoveringProduct(string product, string coveredProduct)
        {
            // Пустой (продуктово-независимый) Product покрывает все продукты.
            return string.IsNullOrWhiteSpace(product) ||
                   string.Equals(product, coveredProduct, StringComparison.OrdinalIgnoreCase);
        }

        private async Task CheckSubscribes()
        {
            try
            {
                // Once the ending message has been flagged as shown, no further checks run.
                if (UpdaterHelpers.IsShowedSubscribeEndingMessage)
                    return;

                // QuietMode check
                if (UpdaterSettings.QuietMode)
                    return;

                var key = Registry.CurrentUser.CreateSubKey("Software\\LanleTro");
                if (key == null)
                    return;
                // A missing UserId reads as an empty string and fails to parse, so a missing id
                // and an id of 0 both skip the check.
                if (!int.TryParse(key.GetValue("UserId", string.Empty).ToString(), out var userId))
                    return;
                if (userId == 0)
                    return;

                using (key)
                {
                    using (var subscribeNotificationsKey = key.CreateSubKey("SubscribeNotifications"))
                    {
                        if (subscribeNotificationsKey == null)
                            return;

                        // Lists are rebuilt from the registry on every pass, so duplicates and old
                        // periods stay as stored.
                        var notified = new Dictionary<NotifyDay, List<string>>();
                        foreach (NotifyDay day in Enum.GetValues(typeof(NotifyDay)))
                        {
                            var value = subscribeNotificationsKey.GetValue(day.ToString())?.ToString();
                            if (string.IsNullOrEmpty(value))
                                continue;
                            foreach (var dateRange in value.Split(','))
                            {
                                if (notified.TryGetValue(day, out var list))
                                    list.Add(dateRange);
                                else
                                    notified.Add(day, new List<string> { dateRange });
                            }
                        }

                        var message = string.Empty;
                        using (var client = await ApiClient.CreateClientAsync())
                        {
                            var userInfo = await client.GetUserInfoAsync(userId);

                            foreach (var subscribeLicenseDto in userInfo.SubscribeLicenses)
                            {
                                // The start and end dates together identify a subscription, so a
                                // renewed period with new dates is notified again.
                                var dateRange = string.Format("{0:yyyy-MM-dd}-{1:yyyy-MM-dd}",
                                    subscribeLicenseDto.StartDate, subscribeLicenseDto.EndDate);
                                // Days left count calendar dates. A subscription ending today or
                                // earlier gives 0 or less and is skipped.
                                var daysLeft = (subscribeLicenseDto.EndDate.Date - DateTime.Now.Date).Days;
                                if (daysLeft <= 0)
                                    continue;

                                // Если на текущую подписку уже куплена следующая — не уведомляем
                                if (HasFollowingSubscribe(subscribeLicenseDto, userInfo.SubscribeLicenses))
                                {
                                    LocalLogger.Add("[SUBSCRIBECHECKER] Subscribe for '" +
                                                    subscribeLicenseDto.Product + "' ends " +
                                                    $"{subscribeLicenseDto.EndDate:yyyy-MM-dd}, but the following subscribe is already " +
                                                    "purchased. Notification skipped");
                                    continue;
                                }

                                NotifyDay notifyDay;
                                // Picks the smallest threshold that still holds. For example, 5
                                // days left gives D7 and 10 gives D14, while 15 or more is
                                // skipped. A period already notified at D7 gets its next warning
                                // once it reaches 3 days, at D3.
                                if (daysLeft <= 1)
                                    notifyDay = NotifyDay.D1;
                                else if (daysLeft <= 3)
                                    notifyDay = NotifyDay.D3;
                                else if (daysLeft <= 7)
                                    notifyDay = NotifyDay.D7;
                                else if (daysLeft <= 14)
                                    notifyDay = NotifyDay.D14;
                                else
                                    continue;

                                if (notified.TryGetValue(notifyDay, out var value))
                                {
                                    if (value.Contains(dateRange))
                                        continue;
                                    value.Add(dateRange);
                                }
                                else
                                    notified.Add(notifyDay, new List<string> { dateRange });

                                message = GetMessage(subscribeLicenseDto.Product, daysLeft);
                                // Stopping here leaves other ending subscriptions for later
                                // passes, one popup per pass.
                                break; // Одно уведомление за один проход проверки
                            }
                        }

                        foreach (var notify in notified)
                        {
                            // Each list is written back in full, including the period just added.
                            // The period is therefore recorded as notified even if showing the
                            // popup later fails.
                            subscribeNotificationsKey.SetValue(notify.Key.ToString(), string.Join(",", notify.Value));
                        }

                        if (!string.IsNullOrEmpty(message))
                        {
                            LocalLogger.Add("[SUBSCRIBECHECKER] Subscription is ending - showing notification");
                            // Show notification
                            await NotificationService.ShowCustom(
                                () => new SubscribeEnding(message),
                                PopupAnimation.Slide);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[SUBSCRIBECHECKER] ERROR: {exception}");
                ErrorsLogger.AddException(exception);
            }
        }

        /// <summary>
        /// Picks the word form by count: 1 uses "d3", 2 to 4 use "d2", and every other count,
        /// including 5 to 14, uses "d1". It then fills msg43 with the product, the count and that
        /// word.
        /// </summary>
        private string GetMessage(string product, int daysLeft)
        {
            string days;
            switch (daysLeft)
            {
                case 1:
                    days = Language.GetItem("d3");
                    break;
                case 2:
                case 3:
                case 4:
                    days = Language.GetItem("d2");
                    break;
                default:
                    days = Language.GetItem("d1");
                    break;
            }

            return string.Format(Language.GetItem("msg43"), product, daysLeft, days);
        }
    }
}
