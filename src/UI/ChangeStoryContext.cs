/*
 * Holds the state behind the change-history list. LoadChangeStory downloads a per-language XML
 * file and fills three observable collections: years, items for the selected year, and component
 * names. Background-thread adds to these collections go through one shared lock that is registered
 * with WPF binding. _needToReloadChangeStory gates reloading, and the ChangeStoryYear setter
 * re-arms it, so picking a new year downloads again. Picking a component never downloads. It only
 * toggles each item's Visibility and recounts ChangItemsCount.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using rensaRen.Utils;
using rensaRen.Web;

namespace rensaRen.UI
{
    internal class ChangeStoryContext : Infrastructure.ObservableObject
    {
        /// <summary>
        /// Used as the HttpClient timeout for each download.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Guards all three collections. WPF binding takes the same lock when it reads them,
        /// because items are added from a Task.Run thread.
        /// </summary>
        private readonly object _lockObject = new object();
        private int _changeStoryYear;
        /// <summary>
        /// Replaced by the localized "all" entry once a load completes.
        /// </summary>
        private string _changeStoryComponent = "All";
        private Visibility _loadChangeStoryProgressVisibility;
        private bool _isEnabledChangeStoryControl;
        private Visibility _changeStoryVisibility;
        private int _changItemsCount;
        /// <summary>
        /// Starts true so the first LoadChangeStory call proceeds. It is cleared at the start of
        /// each load, and only the ChangeStoryYear setter sets it again.
        /// </summary>
        private bool _needToReloadChangeStory = true;

        public ChangeStoryContext()
        {
            ChangeStory = new ObservableCollection<ChangeStoryItem>();
            BindingOperations.EnableCollectionSynchronization(ChangeStory, _lockObject);
            ChangeStoryComponents = new ObservableCollection<string>();
            BindingOperations.EnableCollectionSynchronization(ChangeStoryComponents, _lockObject);
            ChangeStoryYears = new ObservableCollection<int>();
            BindingOperations.EnableCollectionSynchronization(ChangeStoryYears, _lockObject);
        }

        public ObservableCollection<ChangeStoryItem> ChangeStory { get; }

        public ObservableCollection<string> ChangeStoryComponents { get; }

        public ObservableCollection<int> ChangeStoryYears { get; }

        /// <summary>
        /// Unlike the other properties, this one raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public Visibility ChangeStoryVisibility
        {
            get => _changeStoryVisibility;
            set
            {
                _changeStoryVisibility = value;
                OnPropertyChanged(nameof(ChangeStoryVisibility));
            }
        }

        public Visibility LoadChangeStoryProgressVisibility
        {
            get => _loadChangeStoryProgressVisibility;
            set
            {
                if (_loadChangeStoryProgressVisibility == value) return;
                _loadChangeStoryProgressVisibility = value;
                OnPropertyChanged(nameof(LoadChangeStoryProgressVisibility));
            }
        }

        public bool IsEnabledChangeStoryControl
        {
            get => _isEnabledChangeStoryControl;
            set
            {
                if (_isEnabledChangeStoryControl == value) return;
                _isEnabledChangeStoryControl = value;
                OnPropertyChanged(nameof(IsEnabledChangeStoryControl));
            }
        }

        /// <summary>
        /// Changing the year re-arms the reload flag and reloads. The years list itself is kept
        /// because it is already non-empty.
        /// </summary>
        public int ChangeStoryYear
        {
            get => _changeStoryYear;
            set
            {
                if (_changeStoryYear == value) return;
                _changeStoryYear = value;
                OnPropertyChanged(nameof(ChangeStoryYear));
                _needToReloadChangeStory = true;
                LoadChangeStory();
            }
        }

        /// <summary>
        /// Only filters items that are already loaded. The component list is not reloaded.
        /// </summary>
        public string ChangeStoryComponent
        {
            get => _changeStoryComponent;
            set
            {
                if (_changeStoryComponent == value) return;
                _changeStoryComponent = value;
                OnPropertyChanged(nameof(ChangeStoryComponent));
                ChangeStoryItemsVisibility();
            }
        }

        public int ChangItemsCount
        {
            get => _changItemsCount;
            set
            {
                if (_changItemsCount == value) return;
                _changItemsCount = value;
                OnPropertyChanged(nameof(ChangItemsCount));
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it. A call arriving during a load
        /// returns at once unless the year setter has re-armed the flag. Items and components are
        /// cleared, but years are not.
        /// </summary>
        public async void LoadChangeStory()
        {
            if (!_needToReloadChangeStory)
                return;

            _needToReloadChangeStory = false;

            LocalLogger.Add("[CHANGESTORY] Loading change story");

            LoadChangeStoryProgressVisibility = Visibility.Visible;
            IsEnabledChangeStoryControl = false;
            ChangItemsCount = 0;

            lock (_lockObject)
            {
                ChangeStory.Clear();
                ChangeStoryComponents.Clear();
            }

            await Task.Delay(500);

            try
            {
                // Only the first tuple element is checked. On the early return, finally still
                // hides the progress and re-enables the controls.
                if (!(await WebUtils.HasAllConnectionAsync(3, 2000)).Item1)
                {
                    LocalLogger.Add("[CHANGESTORY] No connection, change story hidden");
                    ChangeStoryVisibility = Visibility.Collapsed;
                    return;
                }

                ChangeStoryVisibility = Visibility.Visible;

                LocalLogger.Add("[CHANGESTORY] Connection OK, downloading change story from server");

                // The current language name selects which XML file is downloaded.
                var xml = await DownloadChangeStoryAsync("https://updates.example/Downloads/ChangeStory/" + Language.CurrentLanguageName + ".xml");

                // Malformed XML throws here, and the catch below then hides the list.
                var xDoc = XDocument.Parse(xml).Root;

                await Task.Run(async () =>
                {
                    // Years are filled only on the first successful load. For example, items dated
                    // 2021, 2023 and 2023 give the list [2023, 2021].
                    if (!ChangeStoryYears.Any())
                    {
                        foreach (var year in ParseChangeStoryYears(xDoc).Distinct().OrderByDescending(i => i))
                        {
                            lock (_lockObject)
                            {
                                ChangeStoryYears.Add(year);
                            }
                        }

                        // The backing field is written directly because the setter would start
                        // another reload. If the current year is absent, the newest year is
                        // chosen; with no dated items, FirstOrDefault gives 0.
                        _changeStoryYear = ChangeStoryYears.Contains(DateTime.Now.Year)
                            ? DateTime.Now.Year
                            : ChangeStoryYears.FirstOrDefault();

                        OnPropertyChanged(nameof(ChangeStoryYear));
                    }

                    var components = new List<string>();
                    // Only items whose Date year equals the selected year are added.
                    // ChangItemsCount grows by one per item.
                    foreach (var item in ParseChangeStory(xDoc, ChangeStoryYear))
                    {
                        lock (_lockObject)
                        {
                            components.Add(item.ComponentDisplayName);
                            ChangeStory.Add(item);
                            ChangItemsCount += 1;
                        }
                    }

                    lock (_lockObject)
                    {
                        // The localized "all" entry always comes first. The distinct component
                        // names follow in sorted order.
                        ChangeStoryComponents.Add(Language.GetCommonItem("all"));
                    }

                    foreach (var item in components.Distinct().OrderBy(i => i))
                    {
                        lock (_lockObject)
                        {
                            ChangeStoryComponents.Add(item);
                        }
                    }

                    // Set through the field so the filter pass in the setter does not run, leaving
                    // the count from the loop above.
                    _changeStoryComponent = Language.GetCommonItem("all");
                    OnPropertyChanged(nameof(ChangeStoryComponent));
                });

                LocalLogger.Add($"[CHANGESTORY] Loaded {ChangItemsCount} change story item(s) for year {ChangeStoryYear}");
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[CHANGESTORY] ERROR loading change story: {exception}");
                // Also hides the list, so a failed load shows no partial or stale content.
                ErrorsLogger.AddException(exception, null);
                ChangeStoryVisibility = Visibility.Collapsed;
            }
            finally
            {
                // Runs on every path, including the no-connection early return.
                LoadChangeStoryProgressVisibility = Visibility.Collapsed;
                IsEnabledChangeStoryControl = true;
            }
        }

        private static async Task<string> DownloadChangeStoryAsync(string url)
        {
            var httpClientHandler = new HttpClientHandler();
            // The proxy is applied to the handler before the client uses it. Passing true to the
            // HttpClient makes disposing the client also dispose the handler.
            Proxy.SetProxy(httpClientHandler);

            using (var httpClient = new HttpClient(httpClientHandler, true) { Timeout = DownloadTimeout })
            {
                var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                // A non-success status throws here, and LoadChangeStory catches it.
                response.EnsureSuccessStatusCode();

                // Strips any leading U+FEFF byte order mark characters, so the string handed to
                // XDocument.Parse starts with the XML itself.
                return (await response.Content.ReadAsStringSafeAsync().ConfigureAwait(false))
                    .TrimStart('\uFEFF');
            }
        }

        private static IEnumerable<ChangeStoryItem> ParseChangeStory(XContainer xDoc, int year)
        {
            foreach (var item in xDoc.Elements("Item"))
            {
                // Items with a missing or unparsable Date attribute are skipped. DateTime.TryParse
                // reads the date using the current culture.
                if (!DateTime.TryParse(item.Attribute("Date")?.Value, out var itemDate))
                    continue;
                if (itemDate.Year != year)
                    continue;

                yield return new ChangeStoryItem(item);
            }
        }

        private static IEnumerable<int> ParseChangeStoryYears(XContainer xDoc)
        {
            foreach (var item in xDoc.Elements("Item"))
            {
                var strYear = item.Attribute("Date")?.Value;
                // Uses the same parsing rule as ParseChangeStory, so every listed year matches at
                // least one parseable item.
                if (DateTime.TryParse(strYear, out var itemDate))
                    yield return itemDate.Year;
            }
        }

        /// <summary>
        /// For example, with "Core" selected and five items of which two are Core, three items are
        /// collapsed and the count becomes 2.
        /// </summary>
        private void ChangeStoryItemsVisibility()
        {
            var allValue = Language.GetCommonItem("all");

            ChangItemsCount = 0;

            foreach (var item in ChangeStory)
            {
                // Selecting the localized "all" entry makes every item visible.
                if (ChangeStoryComponent != allValue && ChangeStoryComponent != item.ComponentDisplayName)
                {
                    item.Visibility = Visibility.Collapsed;
                }
                else
                {
                    item.Visibility = Visibility.Visible;
                    ChangItemsCount++;
                }
            }
        }
    }
}
