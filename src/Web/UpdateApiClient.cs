/*
 * Wraps GET calls to the update server in typed methods: the list queries return deserialized
 * lists or a Version, and the download methods return a stream or XML text. Instances are created
 * only through CreateClientAsync, which passes the fixed base address and the timeout to
 * BaseApiClient. Each query and the two binary downloads run inside RetryRequest. Every attempt
 * sends the request, lets HttpClientUtils.HandleErrorAsync reject error responses, and then reads
 * the body. The download methods catch every exception, log it and return null, while the list and
 * version queries let failures reach the caller.
 */
namespace rensaRen.Web
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Dto;
    using Models.Exceptions;

    /// <summary>
    /// Client for work with file update server
    /// </summary>
    public class UpdateApiClient : BaseApiClient
    {
        /// <summary>
        /// Route prefixes joined to the base address. ComponentsRoute serves the components,
        /// functions and general version endpoints, each with its own suffix.
        /// </summary>
        private const string ExtGeneralDataRoute = "extgeneraldata";
        private const string ComponentsRoute = "components";
        private const string InstallationFilesRoute = "installationfiles";
        private const string LanguagesRoute = "languages";
        private const string MenuRoute = "menu";
        /// <summary>
        /// Base address for every instance, since CreateClientAsync always passes this value to the
        /// private constructor.
        /// </summary>
        private const string Url = "https://update.product.example/";

        /// <summary>
        /// Private, so all construction goes through CreateClientAsync; the timeout is handed to
        /// BaseApiClient unchanged.
        /// </summary>
        private UpdateApiClient(string url, int timeout = 60)
            : base(url, timeout)
        {
        }

        /// <summary>
        /// Creates client instance
        /// </summary>
        /// <param name="timeout">Timeout in seconds</param>
        /// <returns></returns>
        public static async Task<UpdateApiClient> CreateClientAsync(int timeout = 60)
        {
            // The delay only makes the method asynchronous; the client itself is then created
            // synchronously.
            await Task.Delay(1);
            return new UpdateApiClient(Url, timeout);
        }

        /// <summary>
        /// Trying to get all components from server
        /// </summary>
        public async Task<List<ComponentDto>> GetAllComponents()
        {
            LocalLogger.Add("Requesting all components from update server");
            // Reading and filtering the body happen inside the retried lambda, so an exception
            // while deserializing is handled by RetryRequest the same way as a failed request.
            // Entries whose ComponentType is Unknown are dropped, so callers see only recognized
            // component types. An empty server list yields an empty list.
            return await RetryRequest(
                async () =>
                {
                    var response = await HttpClient.GetAsync(GetUri($"{ComponentsRoute}/components"));
                    await HttpClientUtils.HandleErrorAsync(response);
                    return (await HttpClientUtils.GetDataAsync<List<ComponentDto>>(response))
                       .Where(c => c.ComponentType != Enums.ComponentType.Unknown).ToList();
                },
                3,
                1000);
        }

        /// <summary>
        /// Trying to get all functions from server
        /// </summary>
        public async Task<List<PluginDto>> GetAllFunctions()
        {
            LocalLogger.Add("Requesting all functions from update server");
            // Same pattern as GetAllComponents but with no filtering: every plugin the server
            // returns is passed through, including unpublished ones.
            return await RetryRequest(
                async () =>
                {
                    var response =
                        await HttpClient.GetAsync(GetUri($"{ComponentsRoute}/functions"));
                    await HttpClientUtils.HandleErrorAsync(response);
                    return await HttpClientUtils.GetDataAsync<List<PluginDto>>(response);
                },
                3, 1000);
        }

        /// <summary>
        /// Trying to get file infos for ExtGeneralFiles from server
        /// </summary>
        public async Task<List<RemoteFileInfoDto>> GetExtGeneralFileInfos()
        {
            LocalLogger.Add("Requesting ExtGeneralFiles file infos from update server");
            // Only file metadata is read here; DownloadExtGeneralFile fetches content from the
            // same route.
            return await RetryRequest(
                async () =>
                {
                    HttpResponseMessage response =
                        await HttpClient.GetAsync(GetUri($"{ExtGeneralDataRoute}/fileinfos"));
                    await HttpClientUtils.HandleErrorAsync(response);
                    return await HttpClientUtils.GetDataAsync<List<RemoteFileInfoDto>>(response);
                },
                3, 1000);
        }

        /// <summary>
        /// Trying to get actual general version from server
        /// </summary>
        public async Task<Version> GetGeneralVersion()
        {
            LocalLogger.Add("Requesting general version from update server");
            return await RetryRequest(
                async () =>
                {
                    var response =
                        await HttpClient.GetAsync(GetUri($"{ComponentsRoute}/generalversion"));
                    await HttpClientUtils.HandleErrorAsync(response);
                    // The body is read as text and its quotation marks are removed, because the
                    // version arrives as a JSON string: a quoted 2.1.0 becomes 2.1.0 and parses to
                    // Version 2.1.0. An unparsable body makes the lambda return null instead of
                    // throwing, so callers must check for null.
                    return Version.TryParse((await HttpClientUtils.ReadAsStringSafeAsync(response.Content))
                        .Replace("\"", string.Empty), out var version)
                        ? version
                        : null;
                },
                3, 1000);
        }

        /// <summary>
        /// Download mpif-file from server
        /// </summary>
        /// <param name="fileName">File name without "mpif"</param>
        /// <returns></returns>
        public async Task<Stream> DownloadInstallationFile(string fileName)
        {
            // Any exception, including the one RetryRequest ends with after its attempts, is
            // logged and turned into a null result. Callers can detect failure only by checking
            // for null.
            try
            {
                LocalLogger.Add($"Server GET: {InstallationFilesRoute}/mpif {fileName}");
                var result = await RetryRequest(
                    async () =>
                    {
                        // fileName is sent in the query string built by
                        // HttpClientUtils.ToQueryString rather than in the path.
                        var query = new {  fileName };
                        var response =
                            await HttpClient.GetAsync(GetUri($"{InstallationFilesRoute}/mpif{HttpClientUtils.ToQueryString(query)}"));
                        await HttpClientUtils.HandleErrorAsync(response);
                        // The caller receives the content stream and is responsible for reading
                        // and disposing it.
                        return await response.Content.ReadAsStreamAsync();
                    },
                    3, 1000);
                LocalLogger.Add($"Server OK: {fileName}");
                return result;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR downloading '{fileName}' from server: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Download file from ExtGeneralData folder
        /// </summary>
        /// <param name="fileName">File name without extension (any from {".exe",".dll.mpe",".mpe",".dll"})</param>
        /// <returns>File stream</returns>
        public async Task<Stream> DownloadExtGeneralFile(string fileName)
        {
            // Same flow as DownloadInstallationFile, but against the ExtGeneralData download
            // route; failures are logged with that route's name and return null.
            try
            {
                LocalLogger.Add($"Server GET: {ExtGeneralDataRoute}/download {fileName}");
                var result = await RetryRequest(
                    async () =>
                    {
                        var query = new { fileName };
                        var response = await HttpClient.GetAsync(
                            GetUri($"{ExtGeneralDataRoute}/download{HttpClientUtils.ToQueryString(query)}"));
                        await HttpClientUtils.HandleErrorAsync(response);
                        return await response.Content.ReadAsStreamAsync();
                    },
                    3, 1000);
                LocalLogger.Add($"Server OK: {fileName}");
                return result;
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR downloading ExtGeneralData '{fileName}' from server: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Download xml localization file from server
        /// </summary>
        /// <param name="fileName">File name without extension</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Xml text</returns>
        public async Task<string> DownloadLanguageFile(string fileName, CancellationToken token)
        {
            // Not need to retry - this is last step in download chain
            try
            {
                // Not retried, and the only method that takes a CancellationToken. A cancelled
                // request raises an exception that is caught below, so cancellation also ends in
                // null. ConfigureAwait(false) lets the continuations run without returning to the
                // caller's synchronization context.
                using var response = await HttpClient.GetAsync(
                        GetUri($"{LanguagesRoute}/{fileName}.xml"),
                        token)
                    .ConfigureAwait(false);
                await HttpClientUtils.HandleErrorAsync(response).ConfigureAwait(false);
                return await HttpClientUtils.ReadAsStringSafeAsync(response.Content).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR downloading language file '{fileName}' from server: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Download menu xml from server
        /// </summary>
        /// <returns>Xml text</returns>
        public async Task<string> DownloadMenuFile(string product)
        {
            // Works like DownloadLanguageFile but has no cancellation. product goes directly into
            // the path, not into a query string.
            try
            {
                using var response = await HttpClient.GetAsync(
                        GetUri($"{MenuRoute}/{product}"))
                    .ConfigureAwait(false);
                await HttpClientUtils.HandleErrorAsync(response).ConfigureAwait(false);
                return await HttpClientUtils.ReadAsStringSafeAsync(response.Content).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LocalLogger.Add($"ERROR downloading menu file for '{product}' from server: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }
    }
}
