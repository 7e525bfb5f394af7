/*
 * Calls a fixed web API for an environment name, email settings, news for a given date and user
 * info, and posts usage statistics. It uses the HttpClient and GetUri from BaseApiClient. Each
 * call builds a relative URI and sends a GET or POST. HandleErrorAsync then throws on any status
 * of 400 or above, and the body is read as text or deserialized from JSON. Only the email settings
 * and news calls go through RetryRequest, so only they retry on HttpRequestException; the others
 * fail at the first error. Instances come only from CreateClientAsync, because the constructor is
 * private.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using rensaRen.Web.Dto;

namespace rensaRen.Web
{
    using System.Collections.Generic;

    /// <inheritdoc />
    /// <summary>
    /// Api client
    /// </summary>
    public class ApiClient : BaseApiClient
    {
        /// <summary>
        /// Route prefixes are joined in front of the action path, so the user info call requests
        /// "userinfo/GetInfoIncognito/{id}" under the base address.
        /// </summary>
        private const string LanleTroPlatformRoute = "lanletroplatform";
        private const string UserInfoRoute = "userinfo";
        private const string StatisticRoute = "statistic";

        /// <summary>
        /// BaseApiClient adds a trailing slash if one is missing, so relative paths here must not
        /// start with "/".
        /// </summary>
        private const string Url = "https://api.vendor.example/";

        /// <summary>
        /// The timeout is in seconds and is passed to HttpClient.Timeout by the base constructor.
        /// </summary>
        private ApiClient(string url, int timeout = 60)
            : base(url, timeout)
        {
        }

        /// <summary>
        /// Create async
        /// </summary>
        /// <returns></returns>
        public static async Task<ApiClient> CreateClientAsync()
        {
            // The one-millisecond delay only gives the method something to await; the client
            // itself is built synchronously.
            await Task.Delay(1);
            return new ApiClient(Url);
        }

        /// <summary>
        /// Get env async
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetEnvNameAsync()
        {
            // There is no retry here, so a single network failure or error status reaches the
            // caller as an exception.
            var response = await HttpClient.GetAsync(GetUri("home/envname")).ConfigureAwait(false);
            await response.HandleErrorAsync().ConfigureAwait(false);
            // The raw body text is returned as the environment name, even when the server declares
            // a charset .NET does not recognize.
            return await response.Content.ReadAsStringSafeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Get email settings
        /// </summary>
        /// <returns></returns>
        public async Task<EmailSettingsDto> GetEmailSettings()
        {
            // Up to three attempts are made one second apart; only HttpRequestException leads to
            // another attempt.
            return await RetryRequest(async () =>
            {
                var response = await HttpClient.GetAsync(GetUri("home/emailSettingsForUpdater")).ConfigureAwait(false);
                await response.HandleErrorAsync().ConfigureAwait(false);
                return await response.GetDataAsync<EmailSettingsDto>().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Get News
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<List<NewsItemDto>> GetNewsAsync(DateTime date)
        {
            return await RetryRequest(async () =>
            {
                // The date is formatted day.month.year with invariant digits. ToQueryString
                // prefixes a "?", so the result is appended directly after "news".
                var query = new { newsDate = date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) }.ToQueryString();
                var response = await HttpClient.GetAsync(GetUri($"{LanleTroPlatformRoute}/news{query}")).ConfigureAwait(false);
                await response.HandleErrorAsync().ConfigureAwait(false);
                return await response.GetDataAsync<List<NewsItemDto>>().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Get user info by LanleTro Id
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<UserInfoResponseDto> GetUserInfoAsync(int userId)
        {
            // This call has no retry and no ConfigureAwait, so its continuations run on the
            // caller's context.
            var response = await HttpClient.GetAsync(GetUri($"{UserInfoRoute}/GetInfoIncognito/{userId}"));
            await response.HandleErrorAsync();
            return await response.GetDataAsync<UserInfoResponseDto>();
        }

        /// <summary>
        /// Adding usage statistics
        /// </summary>
        public async Task AddStatistic(StatisticItemDto statisticItemDto)
        {
            // The DTO is serialized to JSON as UTF-8 with content type application/json.
            var content = statisticItemDto.ToStringContent();
            var result = await HttpClient.PostAsync(GetUri($"{StatisticRoute}/addStatistic"), content);
            // On success the response body is not read; only the status is checked.
            await result.HandleErrorAsync();
        }
    }
}
