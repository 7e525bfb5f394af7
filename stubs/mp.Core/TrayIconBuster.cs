// Stand-in for the outside library mp.Core: only the members rensaRen calls, written from its callers.
// The callers say nothing of how the icons are removed, so this plain stand-in does nothing.

namespace mp.Core.TrayIconBuster
{
    /// <summary>
    /// Clears the notification area of icons left by ended processes (stand-in: does nothing)
    /// </summary>
    public static class TrayIconBuster
    {
        /// <summary>
        /// Removes tray icons whose processes have ended
        /// </summary>
        public static void RemovePhantomIcons()
        {
        }
    }
}
