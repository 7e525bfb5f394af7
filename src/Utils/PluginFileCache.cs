using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using rensaRen.Models.PluginManager;

namespace rensaRen.Utils
{
    /// <summary>
    /// Specialized cache and index for local plugin files in 
    /// the Functions folder for fast and robust O(1) lookups.
    /// </summary>
    internal sealed class PluginFileCache : IDisposable
    {
        #region Singleton

        private static readonly Lazy<PluginFileCache> _instance =
            new Lazy<PluginFileCache>(() => new PluginFileCache(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// The globally initialized singleton instance of the plugin file cache.
        /// </summary>
        public static PluginFileCache Instance => _instance.Value;

        #endregion

        /// <summary>
        /// Maximum time <see cref="EnsureReady"/> waits for the background warm-up to finish before scanning inline
        /// </summary>
        private static readonly TimeSpan WarmUpWait = TimeSpan.FromSeconds(30);

        private FileSystemWatcher _watcher;
        private Timer _rescanTimer;
        private Thread _refreshWorker;

        // The 1 == the full scan is already running 
        private int _scanInProgress;
        private volatile bool _disposed;
        private volatile bool _started;

        private string _rootDir;

        /// <summary>
        /// Replaced with a fresh instance on each full scan
        /// lookups use whichever instance was current at the moment of the call
        /// </summary>
        private ConcurrentDictionary<string, LocalPluginFile> _cache =
            new ConcurrentDictionary<string, LocalPluginFile>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _pending =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly BlockingCollection<string> _refreshQueue = new BlockingCollection<string>();
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Ensures that only a single thread performs the synchronous fallback scan
        private readonly object _warmUpSyncRoot = new object();

        private PluginFileCache()
        {
        }

        /// <summary>
        /// Determines whether the initial cache scan has completed.
        /// </summary>
        public bool IsReady => _ready.IsSet;

        /// <summary>
        /// Gets the total number of local plugin files currently tracked in the cache.
        /// </summary>
        public int Count => _cache.Count;

        /// <summary>
        /// Starts the background warm-up, the FileSystemWatcher and the rescan timer
        /// </summary>        
        public void Start(TimeSpan? rescanInterval = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PluginFileCache));

            if (_started)
                return;

            _started = true;
            _rootDir = Path.Combine(UpdaterSettings.CurDir, "Functions");

            RunWarmUp();
            StartRefreshWorker();
            StartWatcher();
            StartRescanTimer(rescanInterval ?? TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Gets local dll file
        /// </summary>
        /// <param name="expectedPath"></param>
        /// <returns></returns>
        public LocalPluginFile GetPluginFile(string expectedPath)
        {
            EnsureReady();
            if (_cache.TryGetValue(expectedPath, out var file))
                return file;

            // Na случай появления нового файла до прихода события watcher
            if (File.Exists(expectedPath))
            {
                var created = CreateLocalPluginFile(expectedPath);
                if (created != null)
                {
                    _cache[expectedPath] = created;
                    return created;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether any versioned local dll file exists for the specified plugin and product.
        /// </summary>
        /// <param name="productFolder"></param>
        /// <param name="pluginName"></param> 
        /// <returns></returns>
        public bool PluginAnyFileExist(string productFolder, string pluginName)
        {
            EnsureReady();
            var pluginDir = Path.Combine(_rootDir, productFolder, pluginName);
            var prefix = pluginDir + Path.DirectorySeparatorChar;

            return _cache.Keys.Any(path =>
                path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                Path.GetFileName(path).StartsWith(pluginName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets all local plugin files for the specified product
        /// </summary>
        public IReadOnlyList<LocalPluginFile> GetLocalPluginFiles(string productFolder)
        {
            EnsureReady();
            var productDir = Path.Combine(_rootDir, productFolder);
            var prefix = productDir + Path.DirectorySeparatorChar;

            return _cache
                .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value)
                .ToList();
        }

        /// <summary>
        /// Gets a snapshot of all locally cached plugin files.
        /// </summary>
        public IReadOnlyList<LocalPluginFile> GetAllLocalPluginFiles()
        {
            EnsureReady();
            return _cache.Values.ToList();
        }

        #region Massive scan

        /// <summary>
        /// Starts a full cache scan in a background thread if one is not already running, 
        /// and releases the scan lock with the readiness signaling in a finally block.
        /// </summary>
        private void RunWarmUp()
        {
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
                    Interlocked.Exchange(ref _scanInProgress, 0);
                    TrySetReady();
                }
            })
            {
                IsBackground = true,
                Name = "LanleTro.PluginFileCache.WarmUp"
            };

            thread.Start();
        }

        /// <summary>
        /// Recursively scans all active dlls in the local root directory and builds a fresh snapshot of LocalPluginFiles,
        /// safety skipping corrupted assemblies and locked files, then swaps the internal concurrent dictionary atomically
        /// </summary>
        private void ScanRoot()
        {
            try
            {
                var token = _cts.Token;

                // We create a new dictionary before the scan, so that all warm-up 
                // and manual invalidation operations have a single logical "redraw" 
                // At the end, we atomically exchange it via _cache = newCache

                var newCache = new ConcurrentDictionary<string, LocalPluginFile>(StringComparer.OrdinalIgnoreCase);

                if (Directory.Exists(_rootDir))
                {
                    foreach (var file in Directory.EnumerateFiles(
                        _rootDir,
                        "*.dll",
                        SearchOption.AllDirectories))
                    {
                        if (token.IsCancellationRequested)
                            return;

                        var localFile = CreateLocalPluginFile(file);
                        if (localFile != null)
                            newCache[file] = localFile;
                    }
                }

                _cache = newCache;
            }
            catch (Exception)
            {
                // If scanning fails, the cache remains in its previous state.
            }
        }

        /// <summary>
        /// Requests a full rescan of the plugins folder
        /// </summary>
        private void Invalidate()
        {
            RunWarmUp();
        }

        /// <summary>
        /// Starts a periodic timer that forces a full cache rescan.
        /// </summary>
        /// <param name="interval">The time interval between scans.</param>
        private void StartRescanTimer(TimeSpan interval)
        {
            _rescanTimer = new Timer(_ => Invalidate(), null, interval, interval);
        }

        #endregion

        #region FileSystemWatcher

        /// <summary>
        /// Initializes and starts the FileSystemWatcher to track changes in the local plugin folder
        /// </summary>
        private void StartWatcher()
        {
            if (!Directory.Exists(_rootDir))
                return;

            _watcher = new FileSystemWatcher(_rootDir)
            {
                Filter = "*.dll",
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };

            _watcher.Created += (_, e) => OnFileCreated(e.FullPath);
            _watcher.Deleted += (_, e) => OnFileDeleted(e.FullPath);
            _watcher.Renamed += (_, e) => OnFileRenamed(e.OldFullPath, e.FullPath);
            _watcher.Changed += (_, e) => OnFileChanged(e.FullPath);
            _watcher.Error += (_, __) => Invalidate();
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Handles file creation event
        /// </summary>
        /// <param name="path">The absolute path of the created file.</param>
        private void OnFileCreated(string path)
        {
            QueueFileRefresh(path);
        }

        /// <summary>
        /// Handles file deletion event
        /// </summary>
        /// <param name="path">The absolute path of the deleted file.</param>
        private void OnFileDeleted(string path)
        {
            _cache.TryRemove(path, out _);
        }

        /// <summary>
        /// Handles file rename event and updates the cache index
        /// </summary>
        /// <param name="oldPath">The original absolute path of the renamed file.</param>
        /// <param name="newPath">The new absolute path of the renamed file.</param>
        private void OnFileRenamed(string oldPath, string newPath)
        {
            _cache.TryRemove(oldPath, out _);
            QueueFileRefresh(newPath);
        }

        /// <summary>
        /// Handles file modification event
        /// </summary>
        /// <param name="path">The absolute path of the modified file.</param>
        private void OnFileChanged(string path)
        {
            QueueFileRefresh(path);
        }

        /// <summary>
        /// Inserts a file path into the background refresh queue unless it's already queued.
        /// </summary>
        /// <param name="path">The absolute file path to process.</param>
        private void QueueFileRefresh(string path)
        {
            if (!_pending.TryAdd(path, 0))
                return;

            try
            {
                _refreshQueue.Add(path);
            }
            catch (Exception)
            {
                // The cache may be disposed
                _pending.TryRemove(path, out byte _);
            }
        }

        /// <summary>
        /// Starts the cache background processing worker thread
        /// </summary>
        private void StartRefreshWorker()
        {
            _refreshWorker = new Thread(ProcessRefreshQueue)
            {
                IsBackground = true,
                Name = "LanleTro.PluginFileCache.Refresh"
            };
            _refreshWorker.Start();
        }

        // When IsAddingCompleted, GetConsumingEnumerable ends on its own, when cancelled - it will throw OperationCanceledException.
        private void ProcessRefreshQueue()
        {
            try
            {
                foreach (var path in _refreshQueue.GetConsumingEnumerable(_cts.Token))
                {
                    try
                    {
                        if (!TryWaitFileReady(path, _cts.Token))
                            continue;

                        var localFile = CreateLocalPluginFile(path);
                        if (localFile == null)
                            continue;

                        _cache[path] = localFile;
                    }
                    catch (Exception)
                    {
                        // corrupted dll
                    }
                    finally
                    {
                        _pending.TryRemove(path, out byte _);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Warm-up guard

        /// <summary>
        /// Asserts the cache is ready to serve queries and, if the background warm-up hasn't finished
        /// within <see cref="WarmUpWait"/>, takes over by scanning the folder synchronously
        /// </summary>
        private void EnsureReady()
        {
            if (!_started)
                throw new InvalidOperationException(
                    "PluginFileCache not started. Call PluginFileCache.Instance.Start() at application startup.");

            // after Dispose every query returns an empty result instead of blocking on forever
            if (_disposed || _ready.IsSet)
                return;

            if (TryWaitReady(WarmUpWait))
                return;

            // The background warm-up is stalled or taking too long to scan the disk
            // We take over the execution in the calling thread using a lock
            lock (_warmUpSyncRoot)
            {
                if (_disposed || _ready.IsSet)
                    return;

                LocalLogger.Add($"[PLUGINFILECACHE] Warm-up has not finished in time, scanning the plugins folder in the calling thread");

                var stopWatch = Stopwatch.StartNew();
                ScanRoot();
                TrySetReady();

                LocalLogger.Add($"[PLUGINFILECACHE] Inline scan finished in {stopWatch.Elapsed.TotalSeconds:F1} s, files in cache: {_cache.Count}");
            }
        }

        /// <summary>
        /// Awaits signaling that the cache has finished its initial scan, 
        /// contained within a try/catch block to prevent runtime exceptions when interacting with a disposed event.
        /// </summary>
        /// <param name="timeout">The maximum amount of time to wait for the cache to become ready.</param>        
        private bool TryWaitReady(TimeSpan timeout)
        {
            try
            {
                return _ready.Wait(timeout);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to set the readiness signal of the cache to true.
        /// </summary>
        private void TrySetReady()
        {
            try
            {
                _ready.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Helper

        // Wait till the write is finished, the file is locked during extraction from archive and when copied.
        private static bool TryWaitFileReady(
            string path,
            CancellationToken token,
            int maxAttempts = 40,
            int delayMs = 250)
        {
            for (var i = 0; i < maxAttempts; i++)
            {
                if (token.IsCancellationRequested)
                    return false;

                try
                {
                    if (!File.Exists(path))
                        return false;

                    using (var stream = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.None))
                    {
                        // Empty file - the archive didn't manage to write it, it will repeat.
                        if (stream.Length > 0)
                            return true;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                token.WaitHandle.WaitOne(delayMs);
            }

            return false;
        }

        /// <summary>
        /// Safely initializes a LocalPluginFile. 
        /// If the assembly is corrupted or inaccessible, returns null.
        /// </summary>
        /// <param name="path">The absolute path to the .dll file.</param>
        private static LocalPluginFile CreateLocalPluginFile(string path)
        {
            try
            {
                return new LocalPluginFile(path);
            }
            catch (Exception)
            {
                // Broken dll, just ignore it
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Releases all resources used by the PluginFileCache instance and terminates background threads
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            _cts.Cancel();
            _refreshQueue.CompleteAdding();

            _rescanTimer?.Dispose();
            _watcher?.Dispose();
            _ready?.Dispose();
            _cts?.Dispose();

            _refreshQueue.Dispose();
        }
    }
}
