// Stand-in for the outside library mp.Core: only the members rensaRen calls, written from its callers.

using System;
using System.IO;
using System.Runtime.InteropServices;

namespace mp.Core.FileSystem
{
    /// <summary>
    /// Removes the "downloaded from the Internet" mark of files
    /// </summary>
    public static class FileUnblocker
    {
        /// <summary>
        /// Deletes the Zone.Identifier alternate stream of every file under the folder. Only Windows file systems
        /// keep alternate streams; elsewhere it does nothing
        /// </summary>
        /// <param name="path">Folder</param>
        public static void UnblockPath(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            // A file without the stream (or on a volume without streams) only makes DeleteFile return false
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                DeleteFile(file + ":Zone.Identifier");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string fileName);
    }
}
