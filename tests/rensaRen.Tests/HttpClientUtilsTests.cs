/*
 * Tests the HTTP extension methods: HandleErrorAsync returns on success and otherwise throws,
 * choosing ClientException for an API error model with a message or for an HTML page, and
 * WebException for any other body. GetDataAsync reads a JSON body into DTOs, and
 * ReadAsStringSafeAsync reads a body whose charset name is invalid. Every response is built by the
 * Response helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using rensaRen.Enums;
using rensaRen.Web;
using rensaRen.Web.Dto;
using rensaRen.Web.Models.Exceptions;
using Xunit;

namespace rensaRen.Tests
{
    public class HttpClientUtilsTests
    {
        /// <summary>
        /// Builds a response as if returned for a GET, with a UTF-8 body of the given media type,
        /// JSON by default.
        /// </summary>
        private static HttpResponseMessage Response(HttpStatusCode status, string body, string mediaType = "application/json") =>
            new HttpResponseMessage(status)
            {
                Content = new StringContent(body, Encoding.UTF8, mediaType),
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/components/components")
            };

        [Fact]
        public async Task ComponentListWithUnknownTypesIsRead()
        {
            // ComponentType comes as a name in other case, an undefined number (99) and an unknown
            // name; the last two read as Unknown instead of failing.
            var response = Response(
                HttpStatusCode.OK,
                "[{\"ComponentType\":\"dwgBase\",\"Version\":\"1.2.3.4\"}," +
                "{\"ComponentType\":99,\"Version\":\"1.0\"},{\"ComponentType\":\"Future\",\"Version\":\"1.0\"}]");

            // A 200 response passes HandleErrorAsync without an exception.
            await response.HandleErrorAsync();
            var components = await response.GetDataAsync<List<ComponentDto>>();

            Assert.Equal(
                new[] { ComponentType.DwgBase, ComponentType.Unknown, ComponentType.Unknown },
                components.Select(c => c.ComponentType).ToArray());
            Assert.Equal(new Version(1, 2, 3, 4), components[0].Version);
        }

        [Fact]
        public async Task BodyWithUnknownCharsetIsReadAsUtf8()
        {
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes("Привет"));
            // TryAddWithoutValidation lets the invalid charset name into the header; the standard
            // ReadAsStringAsync rejects such a charset, while this read falls back to UTF-8.
            content.Headers.TryAddWithoutValidation("Content-Type", "text/plain; charset=utf-9");

            Assert.Equal("Привет", await content.ReadAsStringSafeAsync());
        }

        [Fact]
        public async Task ApiErrorModelBecomesClientException()
        {
            var response = Response(
                HttpStatusCode.NotFound,
                "{\"Error\":{\"Code\":\"E1\",\"Message\":\"Item not found\"},\"StatusCode\":404}");

            // Error.Message becomes the exception message, and the status is kept both as the
            // string "404" and as the number 404.
            var exception = await Assert.ThrowsAsync<ClientException>(() => response.HandleErrorAsync());

            Assert.Equal("Item not found", exception.Message);
            Assert.Equal("404", exception.StatusCode);
            Assert.Equal(404, exception.HttpStatusCode);
        }

        [Fact]
        public async Task HtmlErrorPageBecomesClientExceptionWithThePage()
        {
            // The page starts with a line break and comes as text/plain, so it is recognized by
            // its content; the message keeps it exactly, leading CRLF included.
            const string page = "\r\n<!DOCTYPE html><html><body>Bad gateway</body></html>";
            var response = Response(HttpStatusCode.BadGateway, page, "text/plain");

            var exception = await Assert.ThrowsAsync<ClientException>(() => response.HandleErrorAsync());

            Assert.Equal(page, exception.Message);
            Assert.Equal(502, exception.HttpStatusCode);
            Assert.Equal(NetworkProblemKind.HtmlResponse, NetworkErrorUtils.GetProblemKind(exception));
        }

        [Fact]
        public async Task OtherErrorBodiesBecomeWebException()
        {
            var plain = Response(HttpStatusCode.InternalServerError, "oops", "text/plain");
            // A JSON error model without Error.Message does not give a ClientException.
            var jsonWithoutMessage = Response(HttpStatusCode.ServiceUnavailable, "{\"Error\":{\"Code\":\"E2\"},\"StatusCode\":503}");

            var first = await Assert.ThrowsAsync<WebException>(() => plain.HandleErrorAsync());
            await Assert.ThrowsAsync<WebException>(() => jsonWithoutMessage.HandleErrorAsync());

            // The message joins "Error with code: " with the status name, so 500 gives
            // InternalServerError.
            Assert.Equal("Error with code: InternalServerError", first.Message);
        }
    }
}
