/*
 * Keeps an in-memory map from full path to plugin file info for every .dll under the Functions
 * folder of the application directory, and answers installed-file queries from it. A background
 * thread fills the map at start, and again on a timer tick or a watcher error, each time building
 * a fresh dictionary and swapping it in. A file watcher feeds created, changed and renamed paths
 * into a queue that one worker thread drains, while deletions are removed at once. Readers block
 * in EnsureReady until the first scan sets the ready event, or scan inline after 30 seconds. Start
 * must run once before any query, and PluginUtils builds expected paths and passes them to the
 * singleton.
 */
namespace rensaRen.Utils;

using Enums;
using Models.PluginManager;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Web.Dto;

/// <summary>
/// Process-wide singleton whose queries throw InvalidOperationException until Start has run; after
/// Dispose they return whatever the map last held.
/// </summary>
internal sealed class PluginFileCache : IDisposable
{
    /// <summary>
    /// ExecutionAndPublication makes the private constructor run exactly once, even when several
    /// threads touch Instance at the same time.
    /// </summary>
    private static readonly Lazy<PluginFileCache> _instance = new(
        () => new PluginFileCache(),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// How long a reader waits for the background warm-up before scanning on its own thread.
    /// </summary>
    private static readonly TimeSpan WarmUpWait = TimeSpan.FromSeconds(30);

    private FileSystemWatcher? _watcher;
    private Timer? _rescanTimer;
    private Thread? _refreshWorker;
    /// <summary>
    /// Holds 1 while a background scan thread runs and 0 otherwise; it is swapped with Interlocked
    /// so timer ticks and watcher errors never start a second background scan.
    /// </summary>
    private int _scanInProgress;
    private volatile bool _disposed;
    private volatile bool _started;
    private string _rootDir;
    /// <summary>
    /// Not readonly because each full scan replaces the whole dictionary; readers that already took
    /// the old reference keep reading that snapshot. Keys compare case-insensitively, as Windows
    /// paths do.
    /// </summary>
    private ConcurrentDictionary<string, LocalPluginFile> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set: the byte value is ignored, and only the key marks a path that is queued or
    /// being refreshed.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly BlockingCollection<string> _refreshQueue = new();
    /// <summary>
    /// Set once, after the first scan ends, and never reset, so later rescans do not block readers.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Serialises the inline scan, so several readers that time out together scan the folder only
    /// once.
    /// </summary>
    private readonly object _warmUpSyncRoot = new();

    private PluginFileCache()
    {
    }

    /// <summary>Singleton</summary>
    public static PluginFileCache Instance => _instance.Value;

    /// <summary>Cache may be used only when true</summary>
    public bool IsReady => _ready.IsSet;

    /// <summary>File count in cache</summary>
    public int Count => _cache.Count;

    /// <summary>
    /// Starts file system watcher and warm-up scan
    /// </summary>
    /// <param name="rescanInterval">Full rescan interval after warm-up. When null - default 5 minutes</param>
    public void Start(TimeSpan? rescanInterval = null)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(PluginFileCache));

        // A second call returns without starting another watcher, timer or worker.
        if (_started)
            return;
        _started = true;

        // This must be the same root that PluginUtils.GetPluginFile combines, because cache keys
        // are compared with those expected paths as whole strings.
        _rootDir = Path.Combine(UpdaterSettings.CurDir, "Functions");

        // Starts its own thread and returns at once; the ready event is set when that thread ends.
        RunWarmUp();

        // Get methods may be called before warm-up is finished
        StartRefreshWorker();

        // When the Functions folder does not exist yet, no watcher is created, and new files are
        // found only by a periodic rescan or an on-demand lookup.
        StartWatcher();

