/*
 * Shared base for the API clients. Each instance owns one HttpClient built on a handler that has
 * the proxy applied, with a timeout. The base address is stored with a trailing slash so GetUri
 * can join relative paths by plain concatenation. The constructor also sets process-wide
 * ServicePointManager values: TLS 1.2, the certificate callback and a minimum connection limit.
 * Every new client sets these again for all requests in the process. Subclasses send requests
 * through HttpClient and can wrap them in RetryRequest; Ping reports reachability without
 * throwing.
 */
namespace rensaRen.Web
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;

    /// <summary>
    /// Базовый API клиент
    /// </summary>
    public abstract class BaseApiClient : IDisposable
    {
        /// <summary>
        /// Always ends with "/" once the constructor has finished.
        /// </summary>
        private readonly string _baseAddress;

        /// <summary>
        /// Базовый API клиент
        /// </summary>
        protected BaseApiClient(string url, int timeout)
        {
            var httpClientHandler = new HttpClientHandler();
            // The proxy is configured on the handler before HttpClient takes it, because handler
            // settings cannot be changed after the first request.
            Proxy.SetProxy(httpClientHandler);

            if (!url.EndsWith("/"))
                url += "/";
            _baseAddress = url;

            // Passing true means disposing the HttpClient also disposes the handler.
            HttpClient = new HttpClient(httpClientHandler, true) { Timeout = TimeSpan.FromSeconds(timeout) };

            // This assignment replaces any other enabled protocol flags for the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Accepts a server certificate only when there are no SSL policy errors at all.
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
            // Для уменьшения количества неудачных запросов из-за TaskCanceledException
            if (ServicePointManager.DefaultConnectionLimit < 16)
                ServicePointManager.DefaultConnectionLimit = 16;
        }

        /// <summary>
        /// http client factory
        /// </summary>
        internal HttpClient HttpClient { get; }

        public void Dispose()
        {
            // Disposes the handler too, because the client was created with disposeHandler set to
            // true.
            HttpClient?.Dispose();
        }

        /// <summary>
        /// Info about last ping exception (API)
        /// </summary>
        public Exception LastPingException { get; private set; }

        /// <summary>
        /// Ping connection to API
        /// </summary>
        /// <returns></returns>
        public async Task<int> Ping()
        {
            // Cleared first so that a successful ping after a failed one leaves no stale
            // exception.
            LastPingException = null;
            try
            {
                // Requests the base address and returns whatever status comes back, including 4xx
                // and 5xx, because HandleErrorAsync is not called here.
                var response = await HttpClient.GetAsync(GetUri(string.Empty));
                return (int)response.StatusCode;
            }
            catch (Exception e)
            {
                LocalLogger.Add("Ping failed: " + e.GetType().Name + ": " + e.Message);
                LastPingException = e;
            }

            // Reached only after an exception. The result equals a real 400, so callers need
            // LastPingException to tell the two apart.
            return (int)HttpStatusCode.BadRequest;
        }

        /// <summary>
        /// Retry failed request while HttpRequestException
        /// </summary>
        /// <typeparam name="T"></typeparam>
        protected static async Task<T> RetryRequest<T>(Func<Task<T>> func, int retryCount = 3, int retryTimeout = 1000)
        {
            // With the defaults there are at most 3 attempts and a 1000 ms wait after every failed
            // one, the last included. A request that fails every time therefore costs about 3 s
            // plus request time. Any other exception type propagates at once without a retry.
            var tryCount = 0;
            Exception lastException = null;
            while (tryCount < retryCount)
            {
                tryCount++;
                try
                {
                    return await func.Invoke();
                }
                catch (HttpRequestException e)
                {
                    LocalLogger.Add(
                        $"HTTP request failed (attempt {tryCount}/{retryCount}), will retry: {e.Message}");
                    lastException = e;
                    await Task.Delay(retryTimeout);
                }
            }

            if (lastException != null)
            {
                LocalLogger.Add($"HTTP request failed after {retryCount} attempts: {lastException.Message}");
                // The last captured HttpRequestException is what the caller receives.
                throw lastException;
            }

            // Never expected: the loop is skipped only when retryCount <= 0
            LocalLogger.Add($"HTTP request failed after {retryCount} attempts (no captured exception)");
            throw new HttpRequestException("Can't get request after retrying");
        }

        /// <summary>
        /// No separator is added, so a path starting with "/" produces a double slash.
        /// </summary>
        protected Uri GetUri(string url) => new Uri(_baseAddress + url);

        private static bool RemoteCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error, such as a name mismatch or an untrusted chain, makes the
            // connection fail.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
