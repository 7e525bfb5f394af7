/*
 * Starts copies of /bin/sleep named like host applications or the update helper, so code that
 * looks processes up by name sees them as real ones; the tests need a system with /bin/sleep. Each
 * test instance gets its own temporary folder, created in the constructor and deleted with its
 * copies in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using rensaRen.Enums;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    /// <summary>
    /// Starts stand-in processes (a copy of sleep under a host application's or helper's name).
    /// </summary>
    public class ProcessTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps the copies of different tests apart.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "rensaRen.Tests", Guid.NewGuid().ToString("N"));

        public ProcessTests() => Directory.CreateDirectory(_directory);

        public void Dispose() => Directory.Delete(_directory, true);

        private Process Start(string name)
        {
            var path = Path.Combine(_directory, name);
            File.Copy("/bin/sleep", path);
            // Sleeps 30 seconds, long enough for the checks; UseShellExecute false starts the file
            // directly.
            return Process.Start(new ProcessStartInfo(path, "30") { UseShellExecute = false });
        }

        [Fact]
        public void RunningHostApplicationsAreDetected()
        {
            // Expects no host application to be running on the machine, or the test fails here.
            Assert.False(DependencyAppsWorkStatus.GetInfo().IsAnyOpen);
            using (var acad = Start("acad"))
            using (var nanocad = Start("nanoCAD64"))
            {
                try
                {
                    var info = DependencyAppsWorkStatus.GetInfo();

                    Assert.True(info.IsAnyOpen);
                    // Names come back as product names, acad as AutoCAD and nanoCAD64 as nanoCAD,
                    // joined with ", ".
                    Assert.Equal("AutoCAD, nanoCAD", info.GetNames());
                    Assert.True(RunningProductChecker.IsRunning(info, ProductFor.nanoCAD));
                    Assert.False(RunningProductChecker.IsRunning(info, ProductFor.Revit));
                }
                finally
                {
                    // Killed in finally so the copies do not keep running after a failed assert,
                    // which would also block deleting the folder.
                    acad.Kill();
                    nanocad.Kill();
                }
            }
        }

        [Fact]
        public void HelperProcessIsKilled()
        {
            using (var helper = Start("updHelper"))
            {
                UpdaterHelpers.KillProcessesInCurrentSession("updHelper");

                // Gives the kill up to five seconds to end the process.
                Assert.True(helper.WaitForExit(5000));
            }
        }
    }
}
