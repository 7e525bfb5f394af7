/*
 * Builds the news notification toggles shown in settings and keeps their checked states
 * consistent, saving every change to UpdaterSettings. Entry -1 stands for all news; the others are
 * scope ids in a fixed display order. One handler attached to every entry keeps all and the
 * individual scopes mutually exclusive and never leaves nothing checked, then stores the checked
 * ids.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using rensaRen.Infrastructure;
using rensaRen.Models;

namespace rensaRen.UI.Settings
{
    internal class NotificationSettings : ObservableObject
    {
        public NotificationSettings()
        {
            NewsItemNotificationStates = GetItemNotificationStates();
        }

        public List<NewsItemNotificationState> NewsItemNotificationStates { get; }

        private List<NewsItemNotificationState> GetItemNotificationStates()
        {
            var savedIds = UpdaterSettings.NewsItemNotificationStateIds;
            // Display order, not numeric order: 8 comes last.
            var ids = new[] { 1, 2, 3, 4, 5, 6, 7, 9, 10, 8 };
            var result = new List<NewsItemNotificationState>
            {
                new NewsItemNotificationState(-1, GetLangItem("nnAll"), GetLangItem("nndAll"), savedIds.Contains(-1))
            };

            // Custom order
            result.AddRange(ids.Select(id => new NewsItemNotificationState(
                id, GetLangItem($"nn{id}"), GetLangItem($"nnd{id}"),
                savedIds.Contains(id))));
            // The handler reads NewsItemNotificationStates, which is assigned only once this
            // method returns.
            foreach (var item in result)
            {
                item.PropertyChanged += NewsItemNotificationStateOnPropertyChanged;
            }

            return result;
        }

        private void NewsItemNotificationStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is NewsItemNotificationState newsItemNotificationState)
            {
                // Checking all clears every scope; unchecking all checks scope 1 instead, so at
                // least one entry stays checked.
                if (newsItemNotificationState.ScopeId == -1)
                {
                    if (newsItemNotificationState.IsChecked)
                    {
                        foreach (var item in NewsItemNotificationStates.Where(i => i.ScopeId != -1))
                        {
                            // Detaching during the set keeps each cleared item from re-entering
                            // this handler.
                            item.PropertyChanged -= NewsItemNotificationStateOnPropertyChanged;
                            item.IsChecked = false;
                            item.PropertyChanged += NewsItemNotificationStateOnPropertyChanged;
                        }
                    }
                    else
                    {
                        // The handler stays attached here, so scope 1's own change runs the scope
                        // branch, which keeps all unchecked and saves.
                        var release = NewsItemNotificationStates.First(i => i.ScopeId == 1);
                        release.IsChecked = true;
                    }
                }
                else
                {
                    // A checked scope turns all off; unchecking the last checked scope turns all
                    // back on, each set made with the handler detached.
                    var all = NewsItemNotificationStates.First(i => i.ScopeId == -1);
                    if (newsItemNotificationState.IsChecked)
                    {
                        all.PropertyChanged -= NewsItemNotificationStateOnPropertyChanged;
                        all.IsChecked = false;
                        all.PropertyChanged += NewsItemNotificationStateOnPropertyChanged;
                    }
                    else if (NewsItemNotificationStates.Where(i => i.ScopeId != -1).All(i => !i.IsChecked))
                    {
                        all.PropertyChanged -= NewsItemNotificationStateOnPropertyChanged;
                        all.IsChecked = true;
                        all.PropertyChanged += NewsItemNotificationStateOnPropertyChanged;
                    }
                }

                // Runs after any property change of an item, not only IsChecked. Example: with all
                // checked, checking scope 3 clears all and saves [3].
                UpdaterSettings.NewsItemNotificationStateIds = NewsItemNotificationStates
                    .Where(i => i.IsChecked).Select(i => i.ScopeId)
                    .ToList();
            }
        }

        private string GetLangItem(string key)
        {
            return Language.GetLanleTroApiItem(key);
        }
    }
}
