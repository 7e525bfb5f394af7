namespace rensaRen;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Enums;
using Properties;
using Updaters.UpdateItems;
using Utils;

/// <summary>
/// Помощник изменения значка программы в области уведомлений
/// </summary>
internal static class TryIconChanger
{
    private static readonly Dictionary<TrayIconKind, Icon> Icons = new();
    private static readonly object SyncRoot = new();

    private static TrayIconKind? _currentKind;
    private static string _currentStatus;

    private static int _createdIconsCount;

    /// <summary>
    /// Количество фактически добавленных в кэш иконок
    /// </summary>
    public static int CreatedIconsCount => _createdIconsCount;

    /// <summary>
    /// Проверяет зависимые приложения и изменяет иконку программы в области уведомлений, если это необходимо
    /// </summary>
    /// <param name="isUpdateProcess">Признак того, что выполняется обновление</param>
    public static void CheckDependAppsAndChangeTryIcon(bool isUpdateProcess)
    {
        if (!UpdaterHelpers.HasAccessToModPlusFolder)
        {
            Apply(TrayIconKind.NoAccess, Language.GetItem("h61"));
            return;
        }

        var openedApps = DependencyAppsWorkStatus.GetInfo();
        if (!openedApps.IsAnyOpen)
        {
            Apply(isUpdateProcess ? TrayIconKind.Busy : TrayIconKind.Allow, string.Empty);
        }
        else
        {
            // Если открытые приложения существуют и есть неустановленные загруженные файлы, то
            // пишем информацию об обновлении
            if (UpdaterHelpers.HasNotInstalledDownloadedInstallFiles)
                ChangeTryIconToolTipWhenUpdatesPending(openedApps.GetNames());
            else
                Apply(
                    isUpdateProcess ? TrayIconKind.BusyOnWork : TrayIconKind.AllowOnWork,
                    string.Format(Language.GetItem("msg56"), openedApps.GetNames()));
        }
    }

    /// <summary>
    /// Меняет иконку программы в области уведомлений в зависимости от количества доступных обновлений
    /// </summary>
    /// <param name="updateItems">Доступные обновления, согласно параметрам обновления</param>
    public static void ChangeTryIconByUpdateItemsCount(IEnumerable<BaseUpdateItem> updateItems)
    {
        var updateAppsCount = updateItems.GroupBy(i => i.Name).Count();
        if (updateAppsCount == 0)
        {
            return;
        }

        Apply(GetUpdatesKind(updateAppsCount), null);

        ChangeTryIconToolTipWhenUpdatesPending(DependencyAppsWorkStatus.GetInfo().GetNames());
    }

    /// <summary>
    /// Устанавливает занятую иконку программы в области уведомлений
    /// </summary>
    public static void SetBusyIcon()
    {
        Apply(TrayIconKind.Busy, null);
    }

    /// <summary>
    /// Принудительно устанавливает указанную иконку и статус, сбрасывая запомненное текущее состояние
    /// </summary>
    /// <param name="kind">Требуемый вид иконки</param>
    /// <param name="status">Требуемый статус (подсказка значка) или null, если статус не менять</param>
    public static void ForceApply(TrayIconKind kind, string status)
    {
        // Сбрасываем кэшированное состояние, чтобы гарантированно перерисовать иконку/статус
        lock (SyncRoot)
        {
            _currentKind = null;
            _currentStatus = null;
        }

        Apply(kind, status);
    }

    private static TrayIconKind GetUpdatesKind(int count)
    {
        return count switch
        {
            1 => TrayIconKind.Updates1,
            2 => TrayIconKind.Updates2,
            3 => TrayIconKind.Updates3,
            4 => TrayIconKind.Updates4,
            5 => TrayIconKind.Updates5,
            6 => TrayIconKind.Updates6,
            7 => TrayIconKind.Updates7,
            8 => TrayIconKind.Updates8,
            9 => TrayIconKind.Updates9,
            _ => TrayIconKind.UpdatesMany
        };
    }

    private static byte[] GetIconBytes(TrayIconKind kind)
    {
        return kind switch
        {
            TrayIconKind.NoAccess => Resources.tryIconNoAccess,
            TrayIconKind.Busy => Resources.trayIconBusy,
            TrayIconKind.BusyOnWork => Resources.trayIconBusyOnWork,
            TrayIconKind.Allow => Resources.trayIconAllow,
            TrayIconKind.AllowOnWork => Resources.trayIconAllowOnWork,
            TrayIconKind.Updates1 => Resources.tryIconUpdates1,
            TrayIconKind.Updates2 => Resources.tryIconUpdates2,
            TrayIconKind.Updates3 => Resources.tryIconUpdates3,
            TrayIconKind.Updates4 => Resources.tryIconUpdates4,
            TrayIconKind.Updates5 => Resources.tryIconUpdates5,
            TrayIconKind.Updates6 => Resources.tryIconUpdates6,
            TrayIconKind.Updates7 => Resources.tryIconUpdates7,
            TrayIconKind.Updates8 => Resources.tryIconUpdates8,
            TrayIconKind.Updates9 => Resources.tryIconUpdates9,
            TrayIconKind.UpdatesMany => Resources.tryIconUpdatesU,
            _ => Resources.trayIconAllow
        };
    }

    private static Icon GetIcon(TrayIconKind kind)
    {
        lock (SyncRoot)
        {
            if (Icons.TryGetValue(kind, out var cached))
                return cached;

            var icon = FileUtil.BytesToIcon(GetIconBytes(kind));
            Icons[kind] = icon;
            _createdIconsCount++;
            return icon;
        }
    }

    /// <summary>
    /// Применяет иконку и статус к значку программы в области уведомлений на UI-потоке.
    /// Если kind == null, иконка не меняется.
    /// Если status == null, статус не меняется.
    /// Значение не перерисовывается, если оно не отличается от текущего состояния.
    /// </summary>
    /// <param name="kind">Требуемый вид иконки или null, если иконка не меняется</param>
    /// <param name="status">Требуемый текст статуса (tooltip) или null, если статус не меняется</param>
    private static void Apply(TrayIconKind? kind, string status)
    {
        bool iconChanged;
        bool statusChanged;
        lock (SyncRoot)
        {
            iconChanged = kind is not null && _currentKind != kind;
            statusChanged = status is not null && !string.Equals(_currentStatus, status, StringComparison.Ordinal);
            if (iconChanged)
                _currentKind = kind;
            if (statusChanged)
                _currentStatus = status;
        }

        if (!iconChanged && !statusChanged)
            return;

        UiThread.Invoke(() =>
        {
            if (App.IconViewModel is null)
            {
                // ViewModel еще не создан - сбрасываем запомненное состояние, чтобы следующий вызов его применил
                ResetCurrentState();
                return;
            }

            if (iconChanged)
                App.IconViewModel.Icon = GetIcon(kind!.Value);
            if (statusChanged)
                App.IconViewModel.SetStatus(status);
        });
    }

    private static void ResetCurrentState()
    {
        lock (SyncRoot)
        {
            _currentKind = null;
            _currentStatus = null;
        }
    }

    /// <summary>
    /// Изменяет tooltip иконки программы в области уведомлений, если есть обновления для установки
    /// </summary>
    /// <param name="openedAppNames">Список работающих приложений</param>
    private static void ChangeTryIconToolTipWhenUpdatesPending(string openedAppNames)
    {
        // Меняем только статус, иконка не меняется
        Apply(null, string.Format(Language.GetItem("h130"), openedAppNames));
    }
}
