// Stand-in for the outside update helper updHelper.exe: a small working replacement written from its callers
// (Updaters/ModuleInstaller.cs starts it, App.xaml.cs reads the markers it leaves).
namespace updHelper
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Win32;

    /// <summary>
    /// Устанавливает скачанный пакет AutoUpdater_*.mpif в папку программы и перезапускает её
    /// </summary>
    internal static class Program
    {
        private static string _logFile;

        /// <param name="args">Первый аргумент - путь к файлу лога</param>
        private static void Main(string[] args)
        {
            _logFile = args.Length > 0 ? args[0] : null;
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log($"[UPD] Update helper started in {dir}");

            // Завершение запущенных копий программы в текущем сеансе
            var sessionId = Process.GetCurrentProcess().SessionId;
            foreach (var proc in Process.GetProcessesByName("rensaRen").Where(p => p.SessionId == sessionId))
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit(10000);
                    Log($"[UPD] rensaRen process {proc.Id} ended");
                }
                catch (Exception ex)
                {
                    Log($"[UPD] ERROR ending rensaRen process {proc.Id}: {ex.Message}");
                }
            }

            // Распаковка самого нового пакета поверх файлов программы
            var tempDir = Path.Combine(dir, "Temp");
            var package = Directory.Exists(tempDir)
                ? Directory.GetFiles(tempDir, "AutoUpdater_*.mpif").OrderByDescending(GetVersion).FirstOrDefault()
                : null;
            if (package == null)
            {
                Log("[UPD] No AutoUpdater_*.mpif package found in " + tempDir);
            }
            else
            {
                try
                {
                    using (var zip = ZipFile.OpenRead(package))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            var target = Path.Combine(dir, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            if (entry.Name.Length > 0)
                                entry.ExtractToFile(target, true);
                        }
                    }

                    Log($"[UPD] Package unpacked: {package}");
                    File.Delete(package);
                    Log("[UPD] Package removed");
                    File.WriteAllText(Path.Combine(dir, "updMsg.txt"), GetVersion(package).ToString());
                    Log("[UPD] updMsg.txt written");
                }
                catch (Exception ex)
                {
                    Log($"[UPD] ERROR installing package {package}: {ex}");
                }
            }

            // Признак перезапуска после обновления, читается программой при следующем запуске
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro"))
                    key?.SetValue("IsRestarting", "true", RegistryValueKind.String);
                Log(@"[UPD] HKCU\Software\LanleTro\IsRestarting set to true");
            }
            catch (Exception ex)
            {
                Log($"[UPD] ERROR setting IsRestarting: {ex.Message}");
            }

            // Перезапуск программы
            try
            {
                Process.Start(Path.Combine(dir, "rensaRen.exe"));
                Log("[UPD] rensaRen.exe started");
            }
            catch (Exception ex)
            {
                Log($"[UPD] ERROR starting rensaRen.exe: {ex.Message}");
            }
        }

        /// <summary>
        /// Версия из имени файла вида AutoUpdater_1.2.3.4.mpif
        /// </summary>
        private static Version GetVersion(string file)
        {
            return Version.TryParse(Path.GetFileNameWithoutExtension(file).Substring("AutoUpdater_".Length), out var version)
                ? version
                : new Version();
        }

        private static void Log(string message)
        {
            try
            {
                if (_logFile != null)
                    File.AppendAllText(_logFile, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message + Environment.NewLine);
            }
            catch
            {
                // ignore
            }
        }
    }
}
