/*
 * Reports whether a host application is open, using the open flags from
 * DependencyAppsWorkStatus.GetInfo.
 */
namespace rensaRen.Utils;

using Enums;
using Models;
using System.Threading.Tasks;

internal static class RunningProductChecker
{
    public static Task<bool> IsRunningAsync(ProductFor productFor)
    {
        // GetInfo runs on a thread-pool thread, so callers can await it without blocking.
        return Task.Run(() => IsRunning(DependencyAppsWorkStatus.GetInfo(), productFor));
    }

    public static bool IsRunning(OpenedBlockAppsInfo info, ProductFor productFor)
    {
        // Values that have no open flag fall to the default arm and report false.
        return productFor switch
        {
            ProductFor.AutoCAD => info.IsAutocadOpen,
            ProductFor.Revit => info.IsRevitOpen,
            ProductFor.Renga => info.IsRengaOpen,
            ProductFor.nanoCAD => info.IsNanocadOpen,
            _ => false
        };
    }
}
