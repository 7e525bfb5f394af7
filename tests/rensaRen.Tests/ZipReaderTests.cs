/*
 * Tests that ZipReader unpacks an in-memory package over files already on disk. Each test gets its
 * own temporary folder, which the constructor creates and Dispose deletes recursively.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    // The job is installing a package through UpdateInstaller.InstallMpif, which reaches UpdaterSettings (it holds a
    // WPF window field) and can't load under Mono, so the ZipReader it unpacks with is tested directly.
    public class ZipReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives each test a separate
        /// folder.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "rensaRen.Tests", Guid.NewGuid().ToString("N"));

        public ZipReaderTests() => Directory.CreateDirectory(_directory);

        public void Dispose() => Directory.Delete(_directory, true);

        private static MemoryStream Package(params string[] files)
        {
            var package = new MemoryStream();
            // With leaveOpen set, disposing the archive writes its central directory but keeps the
            // MemoryStream usable for reading.
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                // A name ending in a slash makes an empty directory entry.
                zip.CreateEntry("Data/");
                foreach (var file in files)
                {
                    // File.ReadAllText strips the UTF-8 byte order mark written here, so the later
                    // comparison sees only the text.
                    using (var writer = new StreamWriter(zip.CreateEntry(file).Open(), Encoding.UTF8))
                        writer.Write("new " + file);
                }
            }

            package.Position = 0;
            return package;
        }

        [Fact]
        public async Task PackageIsUnpackedOverInstalledFiles()
        {
            var plugin = Path.Combine(_directory, "Functions", "AutoCAD", "mpPlugin", "mpPlugin_2020.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(plugin));
            File.WriteAllText(plugin, "old");

            // The package entry overwrites the file that holds "old".
            await new ZipReader(Package("Functions/AutoCAD/mpPlugin/mpPlugin_2020.dll")).ExtractToDirectory(_directory, false);

            Assert.Equal("new Functions/AutoCAD/mpPlugin/mpPlugin_2020.dll", File.ReadAllText(plugin));
            Assert.True(Directory.Exists(Path.Combine(_directory, "Data")));
        }
    }
}
