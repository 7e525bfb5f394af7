/*
 * Reports which related desktop applications have processes running in the current user session by
 * scanning the process list once per call and matching process names. An overlapping call does not
 * scan again and instead gets the last completed snapshot, which also serves as the fallback when
 * a scan runs out of memory.
 */
using System;
using System.Diagnostics;
using System.Threading;
using rensaRen.Models;

namespace rensaRen.Utils;

/// <summary>Информация о запущенных связанных приложениях</summary>
internal static class DependencyAppsWorkStatus
{
    private static readonly string[] RevitProcessNames = { "revit" };
    private static readonly string[] AutocadProcessNames = { "acad" };
    private static readonly string[] RengaProcessNames = { "renga" };
    private static readonly string[] NanocadPrefixes = { "ncad", "nanocad" };
    /// <summary>
    /// Captured once so that only processes in the same session as this application are counted.
    /// </summary>
    private static readonly int SessionId = Process.GetCurrentProcess().SessionId;

    // Защита от параллельных вызовов.
    private static int _busy;

    // Последнее успешно вычисленное значение (резерв на случай OOM).
    private static OpenedBlockAppsInfo _last = new OpenedBlockAppsInfo();

    /// <summary>Получает флаги по запущенным приложениям.</summary>
    public static OpenedBlockAppsInfo GetInfo()
    {
        // Защита от параллельных вызовов.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return Volatile.Read(ref _last);

        Process[] processes = null;
        try
        {
            var info = new OpenedBlockAppsInfo();
            processes = Process.GetProcesses();

            foreach (var process in processes)
            {
                string name;
                try
                {
                    // Reading SessionId or ProcessName can throw for processes that have exited or
                    // cannot be queried, so such processes are skipped.
                    if (process == null || process.SessionId != SessionId)
                        continue;
                    name = process.ProcessName;
                }
                catch
                {
                    continue;
                }

                // Revit, AutoCAD and Renga names must match exactly, ignoring case, while nanoCAD
                // matches by prefix: Revit matches but RevitWorker does not, and ncadHelper sets
                // the nanoCAD flag. Each process sets at most one flag.
                if (EqualsAny(name, RevitProcessNames)) info.IsRevitOpen = true;
                else if (EqualsAny(name, AutocadProcessNames)) info.IsAutocadOpen = true;
                else if (EqualsAny(name, RengaProcessNames)) info.IsRengaOpen = true;
                else if (StartsWithAny(name, NanocadPrefixes)) info.IsNanocadOpen = true;
            }

            Volatile.Write(ref _last, info);
            return info;
        }
        catch (OutOfMemoryException)
        {
            return Volatile.Read(ref _last);
        }
        finally
        {
            // Освобождение «обёрток», каждая обёртка занимает до 1 Мб памяти.
            if (processes != null)
                foreach (var p in processes)
                    p?.Dispose();
            // Cleared last, after every Process object has been disposed, so the next call can
            // scan again.
            Volatile.Write(ref _busy, 0);
        }
    }

    private static bool EqualsAny(string processName, string[] names)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        foreach (var n in names)
        {
            if (processName.Equals(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool StartsWithAny(string processName, string[] prefixes)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        foreach (var p in prefixes)
        {
            if (processName.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
