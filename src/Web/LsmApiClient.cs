/*
 * Client for the license-server API. Its one call sends server and user details as a query string
 * and deserializes a LicenseServerStatus from the JSON reply. The request is wrapped in
 * RetryRequest, so HttpRequestException is retried up to three times one second apart. Instances
 * come only from CreateClient, with a 60-second timeout.
 */
namespace rensaRen.Web
{
    using System.Threading.Tasks;
    using Dto;

    /// <inheritdoc />
    /// <summary>
    /// Api client for Lsm
    /// </summary>
    public class LsmApiClient : BaseApiClient
    {
        private const string LicenseServerRoute = "licenseserver";

        /// <summary>
        /// Api base url
        /// </summary>
        private const string Url = "https://api-lsm.vendor.example/";

        /// <summary>
        /// Private, so CreateClient is the only way to build an instance.
        /// </summary>
        private LsmApiClient(string url, int timeout = 60)
            : base(url, timeout)
        {
        }

        /// <summary>
        /// Create
        /// </summary>
        /// <returns></returns>
        public static LsmApiClient CreateClient()
        {
            return new LsmApiClient(Url);
        }

        /// <summary>
        /// Get valid license server info async
        /// </summary>
        internal async Task<LicenseServerStatus> GetLicenseServerStatus(
            string serverGuid,
            string userEmail,
            string userProduct,
            string userIp,
            string userUserName)
        {
            return await RetryRequest<LicenseServerStatus>(async () =>
            {
                // Property names of this anonymous object become query keys. A null value is sent
                // as an empty "key=" rather than being left out.
                var q = new
                {
                    serverGuid,
                    userEmail,
                    userProduct,
                    userIp,
                    userUserName
                };
                // ToQueryString starts with "?" and escapes each key and value with
                // Uri.EscapeDataString, so the result is appended straight after the action name.
                var requestUri = $"{LicenseServerRoute}/GetLicenseServerStatus2{q.ToQueryString()}";
                var response = await HttpClient.GetAsync(GetUri(requestUri));
                await response.HandleErrorAsync();
                // A null JSON body deserializes to null rather than a new LicenseServerStatus.
                return await response.GetDataAsync<LicenseServerStatus>();
            });
        }
    }
}
