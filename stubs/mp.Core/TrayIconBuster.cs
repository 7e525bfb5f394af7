// Stand-in for the outside library mp.Core: only the members rensaRen calls, written from its callers.
// It moves the mouse, by window messages, over every icon position of the notification area's toolbars, and
// Windows drops the icons whose processes have ended when it finds them under the mouse.

using System;
using System.Runtime.InteropServices;

namespace mp.Core.TrayIconBuster
{
    /// <summary>
    /// Clears the notification area of icons left by ended processes
    /// </summary>
    public static class TrayIconBuster
    {
        private const uint WmMouseMove = 0x0200;

        /// <summary>
        /// Removes tray icons whose processes have ended
        /// </summary>
        public static void RemovePhantomIcons()
        {
            // The taskbar's notification area and the overflow area that holds the hidden icons
            var notifyArea = FindWindowEx(FindWindow("Shell_TrayWnd", null), IntPtr.Zero, "TrayNotifyWnd", null);
            var pager = FindWindowEx(notifyArea, IntPtr.Zero, "SysPager", null);
            MoveMouseOver(FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null));
            MoveMouseOver(FindWindowEx(FindWindow("NotifyIconOverflowWindow", null), IntPtr.Zero, "ToolbarWindow32", null));
        }

        private static void MoveMouseOver(IntPtr toolbar)
        {
            if (toolbar == IntPtr.Zero || !GetClientRect(toolbar, out var rect))
                return;

            // Steps smaller than an icon reach every icon position.
            for (var x = 0; x < rect.Right; x += 4)
            {
                for (var y = 0; y < rect.Bottom; y += 4)
                    SendMessage(toolbar, WmMouseMove, IntPtr.Zero, (IntPtr)((y << 16) | x));
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out Rect rect);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
