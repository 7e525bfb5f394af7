/*
 * Checks that the update server can be reached by pinging it repeatedly, each time with a
 * short-lived client, and reports whether it succeeded together with the last error.
 */
namespace rensaRen.Web
{
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using Models.Exceptions;

    /// <summary>
    /// Web utilities
    /// </summary>
    public static class WebUtils
    {
        /// <summary>
        /// Checking the connection to the file update server
        /// </summary>
        /// <param name="tryCount">Maximum number of attempts</param>
        /// <param name="sleep">Sleep time between checks</param>
        public static async Task<Tuple<bool, Exception>> HasAllConnectionAsync(int tryCount, int sleep = 2000)
        {
            // Both arguments are checked before any request is made; sleep must be at least 1
            // millisecond.
            if (tryCount < 1)
                throw new ArgumentOutOfRangeException(nameof(tryCount), "The argument \"tryCount\" value must have a value of at least 1");

            if (sleep < 1)
                throw new ArgumentOutOfRangeException(nameof(sleep), "Аргумент \"sleep\" меньше –1");

            var count = 0;
            var result = false;
            Exception exception = null;
            while (count < tryCount)
            {
                count++;
                try
                {
                    // Cleared at the start of each attempt, so a success always returns (true,
                    // null).
                    exception = null;
                    await CheckConnectionForServiceAsync();
                    result = true;
                    break;
                }
                catch (Exception e)
                {
                    LocalLogger.Add($"Connection check attempt {count}/{tryCount} failed: {e.Message}");
                    exception = e;
                    // The pause also follows the final failed attempt. With tryCount 3 and sleep
                    // 2000, a check that fails every time waits 6 seconds in total besides the
                    // requests, then returns (false, last exception).
                    await Task.Delay(sleep);
                }
            }

            return new Tuple<bool, Exception>(result, exception);
        }

        private static async Task CheckConnectionForServiceAsync()
        {
            // A new client with a 3 second timeout is created and disposed for every attempt.
            using (var apiClient = await UpdateApiClient.CreateClientAsync(3))
            {
                var statusCode = await apiClient.Ping();
                // Status codes of 400 and above count as failure. The client's LastPingException
                // becomes the inner exception.
                if (statusCode >= (int)HttpStatusCode.BadRequest)
                    throw new ServiceConnectionException(
                        $"Web services not pinged. Status code: {statusCode}",
                        apiClient.LastPingException);
            }
        }
    }
}
