/*
 * Classifies I/O exceptions by the Win32 error code carried in their HResult, walking the
 * exception and its inner exceptions so that a wrapped IOException is still recognised. Each
 * public method checks its own set of codes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace rensaRen.Utils;

/// <summary>Вспомогательные методы для идентификации системных ошибок ввода-вывода (codes)</summary>
internal static class IoErrorUtils
{
    // Win32-коды ошибок (младшие 16 бит HRESULT)
    // Недостуность пути. Входит все возможные виды отказов
    private static readonly HashSet<int> UnavailablePathCodes
        = new HashSet<int> { 21, 51, 53, 54, 55, 59, 64, 67, 433, 1231, 1232 };
    // Закончилось свободное место
    private static readonly HashSet<int> DiskFullCodes = new HashSet<int> { 39, 112 };
    // Файл занят (временно)
    private static readonly HashSet<int> FileInUseCodes = new HashSet<int> { 32, 33, 1175 };
    // Нехватка ресурсов системы (памяти или других ограниченных ресурсов)
    private static readonly HashSet<int> SystemResourcesCodes = new HashSet<int> { 8, 14, 1450, 1816 };

    private const int Win32FacilityMask = unchecked((int)0xFFFF0000);
    private const int Win32Facility = unchecked((int)0x80070000);
    private const int Win32CodeMask = 0xFFFF;

    public static bool IsUnavailablePath(Exception exception) => HasWin32Code(exception, UnavailablePathCodes);

    public static bool IsDiskFull(Exception exception) => HasWin32Code(exception, DiskFullCodes);

    public static bool IsSystemResourcesExhausted(Exception exception) => HasWin32Code(exception, SystemResourcesCodes);

    public static bool IsFileInUse(Exception exception) => HasWin32Code(exception, FileInUseCodes);

    private static bool HasWin32Code(Exception exception, HashSet<int> codes)
    {
        // An exception in the chain that is not an IOException is passed over, but its inner
        // exceptions are still checked.
        for (var e = exception; e != null; e = e.InnerException)
        {
            // Only HResults whose upper 16 bits equal 0x8007, the Win32 facility with the failure
            // bit set, are considered, and their lower 16 bits are looked up. For example,
            // 0x80070020 gives 32, which IsFileInUse reports as true.
            if (e is IOException && (e.HResult & Win32FacilityMask) == Win32Facility
                                 && codes.Contains(e.HResult & Win32CodeMask))
            {
                return true;
            }
        }

        return false;
    }
}
