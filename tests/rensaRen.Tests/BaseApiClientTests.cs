/*
 * Tests BaseApiClient's ping and its retry helper on a loopback address. Ping is sent first to a
 * port where nothing listens, where it returns 400 and keeps a network problem in
 * LastPingException, and then to an HttpListener opened on the same URL, where it returns 200 and
 * clears that exception. The retry test counts calls, showing that HttpRequestException is tried
 * up to three times while ClientException comes out on the first call. The base class clears the
 * registry roots around each test.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using rensaRen.Web;
using rensaRen.Web.Models.Exceptions;
using Xunit;

namespace rensaRen.Tests
{
    public class BaseApiClientTests : RegistryIsolation
    {
        private sealed class LocalClient : BaseApiClient
        {
            public LocalClient(string url)
                : base(url, 3)
            {
            }

            /// <summary>
            /// Makes the protected RetryRequest callable from the tests, with three as the number
            /// of calls made before the last failure is thrown.
            /// </summary>
            public static Task<T> Retry<T>(Func<Task<T>> func) => RetryRequest(func, 3, 1);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read and released again, so the first
        /// ping finds nothing listening there.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task PingReportsTheServerStatusOrTheConnectionFailure()
        {
            var url = $"http://127.0.0.1:{FreePort()}/api/";
            using (var client = new LocalClient(url))
            {
                // With no server, Ping returns 400 instead of throwing and keeps the failure for
                // the caller.
                Assert.Equal(400, await client.Ping());
                Assert.True(NetworkErrorUtils.IsNetworkProblem(client.LastPingException));

                var server = new HttpListener();
                server.Prefixes.Add(url);
                server.Start();
                try
                {
                    // Answers exactly one request with an empty response, whose default status is
                    // 200; awaiting it afterwards brings out any failure of the listener task.
                    var answer = server.GetContextAsync().ContinueWith(t => t.Result.Response.Close());
                    Assert.Equal(200, await client.Ping());
                    // A successful ping resets the exception left by the failed one.
                    Assert.Null(client.LastPingException);
                    await answer;
                }
                finally
                {
                    server.Close();
                }
            }
        }

        [Fact]
        public async Task OnlyFailedRequestsAreRetried()
        {
            var calls = 0;
            // ++calls gives 1 and 2 on the first two calls, which throw, and 3 on the third, which
            // returns it, so two failures are retried and the third result comes back.
            Assert.Equal(3, await LocalClient.Retry(() => ++calls < 3 ? throw new HttpRequestException("reset") : Task.FromResult(calls)));

            calls = 0;
            await Assert.ThrowsAsync<HttpRequestException>(() => LocalClient.Retry<int>(() => { calls++; throw new HttpRequestException("down"); }));
            Assert.Equal(3, calls);

            calls = 0;
            // A ClientException is a reply from the server, so it passes out on the first call
            // with no retry.
            await Assert.ThrowsAsync<ClientException>(() => LocalClient.Retry<int>(() => { calls++; throw new ClientException("Item not found", "404", 404); }));
            Assert.Equal(1, calls);
        }
    }
}
