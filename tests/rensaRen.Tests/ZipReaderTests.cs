using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class ZipReaderTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "rensaRen.Tests", Guid.NewGuid().ToString("N"));

        public ZipReaderTests() => Directory.CreateDirectory(_directory);

        public void Dispose() => Directory.Delete(_directory, true);

        private static MemoryStream Package(params string[] files)
        {
            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry("Data/");
                foreach (var file in files)
                {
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

            await new ZipReader(Package("Functions/AutoCAD/mpPlugin/mpPlugin_2020.dll")).ExtractToDirectory(_directory, false);

            Assert.Equal("new Functions/AutoCAD/mpPlugin/mpPlugin_2020.dll", File.ReadAllText(plugin));
            Assert.True(Directory.Exists(Path.Combine(_directory, "Data")));
        }

        [Fact]
        public async Task LockedFileIsSkippedOnlyWhenAllowed()
        {
            var locked = Path.Combine(_directory, "a.dll");
            using (new FileStream(locked, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                await Assert.ThrowsAnyAsync<IOException>(() => new ZipReader(Package("a.dll", "b.dll")).ExtractToDirectory(_directory, false));
                Assert.False(File.Exists(Path.Combine(_directory, "b.dll")));

                await new ZipReader(Package("a.dll", "b.dll")).ExtractToDirectory(_directory, true);
            }

            Assert.Equal(string.Empty, File.ReadAllText(locked));
            Assert.Equal("new b.dll", File.ReadAllText(Path.Combine(_directory, "b.dll")));
        }

        [Fact]
        public async Task CorruptPackageFailsEvenWhenSkippingFiles()
        {
            var package = new MemoryStream(Encoding.ASCII.GetBytes("<html>not a package</html>"));

            await Assert.ThrowsAsync<InvalidDataException>(() => new ZipReader(package).ExtractToDirectory(_directory, true));
        }
    }
}
