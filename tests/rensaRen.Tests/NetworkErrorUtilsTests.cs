/*
 * Tests that NetworkErrorUtils finds a connection failure anywhere in a nested exception,
 * including past a non-matching inner exception of an AggregateException. Replies from a server,
 * such as a protocol error, an API ClientException or an HTML text, are not network problems,
 * though an HTML message is still classed as HtmlResponse.
 */
using System;
using System.Net;
using System.Net.Http;
using rensaRen.Web;
using rensaRen.Web.Models.Exceptions;
using Xunit;

namespace rensaRen.Tests
{
    public class NetworkErrorUtilsTests
    {
        [Fact]
        public void ConnectionErrorIsFoundInsideTheExceptionChain()
        {
            var cause = new WebException("refused", WebExceptionStatus.ConnectFailure);
            var exception = new AggregateException(
                new InvalidOperationException("first"),
                new Exception("wrapper", cause));

            // The first inner exception does not match, so the search goes on to the second and
            // into its inner exception; matched is the WebException itself, not its wrapper.
            Assert.True(NetworkErrorUtils.TryFind(exception, out var kind, out var matched));
            Assert.Equal(NetworkProblemKind.Connection, kind);
            Assert.Same(cause, matched);
        }

        [Fact]
        public void ServerRepliesAreNotConnectionProblems()
        {
            // ProtocolError means the server did answer.
            var protocolError = new WebException("Error with code: NotFound", null, WebExceptionStatus.ProtocolError, null);
            var apiError = new ClientException("Item not found", "404", 404);
            var htmlInOtherException = new InvalidOperationException("<html><body>page</body></html>");

            Assert.False(NetworkErrorUtils.IsNetworkProblem(protocolError));
            Assert.False(NetworkErrorUtils.IsNetworkProblem(apiError));
            // An HTML message in any exception type is classed HtmlResponse but still is not a
            // network problem.
            Assert.False(NetworkErrorUtils.IsNetworkProblem(htmlInOtherException));
            Assert.Equal(NetworkProblemKind.HtmlResponse, NetworkErrorUtils.GetProblemKind(new Exception("<html></html>")));
        }
    }
}
