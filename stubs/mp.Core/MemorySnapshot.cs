// Stand-in for the outside library mp.Core: only the members rensaRen calls, written from its callers.

using System;
using System.Diagnostics;

namespace mp.Core.Diagnostics
{
    /// <summary>
    /// Memory of the current process at one moment
    /// </summary>
    public class MemorySnapshot
    {
        // The threshold the caller's log text names: 1024 MB
        private const long ExcessiveBytes = 1024L * 1024 * 1024;

        private long _privateBytes;
        private long _workingSet;
        private long _managedBytes;

        /// <summary>
        /// Process private memory is at or above 1024 MB
        /// </summary>
        public bool IsProcessMemoryExcessive => _privateBytes >= ExcessiveBytes;

        /// <summary>
        /// Takes the memory numbers of the current process
        /// </summary>
        public static MemorySnapshot Capture()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return new MemorySnapshot
                {
                    _privateBytes = process.PrivateMemorySize64,
                    _workingSet = process.WorkingSet64,
                    _managedBytes = GC.GetTotalMemory(false)
                };
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"private {_privateBytes / 1048576} MB, working set {_workingSet / 1048576} MB, " +
                   $"managed heap {_managedBytes / 1048576} MB";
        }
    }
}
