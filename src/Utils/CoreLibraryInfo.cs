/*
 * Logs whether the shared library file next to the updater matches the version the updater was
 * compiled against, and never throws.
 */
namespace rensaRen.Utils
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Diagnostic info about mp.Core assembly
    /// </summary>
    internal static class CoreLibraryInfo
    {
        private const string LibraryName = "mp.Core";

        /// <summary>
        /// Writes diagnostic information about shared library to log
        /// </summary>
        public static void WriteToLog()
        {
            try
            {
                // The expected version comes from the updater's own reference metadata. It is null
                // when no reference with that name exists, which skips the mismatch check below.
                var expected = Assembly.GetExecutingAssembly().GetReferencedAssemblies()
                    .FirstOrDefault(n => n.Name == LibraryName)?.Version;

                var dllPath = Path.Combine(UpdaterSettings.CurDir, $"{LibraryName}.dll");
                if (!File.Exists(dllPath))
                {
                    LocalLogger.Add($"[APP] ERROR: {LibraryName}.dll not found ({dllPath}), expected version {expected}");
                    return;
                }

                // GetAssemblyName reads the version from the file's metadata without loading the
                // assembly. A file that is not a valid assembly throws, which ends in the warning
                // below.
                var actual = AssemblyName.GetAssemblyName(dllPath).Version;
                var fileVersion = FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
                var info = new FileInfo(dllPath);
                LocalLogger.Add(
                    $"[APP] {LibraryName}.dll: version {actual}, file version {fileVersion}, size {info.Length}, " +
                    $"modified {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}; updater built with version {expected}");
                if (expected != null && actual != expected)
                {
                    LocalLogger.Add(
                        $"[APP] ERROR: {LibraryName}.dll version {actual} does not match the version the updater " +
                        $"was built with ({expected}). The library was not updated together with the updater");
                }
            }
            catch (Exception ex)
            {
                // Any failure becomes a warning, so these diagnostics cannot stop the caller.
                LocalLogger.Add($"[APP] WARNING: could not read {LibraryName}.dll info: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
