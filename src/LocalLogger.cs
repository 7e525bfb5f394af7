/*
 * Appends timestamped lines to a single log file under the user data folder, starting a new file
 * when the last write was on an earlier day. It also offers a throttled variant that writes a
 * given key at most once per window and reports how many repeats were dropped. File writes are
 * serialized by one lock and throttle state by another. Add swallows every failure, so callers are
 * never interrupted by logging.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace rensaRen;

internal static class LocalLogger
{
    public const string LogFileName = "AutoUpdater_General.log";
    private static readonly object SyncRoot = new();
    private static readonly TimeSpan DefaultThrottleWindow = TimeSpan.FromHours(1);
    private static readonly TimeSpan ThrottleStateLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Cleanup runs only when the count exceeds this value, and it removes only entries older than
    /// a day, so the dictionary can stay above 64 entries.
    /// </summary>
    private const int ThrottleStatesSoftLimit = 64;
    private static readonly Dictionary<string, ThrottleState> ThrottleStates = new(StringComparer.Ordinal);
    private static readonly object ThrottleSyncRoot = new();

    private sealed class ThrottleState
    {
        public DateTime LastWrittenUtc { get; set; }

        public int SuppressedCount { get; set; }
    }

    /// <summary>
    /// Путь к файлу локального журнала обновлятора.
    /// Файл лежит в подпапке <c>_logs</c> пользовательской локальной папки ModPlus.
    /// </summary>
    public static string LogFilePath
    {
        get { return Path.Combine(UpdaterSettings.UserDataDirectory, "_logs", LogFileName); }
    }

    public static void Add(string message)
    {
        try
        {
            lock (SyncRoot)
            {
                string logFile = LogFilePath;

                // Лог хранится в папке вида %LocalAppData%\ModPlus\_logs
                Directory.CreateDirectory(Path.GetDirectoryName(logFile));

                // Если дата последней записи не равна текущей - старый файл удаляется
                if (File.Exists(logFile))
                {
                    if (File.GetLastWriteTime(logFile).Date < DateTime.Now.Date)
                    {
                        File.Delete(logFile);
                    }
                }

                string logString = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine;
                // AppendAllText creates the file when it is missing, including right after the
                // daily delete above.
                File.AppendAllText(logFile, logString);
            }
        }
        catch
        {
        }
    }

    public static void AddThrottled(string key, string message, TimeSpan? window = null)
    {
        // A null or empty key bypasses throttling and always writes.
        if (string.IsNullOrEmpty(key))
        {
            Add(message);
            return;
        }

        var now = DateTime.UtcNow;
        var throttleWindow = window ?? DefaultThrottleWindow;
        int suppressedCount;

        lock (ThrottleSyncRoot)
        {
            if (ThrottleStates.TryGetValue(key, out var state))
            {
                // Example with the one-hour default: a write at 10:00; calls at 10:20 and 10:40
                // raise SuppressedCount to 2; a call at 11:05 writes the message with a note of 2
                // suppressed repeats and resets the count.
                if (now - state.LastWrittenUtc < throttleWindow)
                {
                    state.SuppressedCount++;
                    return;
                }

                suppressedCount = state.SuppressedCount;
                state.SuppressedCount = 0;
                state.LastWrittenUtc = now;
            }
            else
            {
                suppressedCount = 0;
                ThrottleStates[key] = new ThrottleState { LastWrittenUtc = now };
                // Pruning runs only when a new key is added.
                RemoveStaleThrottleStates(now);
            }
        }

        // Called outside ThrottleSyncRoot, so file I/O does not hold up other throttling callers,
        // and the two locks are never nested.
        Add(suppressedCount == 0 ? message : message + " (suppressed repeats since last record: " + suppressedCount + ")");
    }

    private static void RemoveStaleThrottleStates(DateTime now)
    {
        if (ThrottleStates.Count <= ThrottleStatesSoftLimit)
            return;

        var staleKeys = new List<string>();
        foreach (var item in ThrottleStates)
        {
            if (now - item.Value.LastWrittenUtc > ThrottleStateLifetime)
                staleKeys.Add(item.Key);
        }

        foreach (var key in staleKeys)
            ThrottleStates.Remove(key);
    }
}
