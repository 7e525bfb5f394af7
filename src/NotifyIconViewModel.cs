/*
 * Backs the tray icon's context menu with localized headers, commands and bound properties, and
 * hands out the icon's balloon and tooltip helpers. Each time the menu opens, the preview handler
 * resets the version and update-check state. The open handler then increments a session counter
 * and starts four fire-and-forget refreshes: products, connection, current version and remote
 * version. Each refresh works off the UI thread, marshals back through UiThread, and drops its
 * result if a newer session has begun. Most secondary windows are single-instance: a field holds
 * the open window, its Closed handler clears the field, and a repeat command only activates the
 * existing window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;
using rensaRen.Enums;
using rensaRen.Infrastructure;
using rensaRen.UI;
using rensaRen.Utils;
using rensaRen.Web;

namespace rensaRen;

public class NotifyIconViewModel : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// The owned tray icon; every balloon, tooltip and context menu call goes through it, and
    /// Dispose disposes it.
    /// </summary>
    private readonly TaskbarIcon _taskbarIcon;
    /// <summary>
    /// These three windows are static, so one instance is shared by every view model; the plugin
    /// and menu manager fields below are per instance.
    /// </summary>
    private static ChangeStory? _changeStory;
    private static ComponentsInfo? _componentsInfo;
    private static NoAccessMessageWindow? _noAccessMessageWindow;
    private PluginManagerWindow? _pluginManagerWindow;
    private MenuManagerWindow? _menuManagerWindow;
    /// <summary>
    /// Built once in the constructor and shown in place of a version while that version is still
    /// being worked out.
    /// </summary>
    private readonly string _calculatingPlaceholder;
    private readonly string _requestingPlaceholder;
    /// <summary>
    /// Counts context menu openings; each async refresh captures the value it started with and
    /// writes its result only if the counter still matches.
    /// </summary>
    private int _contextMenuSession;
    /// <summary>
    /// Set by ResetContextMenuState and cleared when this session's calculation finishes; it is
    /// ORed with the watcher's own flag.
    /// </summary>
    private bool _isCalculatingCurrentGeneralVersion;
    private bool _isRequestingRemoteGeneralVersion;
    /// <summary>
    /// The remote version and the error from the last request; both are cleared on every reset so
    /// an old answer is never shown under a new request.
    /// </summary>
    private string? _remoteGeneralVersion;
    private Exception? _remoteGeneralVersionRetrieveException;
    private Visibility _autocadsVisibility;
    private Visibility _revitsVisibility;
    private Visibility _rengaVisibility;
    private Visibility _nanocadVisibility;
    private bool _isVisibleNewYearDecoration;
    /// <summary>
    /// These start enabled; the connection check disables change story and components, and
    /// ResetContextMenuState recomputes check updates.
    /// </summary>
    private bool _isEnabledCheckUpdates = true;
    private bool _isEnabledChangeStory = true;
    private bool _isEnabledComponents = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Ctor
    /// </summary>
    public NotifyIconViewModel(TaskbarIcon taskbarIcon)
    {
        _taskbarIcon = taskbarIcon;
        CheckUpdatesHeader = Language.GetItem("cm2");
        NoAccessHeader = Language.GetItem("h60");
        NoAccessToolTip = Language.GetItem("h63");
        ChangeStoryHeader = Language.GetItem("cm3");
        OpenUserAccountHeader = Language.GetItem("cm13");
        ShowSettingsHeader = Language.GetItem("cm6");
        ExitApplicationHeader = Language.GetItem("cm7");
        OpenLanleTroFolderHeader = Language.GetItem("cm8");
        OpenUserDataFolderHeader = Language.GetItem("cm9");
        ComponentsHeader = Language.GetItem("cm10");
        ConnectionsHeader = Language.GetItem("cm11");
        NoAutocadMessage = Language.GetItem("noAutocad");
        NoRevitMessage = Language.GetItem("noRevit");
        NoRengaMessage = Language.GetItem("noRenga");
        NoNanocadMessage = Language.GetItem("noNanocad");
        PluginsHeader = Language.GetItem("cm12");
        MenuHeader = Language.GetItem("cm14");
        QuietModeHeader = Language.GetItem("h142");
        QuietModeToolTip = Language.GetItem("h143");
        CurrentVersionHeader = Language.GetCommonItem("currentGeneralVersion") + ":";
        RemoteVersionHeader = Language.GetCommonItem("remoteGeneralVersion") + ":";
        // GetPlaceholder appends "..." to the localized text; an empty or blank entry falls back
        // to just "...".
        _calculatingPlaceholder = GetPlaceholder("cm15");
        _requestingPlaceholder = GetPlaceholder("cm16");
        // Every product group stays hidden until the first product scan reports installed
        // products.
        AutocadsVisibility = Visibility.Collapsed;
        RevitsVisibility = Visibility.Collapsed;
        RengaVisibility = Visibility.Collapsed;
        NanocadVisibility = Visibility.Collapsed;

        // The preview event resets the displayed state, and the open event starts the refreshes
        // for a new session.
        taskbarIcon.TrayContextMenuOpen += TaskbarIconOnTrayContextMenuOpen;
        taskbarIcon.PreviewTrayContextMenuOpen += TaskbarIconOnPreviewTrayContextMenuOpen;
        // A static event that holds a reference to this instance until Dispose unsubscribes it.
        UpdaterSettings.QuietModeChanged += UpdaterSettingsOnQuietModeChanged;
        // The first product scan runs with the current counter value (0); if the menu opens before
        // it finishes, the counter moves on and this result is discarded.
        _ = RefreshProductsAsync(Volatile.Read(ref _contextMenuSession));
    }

    /// <summary>
    /// Установленные продукты
    /// </summary>
    public SupportedProducts.Products.ProductStorage? ProductStorage { get; private set; }

    /// <summary>
    /// Отображение кнопок для открытия окна интерфейса автокада
    /// </summary>
    public Visibility AutocadsVisibility
    {
        get => _autocadsVisibility;
        // Unlike the Renga and nanoCAD setters, this one raises PropertyChanged even when the
        // value is unchanged.
        set
        {
            _autocadsVisibility = value;
            OnPropertyChanged(nameof(AutocadsVisibility));
        }
    }

    /// <summary>
    /// Отображение кнопок для открытия окна интерфейса ревита
    /// </summary>
    public Visibility RevitsVisibility
    {
        get => _revitsVisibility;
        set
        {
            _revitsVisibility = value;
            OnPropertyChanged(nameof(RevitsVisibility));
        }
    }

    /// <summary>
    /// Отображение кнопок для открытия окна интерфейса Ренги
    /// </summary>
    public Visibility RengaVisibility
    {
        get => _rengaVisibility;
        set
        {
            if (Equals(value, _rengaVisibility)) return;
            _rengaVisibility = value;
            OnPropertyChanged(nameof(RengaVisibility));
        }
    }

    /// <summary>
    /// Отображение кнопок для открытия окна наноКАДа
    /// </summary>
    public Visibility NanocadVisibility
    {
        get => _nanocadVisibility;
        set
        {
            if (_nanocadVisibility == value) return;
            _nanocadVisibility = value;
            OnPropertyChanged(nameof(NanocadVisibility));
        }
    }

    #region Menu items

    /// <summary>
    /// Заголовок для элемента меню "Проверить обновления"
    /// </summary>
    public string CheckUpdatesHeader { get; }

    /// <summary>
    /// Заголовок элемента меню при отсутствии доступа к папке LanleTro
    /// </summary>
    public string NoAccessHeader { get; }

    /// <summary>
    /// Текст для подсказки при отсутствии доступа к папке LanleTro
    /// </summary>
    public string NoAccessToolTip { get; }

    /// <summary>
    /// Заголовок для элемента меню "История изменений"
    /// </summary>
    public string ChangeStoryHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Открыть окно учетной записи LanleTro"
    /// </summary>
    public string OpenUserAccountHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Открыть настройки"
    /// </summary>
    public string ShowSettingsHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Выход"
    /// </summary>
    public string ExitApplicationHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Открыть папку LanleTro"
    /// </summary>
    public string OpenLanleTroFolderHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Открыть папку с данными пользователя"
    /// </summary>
    public string OpenUserDataFolderHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Компоненты LanleTro"
    /// </summary>
    public string ComponentsHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Текущая версия:"
    /// </summary>
    public string CurrentVersionHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Доступная версия:"
    /// </summary>
    public string RemoteVersionHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Подключения"
    /// </summary>
    public string ConnectionsHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Управление плагинами"
    /// </summary>
    public string PluginsHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Настройка меню"
    /// </summary>
    public string MenuHeader { get; }

    /// <summary>
    /// Заголовок для элемента меню "Тихий режим"
    /// </summary>
    public string QuietModeHeader { get; }

    /// <summary>
    /// Подсказка для фильтра "Тихий режим"
    /// </summary>
    public string QuietModeToolTip { get; }

    /// <summary>
    /// Сообщение об отсутствии автокадов
    /// </summary>
    public string NoAutocadMessage { get; }

    /// <summary>
    /// Сообщение об отсутствии ревитов
    /// </summary>
    public string NoRevitMessage { get; }

    /// <summary>
    /// Сообщение об отсутствии Ренги
    /// </summary>
    public string NoRengaMessage { get; }

    /// <summary>
    /// Сообщение об отсутствии НаноКАДа
    /// </summary>
    public string NoNanocadMessage { get; }

    /// <summary>
    /// Computed on every read and never announced through PropertyChanged, so it reflects folder
    /// access only when the binding reads it.
    /// </summary>
    public bool IsVisibleNoAccessMessageMenuItem => !UpdaterHelpers.HasAccessToModPlusFolder;

    /// <summary>
    /// Recomputed on every menu opening in ResetContextMenuState.
    /// </summary>
    public bool IsEnabledCheckUpdates
    {
        get => _isEnabledCheckUpdates;
        set
        {
            if (_isEnabledCheckUpdates == value) return;
            _isEnabledCheckUpdates = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Follows the result of the connection check; when that check fails, it becomes false.
    /// </summary>
    public bool IsEnabledChangeStory
    {
        get => _isEnabledChangeStory;
        set
        {
            if (_isEnabledChangeStory == value) return;
            _isEnabledChangeStory = value;
            OnPropertyChanged();
        }
    }

    public bool IsEnabledComponents
    {
        get => _isEnabledComponents;
        set
        {
            if (_isEnabledComponents == value) return;
            _isEnabledComponents = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Reads the static setting directly; RaiseQuietModeChanged tells the binding to read it again.
    /// </summary>
    public bool IsQuietMode => UpdaterSettings.QuietMode;

    /// <summary>
    /// Команда, переключающая режим без уведомлений (тихий режим)
    /// </summary>
    public ICommand ToggleQuietModeCommand => new RelayCommand(ToggleQuietMode);

    /// <summary>
    /// Show settings window
    /// </summary>
    public ICommand ShowSettingsCommand => new RelayCommand(OpenSettings);

    /// <summary>
    /// Событие на двойной клик по иконке
    /// </summary>
    public ICommand DoubleMouseClick => new RelayCommand(OpenSettings);

    /// <summary>
    /// Check updates
    /// </summary>
    public ICommand CheckUpdatesCommand => new RelayCommand(() =>
    {
        // The "MENU" argument is passed as is.
        Updater.RunInBackground(true, "MENU");
    });

    /// <summary>
    /// Show message with no access tips
    /// </summary>
    public ICommand NoAccessMessageCommand => new RelayCommand(() =>
    {
        // A null field means no window is open; the Closed handler resets it so the next command
        // creates a fresh window instead of activating a closed one.
        if (_noAccessMessageWindow is null)
        {
            _noAccessMessageWindow = new NoAccessMessageWindow();
            _noAccessMessageWindow.Closed += (_, _) =>
            {
                _noAccessMessageWindow = null;
            };
            _noAccessMessageWindow.Show();
        }
        else
            _noAccessMessageWindow.Activate();
    });

    /// <summary>
    /// Change story command
    /// </summary>
    public ICommand ChangeStoryCommand => new RelayCommand(() =>
    {
        if (_changeStory is null)
        {
            // Each new change history window gets a new context, so nothing is kept between
            // openings.
            _changeStory = new ChangeStory { DataContext = new ChangeStoryContext() };

            _changeStory.Closed += (_, _) =>
            {
                _changeStory = null;
            };
            _changeStory.Show();
        }
        else
            _changeStory.Activate();
    });

    /// <summary>
    /// Открытие окна учетной записи LanleTro
    /// </summary>
    public ICommand OpenUserAccountCommand => new RelayCommand(OpenUserAccount);

    /// <summary>
    /// Открыть папку LanleTro
    /// </summary>
    public ICommand OpenLanleTroFolderCommand => new RelayCommand(() =>
    {
        // Process.Start with a folder path uses the shell to open the folder.
        System.Diagnostics.Process.Start(UpdaterSettings.CurDir);
    });

    /// <summary>
    /// Открыть папку с данными пользователя
    /// </summary>
    public ICommand OpenUserDataFolderCommand => new RelayCommand(() =>
    {
        System.Diagnostics.Process.Start(UpdaterSettings.UserDataDirectory);
    });

    /// <summary>
    /// Exit command
    /// </summary>
    public ICommand ExitApplicationCommand => new RelayCommand(Application.Current.Shutdown);

    public Visibility IsVisibleTestMenuItem => Visibility.Collapsed;

    public ICommand TestScenariosCommand => new RelayCommand(() =>
    {
    });

    /// <summary>
    /// Компоненты модплюса
    /// </summary>
    public ICommand ComponentsCommand => new RelayCommand(() =>
    {
        // Static field, so the components window is shared across all view model instances.
        if (_componentsInfo is null)
        {
            _componentsInfo = new ComponentsInfo();
            _componentsInfo.Closed += (_, _) =>
            {
                _componentsInfo = null;
            };
            _componentsInfo.Show();
        }
        else
            _componentsInfo.Activate();
    });

    /// <summary>
    /// Управление плагинами
    /// </summary>
    public ICommand ManagePluginsCommand => new RelayCommand(() =>
    {
        // Instance field, so each view model tracks its own plugin manager window.
        if (_pluginManagerWindow is null)
        {
            _pluginManagerWindow = new PluginManagerWindow { DataContext = new PluginManagerContext() };
            _pluginManagerWindow.Closed += (_, _) =>
            {
                _pluginManagerWindow = null;
            };
            _pluginManagerWindow.Show();
        }
        else
            _pluginManagerWindow.Activate();
    });

    /// <summary>
    /// Настройка меню
    /// </summary>
    public ICommand ManageMenuCommand => new RelayCommand(() => OpenMenuManager(null));

    /// <summary>
    /// Открытие диспетчера настройки меню
    /// </summary>
    /// <param name="initialProduct">Вкладка диспетчера, которая будет открыта</param>
    public void OpenMenuManager(ProductFor? initialProduct)
    {
        // initialProduct applies only when the window is created; if the window is already open,
        // it is only activated and its tab stays as it was.
        if (_menuManagerWindow is null)
        {
            _menuManagerWindow = new MenuManagerWindow();
            // The context receives the window it belongs to, and the window then uses that context
            // as its DataContext.
            _menuManagerWindow.DataContext = new MenuManagerContext(_menuManagerWindow, initialProduct);
            _menuManagerWindow.Closed += (_, _) =>
            {
                _menuManagerWindow = null;
            };
            _menuManagerWindow.Show();
        }
        else
            _menuManagerWindow.Activate();
    }
    #endregion

    /// <summary>
    /// Status of context menu
    /// </summary>
    public string? Status { get; private set; }

    /// <summary>
    /// Видимость статуса
    /// </summary>
    public Visibility StatusVisibility => string.IsNullOrEmpty(Status) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Shows the placeholder while either the local flag or the watcher is calculating; otherwise
    /// it shows the stored version.
    /// </summary>
    public string CurrentGeneralVersion =>
        IsCalculatingCurrentGeneralVersion
            ? _calculatingPlaceholder
            : UpdaterSettings.CurrentGeneralVersion;

    /// <summary>
    /// This and the next property always disagree: when calculation has finished with an exception,
    /// the version is collapsed and the error link is visible; in every other case the version is
    /// visible and the link is collapsed.
    /// </summary>
    public Visibility CurrentGeneralVersionVisibility =>
        !IsCalculatingCurrentGeneralVersion && UpdaterSettings.CurrentGeneralVersionCalculateException != null
            ? Visibility.Collapsed : Visibility.Visible;

    public Visibility GeneralVersionCalculationExceptionVisibility =>
        IsCalculatingCurrentGeneralVersion || UpdaterSettings.CurrentGeneralVersionCalculateException == null
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The local flag covers the gap between the menu opening and the watcher starting, and the
    /// watcher flag covers calculations started elsewhere.
    /// </summary>
    private bool IsCalculatingCurrentGeneralVersion =>
        _isCalculatingCurrentGeneralVersion || CurrentGeneralVersionWatcher.IsCalculating;

    /// <summary>
    /// While a request is pending, the placeholder is shown; after a failure, the value is null and
    /// hidden by the visibility below.
    /// </summary>
    public string? RemoteGeneralVersion =>
        _isRequestingRemoteGeneralVersion
            ? _requestingPlaceholder
            : _remoteGeneralVersion;

    /// <summary>
    /// Like the current version pair, this and the next property are complementary: the error link
    /// appears only after a finished request that failed.
    /// </summary>
    public Visibility RemoteGeneralVersionVisibility =>
        !_isRequestingRemoteGeneralVersion && _remoteGeneralVersionRetrieveException != null
            ? Visibility.Collapsed : Visibility.Visible;

    public Visibility RemoteGeneralVersionRetrieveExceptionVisibility =>
        _isRequestingRemoteGeneralVersion || _remoteGeneralVersionRetrieveException == null
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Показать детали о ошибке при подсчете текущей версии пакета
    /// </summary>
    public ICommand ShowGeneralVersionCalculationException => new RelayCommand(() =>
        NotificationService.ShowExceptionDetails(UpdaterSettings.CurrentGeneralVersionCalculateException));

    /// <summary>
    /// Показать детали о ошибке при получении доступной версии пакета
    /// </summary>
    public ICommand ShowRemoteGeneralVersionRetrieveException => new RelayCommand(() =>
        NotificationService.ShowExceptionDetails(_remoteGeneralVersionRetrieveException));

    /// <summary>
    /// Логика в коде для установки отображается ли интерфейс новогодней иллюминации
    /// </summary>
    public bool IsVisibleNewYearDecoration
    {
        get => _isVisibleNewYearDecoration;
        set
        {
            if (_isVisibleNewYearDecoration == value)
                return;

            _isVisibleNewYearDecoration = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Устанавливает иконку для контекстного меню
    /// </summary>
    public Icon Icon
    {
        // Passes straight through to the tray icon; nothing is stored here.
        get => _taskbarIcon.Icon;
        set => _taskbarIcon.Icon = value;
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        // Removes the static subscription so the settings class no longer reaches this instance,
        // then releases the tray icon.
        UpdaterSettings.QuietModeChanged -= UpdaterSettingsOnQuietModeChanged;
        _taskbarIcon?.Dispose();
    }

    /// <summary>
    /// Показать стандартный балун в трее
    /// </summary>
    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        _taskbarIcon.ShowBalloonTip(title, message, symbol);
    }

    /// <summary>
    /// Показать балун в трее по посредству UIElement
    /// </summary>
    public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
    {
        _taskbarIcon.ShowCustomBalloon(balloon, animation, timeout);
    }

    /// <summary>
    /// Устанавливаем статус для контекстного меню
    /// </summary>
    public void SetStatus(string? status)
    {
        // Both Status and the computed StatusVisibility are announced, because the visibility is
        // derived from the status.
        Status = status;

        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusVisibility));
        // A null or empty status sets the tooltip back to the product name, so clearing the status
        // also clears the tooltip.
        if (string.IsNullOrEmpty(status))
            _taskbarIcon.ToolTipText = "LanleTro";
        else
            _taskbarIcon.ToolTipText = status;
    }

    /// <summary>
    /// Получить элемент контекстного меню уведомлений
    /// </summary>
    public System.Windows.Controls.ContextMenu? GetContextMenu() => _taskbarIcon.ContextMenu;

    public void SubscribeOnTrayBalloonTipClicked(Action action)
    {
        // Each call adds another handler and none is ever removed, so subscribing twice runs the
        // action twice per click.
        _taskbarIcon.TrayBalloonTipClicked += (_, _) =>
            action();
    }

    public void RaiseCurrentGeneralVersionChanged()
    {
        // Called from background continuations, so the notifications are marshalled to the UI
        // thread before bindings read the properties.
        UiThread.Invoke(() =>
        {
            OnPropertyChanged(nameof(CurrentGeneralVersion));
            OnPropertyChanged(nameof(GeneralVersionCalculationExceptionVisibility));
            OnPropertyChanged(nameof(CurrentGeneralVersionVisibility));
        });
    }

    private static string GetPlaceholder(string key)
    {
        var placeholder = Language.GetItem(key);
        // The result is always non-empty, so the version slot never appears blank while a value is
        // pending.
        return string.IsNullOrWhiteSpace(placeholder) ? "..." : placeholder + "...";
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // With CallerMemberName, property setters can call this without naming themselves.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #region Command implementation

    private void TaskbarIconOnPreviewTrayContextMenuOpen(object sender, RoutedEventArgs e)
    {
        try
        {
            // Runs before the menu is shown, so values from the last opening are replaced by
            // placeholders instead of flashing.
            ResetContextMenuState();
            // The decoration needs both the seasonal window in IsInDate and the registry flag; any
            // failure here is swallowed so the menu still opens.
            IsVisibleNewYearDecoration = IsInDate() && RegistryUtils.GetValue<bool>("NewYearDecoration");
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void TaskbarIconOnTrayContextMenuOpen(object sender, RoutedEventArgs e)
    {
        try
        {
            // Increment returns the new value; all four refreshes capture the same number, and any
            // older refresh still running becomes stale.
            var session = Interlocked.Increment(ref _contextMenuSession);
            // Reset again so the cleared state belongs to the session just started.
            ResetContextMenuState();
            _ = RefreshProductsAsync(session);
            _ = RefreshConnectionStateAsync(session);
            _ = RefreshCurrentGeneralVersionAsync(session);
            _ = RefreshRemoteGeneralVersionAsync(session);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private void UpdaterSettingsOnQuietModeChanged(object? sender, EventArgs e)
    {
        // The event may be raised on any thread, so the notification is queued on the UI thread.
        _ = UiThread.InvokeAsync(RaiseQuietModeChanged);
    }

    private void RaiseQuietModeChanged()
    {
        OnPropertyChanged(nameof(IsQuietMode));
    }

    private void ResetContextMenuState()
    {
        // The flag is set before raising so bindings read the placeholder, not the last version.
        _isCalculatingCurrentGeneralVersion = true;
        RaiseCurrentGeneralVersionChanged();
        _isRequestingRemoteGeneralVersion = true;
        _remoteGeneralVersion = null;
        _remoteGeneralVersionRetrieveException = null;
        RaiseRemoteGeneralVersionChanged();
        RaiseQuietModeChanged();
        // Check updates is enabled only when no update is running, the folder is writable and no
        // other updater window is open.
        IsEnabledCheckUpdates = !UpdaterHelpers.IsUpdatingProcess &&
                                UpdaterHelpers.HasAccessToModPlusFolder &&
                                !UpdaterHelpers.IsAnyWindowOpen();
    }

    private async Task RefreshCurrentGeneralVersionAsync(int session)
    {
        try
        {
            // Failures are swallowed here; whether an error is shown is decided by
            // UpdaterSettings.CurrentGeneralVersionCalculateException in the visibility
            // properties.
            await CurrentGeneralVersionWatcher.CalculateGeneralVersion().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // ignored
        }

        await UiThread.InvokeAsync(() =>
        {
            // A newer menu opening owns the display; leaving the flag set keeps its placeholder
            // until its own refresh completes.
            if (!IsActualSession(session))
                return;

            // Clearing the local flag may still leave the placeholder shown if the watcher reports
            // it is calculating.
            _isCalculatingCurrentGeneralVersion = false;
            RaiseCurrentGeneralVersionChanged();
        });
    }

    private async Task RefreshProductsAsync(int session)
    {
        try
        {
            // Building the product storage runs on a pool thread so scanning installed products
            // does not block the UI.
            var productStorage = await Task.Run(() => new SupportedProducts.Products.ProductStorage()).ConfigureAwait(false);

            await UiThread.InvokeAsync(() =>
            {
                if (!IsActualSession(session))
                    return;

                ProductStorage = productStorage;
                OnPropertyChanged(nameof(ProductStorage));
                // Each product group is shown only when at least one product of that kind is
                // installed.
                AutocadsVisibility = productStorage.Autocad.Any() ? Visibility.Visible : Visibility.Collapsed;
                RevitsVisibility = productStorage.Revit.Any() ? Visibility.Visible : Visibility.Collapsed;
                RengaVisibility = productStorage.Renga.Any() ? Visibility.Visible : Visibility.Collapsed;
                NanocadVisibility = productStorage.Nanocad.Any() ? Visibility.Visible : Visibility.Collapsed;
            });
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private async Task RefreshConnectionStateAsync(int session)
    {
        // Starts false, so a thrown or failed check disables the network-dependent items.
        var hasConnection = false;

        try
        {
            // Only the first tuple item of the combined result is used.
            hasConnection = await Task.Run(async () =>
                (await WebUtils.HasAllConnectionAsync(1, 2000).ConfigureAwait(false)).Item1).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // ignored
        }

        try
        {
            await UiThread.InvokeAsync(() =>
            {
                if (!IsActualSession(session))
                    return;

                // Change history and components both depend on the network, so they share the
                // connection result.
                IsEnabledChangeStory = hasConnection;
                IsEnabledComponents = hasConnection;
            });
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private async Task RefreshRemoteGeneralVersionAsync(int session)
    {
        string? remoteGeneralVersion = null;
        Exception? error = null;

        try
        {
            // A null version is turned into an exception, so every failure ends up in error and is
            // shown through the details link.
            remoteGeneralVersion = await Task.Run(async () =>
            {
                // The using declaration disposes the client when the lambda returns, whether the
                // request succeeds or throws.
                using var apiClient = await UpdateApiClient.CreateClientAsync(60).ConfigureAwait(false);
                return (await apiClient.GetGeneralVersion().ConfigureAwait(false))?.ToString() ??
                       throw new Exception("Failed to get remote general version");
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // Result and error are stored together, so the visibility pair switches in one step.
        await UiThread.InvokeAsync(() =>
        {
            if (!IsActualSession(session))
                return;

            _isRequestingRemoteGeneralVersion = false;
            _remoteGeneralVersion = remoteGeneralVersion;
            _remoteGeneralVersionRetrieveException = error;
            RaiseRemoteGeneralVersionChanged();
        });
    }

    /// <summary>
    /// Volatile.Read pairs with Interlocked.Increment, so continuations on other threads see the
    /// latest counter.
    /// </summary>
    private bool IsActualSession(int session) => Volatile.Read(ref _contextMenuSession) == session;

    private void RaiseRemoteGeneralVersionChanged()
    {
        // Synchronous Invoke, so the notifications have been raised by the time the caller
        // continues.
        UiThread.Invoke(() =>
        {
            OnPropertyChanged(nameof(RemoteGeneralVersion));
            OnPropertyChanged(nameof(RemoteGeneralVersionVisibility));
            OnPropertyChanged(nameof(RemoteGeneralVersionRetrieveExceptionVisibility));
        });
    }

    private static void OpenSettings()
    {
        UpdaterSettings.ShowSettings();
    }

    private static void ToggleQuietMode()
    {
        // The new value is set in memory first; if saving fails, the failure is only logged and
        // the toggle stays in effect until exit without being saved.
        UpdaterSettings.QuietMode = !UpdaterSettings.QuietMode;

        try
        {
            UpdaterSettings.SaveQuietMode();
        }
        catch (Exception ex)
        {
            LocalLogger.Add("[SETTINGS] ERROR: cannot save quiet mode: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void OpenUserAccount()
    {
        // The account app is extracted first, and then its file is checked; if the file is still
        // missing, the user gets an error balloon instead of an exception.
        App.ExtractUserAccountApp();
        var fileName = System.IO.Path.Combine(UpdaterSettings.CurDir, "ModPlus User Account.exe");
        if (System.IO.File.Exists(fileName))
        {
            System.Diagnostics.Process.Start(fileName);
        }
        else
        {
            NotificationService.ShowTip(
                Language.GetItem("h32"),
                Language.GetItem("err22"),
                BalloonIcon.Error);
        }
    }

    /// <summary>
    /// For a date in late December of year Y, start is 25 December Y and stop is 7 January Y+1. For
    /// early January of Y, start moves back to 25 December Y-1. Because stop is midnight, any time
    /// after 00:00 on 7 January falls outside the window.
    /// </summary>
    private bool IsInDate()
    {
        var dt = DateTime.Now;
        var year = dt.Year;
        var start = new DateTime(year, 12, 25);
        var stop = new DateTime(year + 1, 1, 7);
        if (dt.Month == 1 && dt.Day <= 7)
            start = new DateTime(year - 1, 12, 25);

        return dt >= start && dt <= stop;
    }
    #endregion
}