        // Due time and period are both the interval, so the first rescan comes one interval after
        // start, which is 5 minutes when no argument is given.
        StartRescanTimer(rescanInterval ?? TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Gets plugin file info by expected full path.
    /// When the plugin was installed after startup but before the watcher
    /// delivered the event - the file is added to the cache on demand.
    /// </summary>
    public LocalPluginFile? GetPluginFile(string expectedPath)
    {
        EnsureReady();

        // A hit returns the cached object even if the file was deleted since, until the watcher or
        // a rescan removes it.
        if (_cache.TryGetValue(expectedPath, out var lpf))
            return lpf;

        // On a miss the file is checked and read on the caller's thread; if the constructor fails,
        // the file stays uncached and null is returned.
        if (File.Exists(expectedPath))
        {
            var info = CreateLocalPluginFile(expectedPath);
            if (info != null)
            {
                _cache[expectedPath] = info;
                return info;
            }
        }

        return null;
    }

    /// <summary>Check if any plugin file (any name or version) exists for given plugin in given product folder</summary>
    public bool PluginAnyFileExist(string productFolder, string pluginName)
    {
        EnsureReady();
        // Example: folder "P" and plugin "Foo" give the prefix root\P\Foo\, which matches
        // root\P\Foo\Foo_1.dll and also root\P\Foo\sub\FooBar.dll, but not root\P\Foo\Other.dll.
        var pluginDir = Path.Combine(_rootDir, productFolder, pluginName);
        var prefix = pluginDir + Path.DirectorySeparatorChar;
        return _cache.Keys.Any(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                       && Path.GetFileName(path).StartsWith(pluginName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Gets all plugin files for product folder (autocad / revit / nanocad)</summary>
    public IReadOnlyList<LocalPluginFile> GetLocalPluginFiles(string productFolder)
    {
        EnsureReady();
        // The trailing separator keeps folder "P" from matching a sibling folder "P2".
        var prefix = Path.Combine(_rootDir, productFolder) + Path.DirectorySeparatorChar;
        // Returns a list copy; enumerating a ConcurrentDictionary does not throw while the refresh
        // worker updates it.
        return _cache
            .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value)
            .ToList();
    }

    /// <summary>Gets all local plugin files (all products)</summary>
    public IReadOnlyList<LocalPluginFile> GetAllLocalPluginFiles()
    {
        EnsureReady();
        return _cache.Values.ToList();
    }

    private void RunWarmUp()
    {
        // Returns at once when a scan is already running, so overlapping triggers fold into that
        // scan.
        if (Interlocked.CompareExchange(ref _scanInProgress, 1, 0) != 0)
            return;

        var thread = new Thread(() =>
        {
            try
            {
                ScanRoot();
            }
            finally
            {
                // Runs in finally so that the flag is cleared and readers are released even when
                // the scan fails or is cancelled; the map may then still be empty.
                Interlocked.Exchange(ref _scanInProgress, 0);
                TrySetReady();
            }
        })
        { IsBackground = true, Name = "LanleTro.PluginFileCache.WarmUp" };
        thread.Start();
    }

    private void ScanRoot()
    {
        try
        {
            var token = _cts.Token;
            // Built separately and published in one assignment, so readers never see a half-filled
            // map; files removed since the last scan drop out this way.
            var newCache = new ConcurrentDictionary<string, LocalPluginFile>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(_rootDir))
            {
                foreach (var path in Directory.EnumerateFiles(_rootDir, "*.dll", SearchOption.AllDirectories))
                {
                    // On cancellation this returns before the swap, leaving the previous map in
                    // place.
                    if (token.IsCancellationRequested)
                        return;

                    // Files whose info cannot be built are left out instead of failing the whole
                    // scan.
                    var lpf = CreateLocalPluginFile(path);
                    if (lpf != null)
                        newCache[path] = lpf;
                }
            }

            _cache = newCache;

            // The watcher removed files deleted during the scan from the old map only
            foreach (var path in newCache.Keys.Where(p => !File.Exists(p)))
                newCache.TryRemove(path, out _);
        }
        catch (Exception)
        {
            // Cache keeps previous state, rescan will repeat
        }
    }

    private void Invalidate()
    {
        RunWarmUp();
    }

    private void StartRescanTimer(TimeSpan interval)
    {
        // Each tick calls RunWarmUp, which does nothing while a scan is still running.
        _rescanTimer = new Timer(_ => Invalidate(), null, interval, interval);
    }

    private void StartWatcher()
    {
        if (!Directory.Exists(_rootDir))
            return;

        // FileName raises created, deleted and renamed events, and LastWrite raises changed
        // events; 64 KB is the largest buffer the watcher accepts.
        _watcher = new FileSystemWatcher(_rootDir)
        {
            Filter = "*.dll",
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024
        };

        _watcher.Created += (_, e) => OnFileCreated(e.FullPath);
        _watcher.Deleted += (_, e) => OnFileDeleted(e.FullPath);
        _watcher.Renamed += (_, e) => OnFileRenamed(e.OldFullPath, e.FullPath);
        _watcher.Changed += (_, e) => OnFileChanged(e.FullPath);
        // An Error event, such as a buffer overflow, means events may have been lost, so a full
        // rescan rebuilds the map.
        _watcher.Error += (_, _) => Invalidate();

        _watcher.EnableRaisingEvents = true;
    }

    private void OnFileCreated(string path)
    {
        QueueFileRefresh(path);
    }

    private void OnFileDeleted(string path)
    {
        // Deletion is applied directly on the watcher thread, because no file has to be read.
        _cache.TryRemove(path, out _);
    }

    private void OnFileRenamed(string oldPath, string newPath)
    {
        // The old key is dropped at once, and the new name is read later by the worker.
        _cache.TryRemove(oldPath, out _);
        QueueFileRefresh(newPath);
    }

    private void OnFileChanged(string path)
    {
        QueueFileRefresh(path);
    }

    private void QueueFileRefresh(string path)
    {
        // Skip duplicated events for the same file while it is being refreshed
        if (!_pending.TryAdd(path, 0))
            return;

        try
        {
            _refreshQueue.Add(path);
        }
        catch (Exception)
        {
            // Add throws once CompleteAdding or Dispose has run; removing the marker keeps the
            // path from staying marked as pending with nothing queued.
            _pending.TryRemove(path, out _);
        }
    }

    private void StartRefreshWorker()
    {
        // A single consumer, so refreshes are applied one at a time in queue order.
        _refreshWorker = new Thread(ProcessRefreshQueue)
        {
            IsBackground = true,
            Name = "LanleTro.PluginFileCache.Refresh"
        };
        _refreshWorker.Start();
    }

    private void ProcessRefreshQueue()
    {
        try
        {
            // Blocks until a path arrives; cancelling the token ends the loop with
            // OperationCanceledException.
            foreach (var path in _refreshQueue.GetConsumingEnumerable(_cts.Token))
            {
                try
                {
                    // Paths that vanish, stay locked or stay empty for the whole wait are skipped
                    // without touching the map.
                    if (!TryWaitFileReady(path, _cts.Token))
                        continue;

                    var lpf = CreateLocalPluginFile(path);
                    if (lpf != null)
                        _cache[path] = lpf;
                }
                catch (Exception)
                {
                    // Ignore single file errors
                }
                finally
                {
                    // Cleared in finally, whatever the outcome, so the next event for this path
                    // can queue it again.
                    _pending.TryRemove(path, out _);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal stop
        }
        catch (ObjectDisposedException)
        {
            // Normal stop
        }
    }

    /// <summary>
    /// Precondition check and readiness gate shared by every public query.
    /// </summary>
    private void EnsureReady()
    {
        if (!_started)
            throw new InvalidOperationException(
                "PluginFileCache not started. Call PluginFileCache.Instance.Start() at application startup.");

        // After Dispose the gate is skipped and the current map is served as it is.
        if (_disposed || _ready.IsSet)
            return;

        if (TryWaitReady(WarmUpWait))
            return;

        lock (_warmUpSyncRoot)
        {
            // Checked again inside the lock, so a reader that waited for another reader's inline
            // scan returns without scanning again.
            if (_disposed || _ready.IsSet)
                return;

            LocalLogger.Add("[PLUGINFILECACHE] Warm-up has not finished in time, scanning the plugins folder in the calling thread");
            var sw = Stopwatch.StartNew();
            // Runs ScanRoot on the caller's thread without taking the _scanInProgress flag.
            ScanRoot();
            TrySetReady();
            LocalLogger.Add($"[PLUGINFILECACHE] Inline scan finished in {sw.Elapsed.TotalSeconds:F1} s, files in cache: {_cache.Count}");
        }
    }

    private bool TryWaitReady(TimeSpan timeout)
    {
        try
        {
            // Wait returns false on timeout, and a disposed event also counts as not ready.
            return _ready.Wait(timeout);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private void TrySetReady()
    {
        try
        {
            _ready.Set();
        }
        catch (ObjectDisposedException)
        {
            // Normal stop
        }
    }

    /// <summary>
    /// Makes up to 40 tries 250 ms apart, about 10 seconds in all, before giving up.
    /// </summary>
    private static bool TryWaitFileReady(string path, CancellationToken token, int maxAttempts = 40, int delayMs = 250)
    {
        // File can be created before it is fully written.
        for (var i = 0; i < maxAttempts; i++)
        {
            if (token.IsCancellationRequested)
                return false;

            try
            {
                if (!File.Exists(path))
                    return false;

                // Opening with FileShare.None succeeds only when no other handle is open on the
                // file, which is taken to mean the writer has finished; a zero-length file keeps
                // the loop waiting.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (stream.Length > 0)
                        return true;
                }
            }
            catch (IOException)
            {
                // File is locked - try again
            }
            catch (UnauthorizedAccessException)
            {
                // File is locked - try again
            }

            // Waits on the token's handle so that cancellation cuts the delay short; the next pass
            // of the loop then returns false.
            token.WaitHandle.WaitOne(delayMs);
        }

        return false;
    }

    /// <summary>
    /// Any exception from the LocalPluginFile constructor becomes null, and callers then skip the
    /// file.
    /// </summary>
    private static LocalPluginFile? CreateLocalPluginFile(string path)
    {
        try
        {
            return new LocalPluginFile(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Cancel comes first so the worker and any scan stop before the objects they use are
        // disposed; CompleteAdding then makes later QueueFileRefresh calls fail and drop their
        // marker.
        _cts.Cancel();
        _refreshQueue.CompleteAdding();
        _rescanTimer?.Dispose();
        _watcher?.Dispose();
        // TryWaitReady and TrySetReady catch ObjectDisposedException because a scan or a reader
        // may still touch the event after this point.
        _ready?.Dispose();
        _cts?.Dispose();
        _refreshQueue.Dispose();
    }
}

/// <summary>
/// Static front end that builds expected plugin paths from names and versions; all calls except the
/// prohibited-list methods go through PluginFileCache.Instance, so Start must have run first.
/// </summary>
internal static class PluginUtils
{
    /// <summary>
    /// Null until LoadProhibitedPlugins runs, and null again after ClearProhibitedPlugins.
    /// </summary>
    private static List<string>? _prohibitedPlugins;
    private static PluginFileCache Cache => PluginFileCache.Instance;

    /// <summary>
    /// Checks if the plugin is exist
    /// </summary>
    /// <param name="pluginName"></param>
    /// <param name="productName"></param>
    /// <param name="productVersion"></param>
    /// <returns></returns>
    public static bool Exist(string pluginName, string productName, string productVersion)
    {
        return GetPluginFile(pluginName, productName, productVersion) != null;
    }

    /// <summary>
    /// Checks if the plugin is exist
    /// </summary>
    /// <param name="plugin"></param>
    /// <returns></returns>
    public static bool Exist(Plugin plugin)
    {
        return GetPluginFile(plugin) != null;
    }

    /// <summary>
    /// Checks if any plugin file (with any name or version) is exist
    /// </summary>
    /// <param name="productFor"></param>
    /// <param name="pluginName"></param>
    /// <returns></returns>
    public static bool PluginAnyFileExist(ProductFor productFor, string pluginName)
    {
        // The enum name becomes the folder name, so the folder must be spelled like the ProductFor
        // value, ignoring case.
        return Cache.PluginAnyFileExist(productFor.ToString(), pluginName);
    }

    /// <summary>
    /// Gets a plugin file info based on the values of its properties
    /// </summary>
    /// <param name="pluginName"></param>
    /// <param name="productName"></param>
    /// <param name="productVersion"></param>
    /// <returns></returns>
    public static LocalPluginFile? GetPluginFile(string pluginName, string productName, string productVersion)
    {
        // Example: plugin "Foo", product "P" and version "2" give
        // CurDir\Functions\P\Foo\Foo_2.dll. This uses the cache's own root, so the key matches a
        // scanned file.
        var expectedPath = Path.Combine(UpdaterSettings.CurDir, "Functions", productName, pluginName, $"{pluginName}_{productVersion}.dll");
        return Cache.GetPluginFile(expectedPath);
    }

    /// <summary>
    /// Gets a plugin file info based on the values of its properties
    /// </summary>
    /// <param name="plugin"></param>
    /// <returns></returns>
    public static LocalPluginFile? GetPluginFile(Plugin plugin)
    {
        // AvailableProductVersion is used as the version suffix of the file name.
        return GetPluginFile(plugin.Name, plugin.Product.ToString(), plugin.AvailableProductVersion);
    }

    /// <summary>
    /// Get plugin files for AutoCAD / Revit / nanoCAD
    /// </summary>
    /// <param name="productFor"></param>
    public static IEnumerable<LocalPluginFile> GetLocalPluginFiles(ProductFor productFor)
    {
        return Cache.GetLocalPluginFiles(productFor.ToString());
    }

    /// <summary>
    /// Get all plugin files
    /// </summary>
    public static IEnumerable<LocalPluginFile> GetLocalPluginFiles()
    {
        return Cache.GetAllLocalPluginFiles();
    }

    /// <summary>
    /// Fill the property CanAddToRibbon for every plugin in list
    /// </summary>
    /// <param name="remotePlugins"></param>
    public static void FillCanAddToRibbonProperty(IEnumerable<PluginDto> remotePlugins)
    {
        foreach (var remote in remotePlugins)
        {
            // Each pair of remote plugin and product version is checked on its own, and pairs
            // whose file is missing are skipped.
            foreach (var productVersion in remote.AvailProductExternalVersion)
            {
                var plugin = new Plugin(remote, productVersion);
                if (Exist(plugin))
                {
                    plugin.SavePluginData(false, true);
                }
            }
        }
    }

    /// <summary>
    /// Loads a list of prohibited plugins from the local organization settings
    /// </summary>
    public static void LoadProhibitedPlugins()
    {
        // Replaces the list with an empty one first, so a missing config file or an empty value
        // still leaves a loaded, empty list that matches nothing.
        _prohibitedPlugins = new List<string>();
        if (!OrganizationConfigFile.Exists)
            return;
        var v = OrganizationConfigFile.GetValue("Plugins", "Prohibited");
        if (string.IsNullOrEmpty(v))
            return;
        foreach (var item in v.Split(','))
        {
            // Example: "Foo, Bar\r\n" becomes "foo" and "bar"; an empty entry, such as the middle
            // one in "a,,b", is kept as an empty string.
            _prohibitedPlugins.Add(item.Trim().Trim(Environment.NewLine.ToCharArray()).ToLower());
        }
    }

    /// <summary>
    /// Clears the list of forbidden plugins
    /// </summary>
    public static void ClearProhibitedPlugins()
    {
        _prohibitedPlugins = null;
    }

    /// <summary>
    /// Checks if the plugin is prohibited by the organization
    /// </summary>
    /// <param name="pluginName"></param>
    public static bool IsProhibitedByOrganizationSettings(string pluginName)
    {
        // Both sides are lowered with ToLower, so the match ignores case. LoadProhibitedPlugins
        // must have run since the last ClearProhibitedPlugins, because the list is used without a
        // null check.
        return _prohibitedPlugins!.Contains(pluginName.ToLower());
    }
}
