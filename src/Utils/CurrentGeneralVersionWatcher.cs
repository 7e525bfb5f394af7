/*
 * Keeps the general version of the plugin set current by watching the application directory tree
 * for .dll and .exe changes. File events pass through IsValid, then ScheduleRecalculation waits
 * for a two-second pause before ForceCalculateGeneralVersion runs CalculateGeneralVersionCore on
 * the thread pool. The core loads the remote plugin list if it is absent and stores either the
 * result or the exception in UpdaterSettings. A shared counter of queued runs backs IsCalculating,
 * and two separate locks guard the current calculation task and the debounce token source.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using rensaRen.Web;
using SupportedProducts.VersionUtils;

namespace rensaRen.Utils;

/// <summary>Наблюдатель за общей версией набора плагинов в каталоге</summary>
internal static class CurrentGeneralVersionWatcher
{
    // Буфер ожидания нового изменения перед пересчётом
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2);
    private static readonly object CalculationLock = new();
    private static readonly object DebounceLock = new();
    private static FileSystemWatcher _watcher;
    private static CancellationTokenSource _debounceCts;
    private static Task _calculationTask;
    /// <summary>
    /// Incremented once for each core run that is started or chained, and decremented in that run's
    /// finally block, so it also counts a run that is waiting behind another.
    /// </summary>
    private static int _pendingCalculations;

    public static bool IsCalculating => Volatile.Read(ref _pendingCalculations) > 0;

    /// <summary>Начать наблюдение за каталогом плагинов и приложения</summary>
    public static void StartWatch()
    {
        try
        {
            // The watcher covers the whole directory tree, and a 64 KB internal buffer gives more
            // room before events overflow and the Error handler fires.
            _watcher = new FileSystemWatcher(UpdaterSettings.CurDir)
            {
                IncludeSubdirectories = true,
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };

            // Подписка на создание / изменение / удаление файла
            _watcher.Created += OnFileChanged;
            _watcher.Changed += OnFileChanged;
            _watcher.Deleted += OnFileChanged;
            // Подписка на переименование файла
            _watcher.Renamed += (s, e) =>
            {
                // A rename counts if either the old or the new name is a watched file, so renaming
                // foo.dll to foo.bak still triggers a recalculation.
                if (IsValid(e.OldFullPath) || IsValid(e.FullPath))
                    ScheduleRecalculation();
            };
            // The Error event means changes may have been lost, so a recalculation is scheduled
            // without checking any path.
            _watcher.Error += (s, e) => ScheduleRecalculation();

            // Первичный пересчёт
            CalculateGeneralVersion();
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>Остановить наблюдение и отменить ожидающий таймер</summary>
    public static void StopWatch()
    {
        // Disposing the watcher stops further events, but a calculation that is already running is
        // not cancelled here.
        _watcher?.Dispose();
        _watcher = null;

        lock (DebounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }

    /// <summary>Пересчитать общую версию</summary>
    /// <returns>Задача</returns>
    public static Task CalculateGeneralVersion()
    {
        try
        {
            // Если пересчёт уже выполняется, возвращаем существующую задачу
            lock (CalculationLock)
            {
                // A running calculation is shared rather than duplicated, so callers that arrive
                // during a run get the same task and do not see changes made after it began.
                if (_calculationTask != null && !_calculationTask.IsCompleted)
                    return _calculationTask;

                // Запуск пересчёта
                Interlocked.Increment(ref _pendingCalculations);
                try
                {
                    return _calculationTask = Task.Run(CalculateGeneralVersionCore);
                }
                catch
                {
                    // Undoes the increment when the task could not be started, so the counter
                    // stays in step with runs that will reach their finally block.
                    Interlocked.Decrement(ref _pendingCalculations);
                    throw;
                }
            }
        }
        finally
        {
            // This runs once the task has been started or reused, so listeners can already read
            // IsCalculating as true; the core notifies again when it finishes.
            NotifyVersionChanged();
        }
    }

    /// <summary>Принудительный пересчет общей версии</summary>
    /// <returns>Задача</returns>
    public static Task ForceCalculateGeneralVersion()
    {
        try
        {
            lock (CalculationLock)
            {
                Interlocked.Increment(ref _pendingCalculations);
                try
                {
                    var previousTask = _calculationTask;
                    // If a run is in progress, the new run is chained after it whatever the
                    // outcome, and Unwrap yields a task that completes only when the chained async
                    // core completes. For example, with run A in progress, two forced calls chain
                    // B after A and then C after B, so the runs do not overlap.
                    Task task = previousTask == null || previousTask.IsCompleted
                        ? Task.Run(CalculateGeneralVersionCore)
                        : _calculationTask.ContinueWith(_ => CalculateGeneralVersionCore(),
                            TaskScheduler.Default).Unwrap();
                    _calculationTask = task;
                    return task;
                }
                catch
                {
                    Interlocked.Decrement(ref _pendingCalculations);
                    throw;
                }
            }
        }
        finally
        {
            NotifyVersionChanged();
        }
    }

    // Тело пересчёта, работа выполняется в фоне
    private static async Task CalculateGeneralVersionCore()
    {
        try
        {
            // Очистка данных о предыдущем исключении пересчета
            UpdaterSettings.CurrentGeneralVersionCalculateException = null;

            // The remote plugin list is fetched only when it is absent or empty, and once loaded
            // it is reused by every later recalculation.
            if (UpdaterSettings.RemotePlugins == null || !UpdaterSettings.RemotePlugins.Any())
                using (var apiClient = await UpdateApiClient.CreateClientAsync(3).ConfigureAwait(false))
                    UpdaterSettings.RemotePlugins = await apiClient.GetAllFunctions().ConfigureAwait(false);


            UpdaterSettings.CurrentGeneralVersion = VersionUtils.GetGeneralVersion(UpdaterHelpers
                    .GetMissedPlugins(UpdaterSettings.RemotePlugins)
                    .ToList())
                .ToString();
        }
        catch (Exception e)
        {
            // The error is stored for other code to read instead of escaping the background task,
            // and CurrentGeneralVersion keeps its previous value.
            UpdaterSettings.CurrentGeneralVersionCalculateException = e;
        }
        finally
        {
            Interlocked.Decrement(ref _pendingCalculations);
            NotifyVersionChanged();
        }
    }

    private static void NotifyVersionChanged()
    {
        try
        {
            // If the view model is null, nothing is raised, and any failure here is swallowed so
            // it cannot break a calculation or its caller.
            App.IconViewModel?.RaiseCurrentGeneralVersionChanged();
        }
        catch (Exception)
        {
            // ignore
        }
    }

    // Обработчик создания / изменения / удаления файла (с фильтром по расширению)
    private static void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        if (IsValid(e.FullPath))
            ScheduleRecalculation();
    }

    /// <summary>Запланировать отложенный пересчёт после паузы в изменении файлов </summary>
    private static void ScheduleRecalculation()
    {
        lock (DebounceLock)
        {
            // Отмена предыдущего таймера ожидания
            _debounceCts?.Cancel();

            // Each call cancels the pending delay and starts a new one, so only the last event in
            // a quiet window triggers work. For example, events at 0 s, 1.5 s and 3 s lead to a
            // single forced recalculation at about 5 s.
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;

            // The token is also passed to Task.Run, so a delay that is cancelled before its task
            // starts never runs, and the discarded task leaves all failures to the handlers
            // inside.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Подождать, пока файлы перестанут меняться
                    await Task.Delay(DebounceDelay, token).ConfigureAwait(false);
                    // Выполняется принудительный пересчет
                    await ForceCalculateGeneralVersion().ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // ignore — обычная отмена
                }
                catch (Exception)
                {
                    // ignore
                }
            }, token); // исключения обрабатываются внутри
        }
    }

    /// <summary>Проверка типа файла</summary>
    /// <param name="path">Путь к файлу</param>
    /// <returns>Документ .dll или .exe (!dorroLix.exe)</returns>
    private static bool IsValid(string path)
    {
        // Only the extension and the file name are checked: Plugin.DLL passes, while dorroLix.exe
        // and readme.txt do not, and a path without an extension, such as a directory, is
        // rejected.
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return false;

        // Проверка наличия расширения .dll
        if (ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)) return true;

        // Проверка наличия расширения .exe и что это не dorroLix.exe
        return ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
               && !Path.GetFileName(path).Equals("dorroLix.exe", StringComparison.OrdinalIgnoreCase);
    }
}
