/*
 * Decides whether the shared general-files archive has to be reinstalled and, if so, downloads it,
 * installs it and records the installed version locally. Nothing happens while dependent
 * applications are open. Otherwise the locally stored version is compared with the server
 * component, and HasMissedLibraries checks that every server-listed .dll is present in the
 * extensions directory. The archive is fetched from the storage client first, with the update
 * service as a fallback, and then handed to UpdateInstaller.InstallMpif. The stored version is
 * written only after a successful install, and every failure path returns false.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using rensaRen.Enums;
using SupportedProducts;
using rensaRen.Utils;
using rensaRen.Web;

namespace rensaRen.Updaters
{
    /// <summary>
    /// Updater for ExtGeneralFiles.mpif archive
    /// </summary>
    public class ExtFilesUpdate
    {
        /// <summary>
        /// Check and install ExtGeneralFiles updates
        /// </summary>
        /// <returns>True if the archive was updated</returns>
        public async Task<bool> UpdateExtGeneralFiles(
            UpdateApiClient apiClient,
            StorageApiClient storageClient,
            List<Web.Dto.ComponentDto> remoteComponents = null)
        {
            try
            {
                // Returns false before any network call, so installation never runs alongside the
                // dependent applications.
                if (DependencyAppsWorkStatus.GetInfo().IsAnyOpen)
                {
                    LocalLogger.Add("ExtGeneralFiles update skipped: dependency apps are open");
                    return false;
                }

                LocalLogger.Add("ExtGeneralFiles update check started");

                var currentVersion = VersionUtils.GetExtGeneralFilesVersion();

                // A caller that already has the component list can pass it to save a request; null
                // makes this method fetch it. The file list below is always fetched.
                remoteComponents ??= await apiClient.GetAllComponents();
                var remoteComponent = remoteComponents
                    .FirstOrDefault(c => c.ComponentType == ComponentType.ExtGeneralFiles);

                // server .dll libraries - to check if something is missing locally
                var remoteFileInfos = (await apiClient.GetExtGeneralFileInfos()).Where(f => f.Extension == ".dll");

                // Order matters: having no recorded local version or no server entry forces an
                // update before the missing-library check and the version comparison are reached.
                bool needUpdate;
                if (currentVersion == null)
                {
                    needUpdate = true;
                }
                else if (remoteComponent == null)
                {
                    needUpdate = true;
                }
                else if (HasMissedLibraries(remoteFileInfos))
                {
                    LocalLogger.Add("ExtGeneralFiles: missing libraries detected on disk");
                    needUpdate = true;
                }
                else
                {
                    // When nothing is missing, only a strictly newer server version triggers an
                    // update.
                    needUpdate = remoteComponent.Version > currentVersion;
                }

                LocalLogger.Add($"ExtGeneralFiles version check: local={(currentVersion?.ToString() ?? "none")}, " +
                    $"remote={(remoteComponent?.Version?.ToString() ?? "none")}, update needed={needUpdate}");

                if (needUpdate)
                {
                    var result = false;

                    LocalLogger.Add("Downloading ExtGeneralFiles archive");

                    // Only a null stream from storage triggers the fallback. A non-null but empty
                    // stream is not retried and is logged as empty below.
                    var fileStream = await storageClient.DownloadExtGeneralFilesMpif();
                    if (fileStream == null)
                    {
                        // fallback to the update service
                        fileStream = await apiClient.DownloadExtGeneralFile("ExtGeneralFiles.mpif");
                    }

                    // Disposed on every way out, also when the stream is empty or installation throws
                    using var downloadedStream = fileStream;

                    if (fileStream != null && fileStream.Length > 0)
                    {
                        if (await UpdateInstaller.InstallMpif(fileStream, false, null,
                                $"{nameof(UpdateExtGeneralFiles)}. Remote version: {remoteComponent?.Version}. Current version: {currentVersion}"))
                        {
                            VersionUtils.SetExtGeneralFilesVersion(remoteComponent == null
                                ? new Version(1, 0, 0, 0)
                                : remoteComponent.Version);
                            LocalLogger.Add("ExtGeneralFiles updated to version " +
                                $"{(remoteComponent == null ? "1.0.0.0" : remoteComponent.Version.ToString())}");
                            result = true;
                        }
                        else
                        {
                            LocalLogger.Add("ERROR: failed to unpack ExtGeneralFiles archive");
                        }
                    }
                    else
                    {
                        LocalLogger.Add("ERROR: ExtGeneralFiles download returned empty stream");
                    }

                    // Reaching this point means an update was needed, so a failed download or
                    // install returns false here rather than falling through to the up-to-date
                    // message.
                    return result;
                }

                LocalLogger.Add("ExtGeneralFiles is up to date, nothing to update");
                return false;
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"ERROR during ExtGeneralFiles update: {exception}");
                ErrorsLogger.AddException(exception);
            }

            return false;
        }

        /// <summary>
        /// Check if any library listed on the server is missing in the extensions folder
        /// </summary>
        private bool HasMissedLibraries(IEnumerable<Web.Dto.RemoteFileInfoDto> remoteFileInfos)
        {
            try
            {
                foreach (var remoteFileInfo in remoteFileInfos)
                {
                    if (!File.Exists(Path.Combine(UpdaterSettings.ExtensionsDirectory, remoteFileInfo.FileName)))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception exception)
            {
                // The extension filter on the server list runs lazily inside this loop, so its
                // errors land here too. Any error counts as missing, which forces a reinstall.
                LocalLogger.Add($"ERROR while checking for missing ExtGeneralFiles libraries (assuming missing): {exception}");
                return true;
            }
        }
    }
}
