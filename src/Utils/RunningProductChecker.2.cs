using rensaRen.Enums;
using System.Threading.Tasks;

namespace rensaRen.Utils
{
    internal static class RunningProductChecker
    {
        /// <summary>
        /// Determines whether the specified product is currently running as an asynchronous task
        /// </summary>
        public static Task<bool> IsRunningAsync(ProductFor productFor)
        {
            return Task.Run(() => IsRunning(DependencyAppsWorkStatus.GetInfo(), productFor));
        }

        /// <summary>
        /// Determines whether the specified product is currently running
        /// </summary>
        public static bool IsRunning(Models.OpenedBlockAppsInfo info, ProductFor productFor)
        {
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
}
