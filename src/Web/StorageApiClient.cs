/*
 * Downloads update packages, components, plugins, language files and menu files from a storage
 * server by relative path. Each download returns null instead of throwing: it returns null when
 * skipped, and on any failure it logs the error. HandleErrorAsync turns error statuses into
 * exceptions, which are caught the same way. RegisterFailure checks each failure with
 * IsUnavailability. A 5xx, network or timeout failure sets a static deadline ten minutes ahead,
 * shared by all instances, and until then every download is skipped. A null result can therefore
 * mean skipped, failed or not found.
 */
namespace rensaRen.Web
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Models.Exceptions;

    /// <summary>
    /// Api client for storage
    /// </summary>
    public class StorageApiClient : BaseApiClient
    {
        /// <summary>
        /// Base url for file server
        /// </summary>
        private const string StorageBaseUrl = "https://storage.vendor.example/";

        // Сколько держим storage недоступным после серверной ошибки
        private static readonly TimeSpan UnavailablePeriod = TimeSpan.FromMinutes(10);

        private readonly bool _disable;

        // Момент (UTC тики), до которого НЕ пытаемся обращаться к storage; 0 — проблем не было.
        private static long _unavailableUntilTicks;

        /// <summary>
        /// storage is temporarily unavailable?
        /// </summary>
        public static bool IsTemporarilyUnavailable => DateTime.UtcNow.Ticks < Interlocked.Read(ref _unavailableUntilTicks);


        /// <summary>
        /// Storage requests use a fixed 30-second timeout.
        /// </summary>
        private StorageApiClient(string url)
            : base(url, 30)
        {
        }

        /// <summary>
        /// Create client
        /// </summary>
        public static StorageApiClient CreateClient()
        {
            return new StorageApiClient(StorageBaseUrl);
        }

        public async Task<Stream> DownloadAutoUpdaterMpif(string fileName)
        {
            if (_disable) return null;
            // Checked before any request, so while the shared deadline is in the future no traffic
            // reaches the server.
            if (SkipBecauseUnavailable())
                return null;

            try
            {
                LocalLogger.Add("Storage GET: AutoUpdater/" + fileName);
                var response = await HttpClient.GetAsync(GetUri("AutoUpdater/" + fileName));
                await response.HandleErrorAsync();
                LocalLogger.Add("Storage OK: AutoUpdater/" + fileName);
                // The response is not disposed here, so the returned content stream stays readable
                // by the caller.
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception ex)
            {
                // The failure is registered before logging. Errors that are not unavailability,
                // such as 404, leave the deadline unchanged.
                RegisterFailure(ex);
                LocalLogger.Add("ERROR downloading AutoUpdater/" + fileName + ": " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Download ext general files
        /// </summary>
        /// <returns></returns>
        public async Task<Stream> DownloadExtGeneralFilesMpif()
        {
            if (_disable) return null;
            if (SkipBecauseUnavailable())
                return null;

            try
            {
                LocalLogger.Add("Storage GET: ExtGeneralData/ExtGeneralFiles.mpif");
                var response = await HttpClient.GetAsync(GetUri("ExtGeneralData/ExtGeneralFiles.mpif"));
                await response.HandleErrorAsync();
                LocalLogger.Add("Storage OK: ExtGeneralData/ExtGeneralFiles.mpif");
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception ex)
            {
                RegisterFailure(ex);
                LocalLogger.Add("ERROR downloading ExtGeneralFiles.mpif: " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Download component
        /// </summary>
        public async Task<Stream> DownloadComponentMpif(string fileName)
        {
            if (_disable) return null;

            string uri = string.Empty;
            // Later checks override earlier ones. For example "Ext_Data_x" ends up under
            // "ExtDlls/" because the Ext check runs last.
            if (fileName.Contains("DwgBase_"))
                uri = $"DwgBase/{fileName}";
            if (fileName.Contains("Data_"))
                uri = $"Data/{fileName}";
            if (fileName.Contains("Configurator_"))
                uri = $"Configurator/{fileName}";
            // If no pattern matches, uri stays empty and the request goes to the storage root.
            if (fileName.StartsWith("Ext"))
                uri = $"ExtDlls/{fileName}";

            // Unlike the other downloads, the path is built before the availability check, which
            // still runs before any request.
            if (SkipBecauseUnavailable())
                return null;

            try
            {
                LocalLogger.Add("Storage GET: " + uri);
                var response = await HttpClient.GetAsync(GetUri(uri));
                await response.HandleErrorAsync();
                LocalLogger.Add("Storage OK: " + uri);
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception ex)
            {
                RegisterFailure(ex);
                LocalLogger.Add("ERROR downloading component '" + uri + "': " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Download plugin
        /// </summary>
        public async Task<Stream> DownloadPluginMpif(string product, string productVersion, string pluginName, string version)
        {
            if (_disable) return null;
            if (SkipBecauseUnavailable())
                return null;

            try
            {
                // For example product "P", plugin "Q" and version "2" give "Plugins/P/Q/Q_2.mpif";
                // with productVersion "1" they give "Plugins/P/Q/Q_1_2.mpif".
                var uri = string.IsNullOrEmpty(productVersion)
                    ? $"Plugins/{product}/{pluginName}/{pluginName}_{version}.mpif"
                    : $"Plugins/{product}/{pluginName}/{pluginName}_{productVersion}_{version}.mpif";

                LocalLogger.Add("Storage GET: " + uri);
                var response = await HttpClient.GetAsync(GetUri(uri));
                await response.HandleErrorAsync();
                LocalLogger.Add("Storage OK: " + uri);
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception ex)
            {
                RegisterFailure(ex);
                LocalLogger.Add($"ERROR downloading plugin '{pluginName}' {version} ({product}): " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Download localization file
        /// </summary>
        public async Task<string> DownloadLanguageFile(string fileName, CancellationToken token)
        {
            if (_disable) return null;
            if (SkipBecauseUnavailable())
                return null;

            try
            {
                var uri =$"Languages/{fileName}.xml";

                // The using disposes the response after the body has been read into a string,
                // which is possible because text is returned and not a stream.
                using var response = await HttpClient.GetAsync(GetUri(uri), token).ConfigureAwait(false);
                await response.HandleErrorAsync().ConfigureAwait(false);
                return await response.Content.ReadAsStringSafeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Passing the token lets a cancellation by the caller be ignored, while a timeout
                // with no cancellation requested still marks storage unavailable.
                RegisterFailure(ex, token);
                LocalLogger.Add($"ERROR downloading language file '{fileName}': " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Download menu file
        /// </summary>
        public async Task<string> DownloadMenuFile(string product)
        {
            if (_disable)
                return null;
            if (SkipBecauseUnavailable())
                return null;

            try
            {
                // The product name and a fixed suffix containing spaces form the file name.
                var uri = $"Menu/{product} standard menu.xml";

                using var response = await HttpClient.GetAsync(GetUri(uri)).ConfigureAwait(false);
                await response.HandleErrorAsync().ConfigureAwait(false);
                return await response.Content.ReadAsStringSafeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RegisterFailure(ex);
                LocalLogger.Add($"ERROR downloading menu file for '{product}': " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        // Проверяем, не объявлен ли storage временно недоступным
        private static bool SkipBecauseUnavailable()
        {
            if (!IsTemporarilyUnavailable)
                return false;

            // The log line is throttled under one key, so repeated skips while unavailable do not
            // flood the log.
            LocalLogger.AddThrottled("storage:unavailable", "Storage is temporarily unavailable - request skipped");
            return true;
        }

        // Определяет недоступность хранилища: 5xx-ошибки сервера, сетевые ошибки, timeout / cancellation
        private static bool IsUnavailability(Exception exception)
        {
            // Walks the InnerException chain. The first exception of a recognised kind decides the
            // result, and the walk does not look past it.
            for (var current = exception; current != null; current = current.InnerException)
            {
                // Сетевая ошибка или отменённый запрос (таймаут / обрыв соединения)
                if (current is OperationCanceledException
                    || current is HttpRequestException
                    || current is SocketException
                    || current is IOException)
                {
                    // OperationCanceledException also covers TaskCanceledException raised by an
                    // HttpClient timeout.
                    return true;
                }

                // A ClientException decides at once: status 503 counts as unavailability and 404
                // does not.
                if (current is ClientException clientException)
                    return GetStatusCode(clientException) >= 500;

                if (current is WebException webException)
                {
                    // A WebException built with only a message, as HandleErrorAsync throws, has
                    // status UnknownError; every other status is taken as a network error.
                    if (webException.Status != WebExceptionStatus.UnknownError)
                        return true; // Сетевая ошибка

                    // "Error with code: InternalServerError"
                    var text = webException.Message;
                    // The status name is the text after the last space. "Error with code:
                    // InternalServerError" yields InternalServerError, that is 500, so true;
                    // "NotFound" yields 404, so false.
                    var index = text.LastIndexOf(' ');
                    if (Enum.TryParse(text.Substring(index + 1), out HttpStatusCode code))
                        return (int)code >= 500;

                    // A message whose last word is not a status name does not count as
                    // unavailability.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Status code carried by the ClientException, compared against 500 by the caller.
        /// </summary>
        private static int GetStatusCode(ClientException clientException)
        {
            return clientException.HttpStatusCode;
        }

        private static void RegisterFailure(Exception exception, CancellationToken token = default)
        {
            // Отменённый запрос — не признак недоступности: операция прервана.
            if (token.IsCancellationRequested || !IsUnavailability(exception))
                return;

            // Each new qualifying failure moves the deadline to ten minutes from now, so repeated
            // failures keep the storage skipped.
            Interlocked.Exchange(ref _unavailableUntilTicks, (DateTime.UtcNow + UnavailablePeriod).Ticks);
            // Logged only when the deadline is actually set.
            LocalLogger.Add($"Storage marked as unavailable for {UnavailablePeriod.TotalMinutes} min: {exception.GetType().Name}");
        }
    }
}
