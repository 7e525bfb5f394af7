/*
 * Gets a module installation package onto disk and hands control to a separate helper executable
 * that performs the install. Install reuses a file downloaded earlier when it still exists.
 * Otherwise it calls TryDownloadInstaller, which tries the storage client and then the update
 * client and writes the result into a Temp folder under the working directory. It then calls
 * ExtractUpdater to write the embedded helper and its config next to the application, cancels the
 * shared cancellation token source, sets a registry flag and starts the helper with the log path.
 * DeleteIfExists removes partial files left by failed writes or downloads and never throws.
 */
using mp.Core;
using Microsoft.Win32;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;
using rensaRen.Web;
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Обновление модуля. Запуск установки МО с помощью Updater
    /// </summary>
    public class ModuleInstaller
    {
        /// <summary>
        /// Путь к Updater
        /// </summary>
        public static readonly string UpdateHelper = Path.Combine(UpdaterSettings.CurDir, "updHelper.exe");

        /// <summary>
        /// Извлекает Updater и конфигурацию в текущую папку
        /// </summary>
        /// <returns>Успешно ли записаны файлы</returns>
        public static bool ExtractUpdater()
        {
            var configFile = Path.Combine(UpdaterSettings.CurDir, "updHelper.exe.config");
            try
            {
                // Both files are overwritten on each call, so an existing helper is replaced by
                // the embedded copy. If the first write succeeds and the second throws, the
                // handlers below decide what is kept.
                File.WriteAllBytes(UpdateHelper, EmbeddedApps.UpdHelperExe);
                File.WriteAllBytes(configFile, EmbeddedApps.UpdHelperConfig);
                LocalLogger.Add("Update helper extracted to disk");
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Access and security failures return whether a helper file is already present, so
                // a copy left by an earlier run can still be launched. These paths skip the
                // cleanup at the end and leave existing files in place.
                LocalLogger.Add("ERROR extracting update helper: access denied (UnauthorizedAccessException)");
                return File.Exists(UpdateHelper);
            }
            catch (SecurityException)
            {
                LocalLogger.Add("ERROR extracting update helper: security restriction (SecurityException)");
                return File.Exists(UpdateHelper);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported, and then falls through to the cleanup
                // below instead of returning.
                LocalLogger.Add($"ERROR extracting update helper: {ex}");
                ErrorsLogger.AddException(ex, "ExtractUpdater. Target folder: " + UpdaterSettings.CurDir);
                // A full disk also raises a localized error for the user, looked up by key.
                if (IoErrorUtils.IsDiskFull(ex))
                {
                    ErrorsLogger.AddUserError(Language.GetItem("err25"), null, null);
                }
            }

            // Reached only from the general catch: both files are treated as possibly incomplete,
            // removed, and false is returned.
            DeleteIfExists(UpdateHelper);
            DeleteIfExists(configFile);
            return false;
        }

        /// <summary>
        /// Запускает установку МО
        /// </summary>
        /// <param name="storageClient">Клиент загрузок из хранилища API</param>
        /// <param name="apiClient">Клиент API</param>
        /// <param name="updaterUpdateItem">Файл обновления МО</param>
        public async Task Install(StorageApiClient storageClient, UpdateApiClient apiClient, UpdaterUpdateItem updaterUpdateItem)
        {
            // A null item ends the call after logging, with nothing created on disk.
            if (updaterUpdateItem == null)
            {
                LocalLogger.Add("Module install skipped: update item is null");
                return;
            }

            LocalLogger.Add($"Module install started: {updaterUpdateItem.Name} {updaterUpdateItem.Version}");
            try
            {
                var tempFolder = Path.Combine(UpdaterSettings.CurDir, "Temp");
                // CreateDirectory does nothing if the folder already exists. The folder must exist
                // before TryDownloadInstaller opens a FileStream inside it.
                Directory.CreateDirectory(tempFolder);
                // A file from an earlier download is reused while it still exists. Otherwise the
                // target is a file in Temp named after InstallationFileName.
                var newFile = File.Exists(updaterUpdateItem.DownloadedInstallationFile)
                    ? updaterUpdateItem.DownloadedInstallationFile
                    : Path.Combine(tempFolder, updaterUpdateItem.InstallationFileName);

                // needDownload ends true only when a download was needed and TryDownloadInstaller
                // returned false. In that case the install stops here, the failure having already
                // been logged inside that method.
                var needDownload = !File.Exists(newFile);
                if (needDownload)
                {
                    needDownload = !await TryDownloadInstaller(
                        storageClient, apiClient, updaterUpdateItem, newFile);
                }

                if (needDownload)
                {
                    return;
                }

                // Rechecks the file on disk before launching the helper; if it is missing, only
                // the error below is logged.
                if (File.Exists(newFile))
                {
                    // ExtractUpdater runs first so that, where it can be written, the helper on
                    // disk is the embedded copy; on access or security errors an earlier copy may
                    // be used instead.
                    if (ExtractUpdater() && File.Exists(UpdateHelper))
                    {
                        LocalLogger.Add("Update helper found, cancelling current operations and launching it");
                        // Cancels the shared token source so that other work observing it stops
                        // before the helper is started.
                        UpdaterHelpers.CancellationTokenSource.Cancel();
                        // The flag is written under the current-user hive. The null-conditional
                        // call skips the write if no key is returned.
                        using (var savedSettingsKey = Registry.CurrentUser.CreateSubKey("Software\\ModPlus\\AutoUpdater"))
                            savedSettingsKey?.SetValue("ImmediatelyRunCheck", "True");
                        // The log path is quoted so that a path containing spaces reaches the
                        // helper as one argument. Process.Start returns once the process is
                        // started and does not wait for it to finish.
                        Process.Start(UpdateHelper, $"\"{LocalLogger.LogFilePath}\"");
                        LocalLogger.Add("Update helper process started");
                        return;
                    }

                    LocalLogger.Add("ERROR: update helper (updHelper.exe) is not available after extraction");
                    return;
                }

                // Reached when the file is gone by the time of the check above, even though no
                // download failure was reported.
                LocalLogger.Add("ERROR: module installation file not found, install aborted");
            }
            catch (Exception exception)
            {
                // Any exception here, including one from the registry or Process.Start, deletes
                // the whole Temp folder recursively, discarding any installer downloaded there.
                LocalLogger.Add($"ERROR during module install, cleaning Temp folder: {exception}");
                if (Directory.Exists(Path.Combine(UpdaterSettings.CurDir, "Temp")))
                    Directory.Delete(Path.Combine(UpdaterSettings.CurDir, "Temp"), true);
            }
        }

        /// <summary>
        /// Best-effort removal: any failure is logged as a warning with the exception type and
        /// message and then swallowed, so the cleanup paths that call it are never interrupted.
        /// </summary>
        private static void DeleteIfExists(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    LocalLogger.Add("Incomplete file removed: " + file);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Add("WARNING: incomplete file was not removed (" + file + "): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Загружает файл установки модуля. Сначала через API хранилища, затем через API обновлений.
        /// </summary>
        private static async Task<bool> TryDownloadInstaller(
            StorageApiClient storageClient,
            UpdateApiClient apiClient,
            UpdaterUpdateItem updaterUpdateItem,
            string newFile)
        {
            try
            {
                LocalLogger.Add($"Downloading module installer via web API: {updaterUpdateItem.InstallationFileName}");
                // The storage client is tried first. A null stream from it selects the update API
                // client as the fallback.
                var stream = await storageClient.DownloadAutoUpdaterMpif(updaterUpdateItem.InstallationFileName);
                if (stream == null)
                    stream = await apiClient.DownloadInstallationFile(updaterUpdateItem.InstallationFileName);

                // A using block accepts a null resource, which is why the null check can sit
                // inside it.
                using (stream)
                {
                    // A null or zero-length result counts as a failed download, and no file is
                    // created.
                    if (stream == null || stream.Length == 0)
                    {
                        LocalLogger.Add("Module installer download returned empty stream");
                        return false;
                    }

                    // Rewinds the stream, which may sit at its end after being filled. Both this
                    // and the Length check require a seekable stream.
                    stream.Position = 0;
                    // FileMode.Create truncates any existing file at the target path.
                    using (var fileStream = new FileStream(newFile, FileMode.Create))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }

                LocalLogger.Add("Module installer downloaded");
                return true;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR downloading module installer: {e}");
                ErrorsLogger.AddException(e, "TryDownloadInstaller. File: " + updaterUpdateItem.InstallationFileName);
                if (IoErrorUtils.IsDiskFull(e))
                {
                    ErrorsLogger.AddUserError(Language.GetItem("err25"), null, null);
                }

                // A file partly written before the exception is removed, so that the File.Exists
                // check in Install cannot later take it for a complete installer.
                DeleteIfExists(newFile);
                return false;
            }
        }
    }
}
