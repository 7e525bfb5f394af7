/*
 * Checks how ErrorsLogger sorts the errors it is given into what the user is shown. The logger
 * keeps static state, so the constructor and Dispose clear it, and every test starts and ends
 * empty. A connection failure is kept as NetworkException, an HTML page as HtmlExceptionMessage,
 * and duplicate user errors come out once.
 */
using System;
using System.IO;
using System.Net.Http;
using rensaRen.Web.Models.Exceptions;
using Xunit;

namespace rensaRen.Tests
{
    public class ErrorsLoggerTests : IDisposable
    {
        public ErrorsLoggerTests() => ErrorsLogger.Clear();

        public void Dispose() => ErrorsLogger.Clear();

        [Fact]
        public void ErrorsAreRoutedToWhatTheUserIsShown()
        {
            var connection = new HttpRequestException("send failed");
            const string page = "<html><body>Access denied</body></html>";

            ErrorsLogger.AddException(connection);
            // The page text with the true flag ends up as HtmlExceptionMessage and stays out of
            // the exception text.
            ErrorsLogger.AddException(new ClientException(page, "Forbidden", 403, true));
            ErrorsLogger.AddException(new ClientException("Internal error", "500", 500));
            // 0x80070070 is the Win32 disk-full HResult; like the connection, HTML and 500 errors
            // it is kept out of the text for the user.
            ErrorsLogger.AddException(new IOException("disk full", unchecked((int)0x80070070)));
            ErrorsLogger.AddException(new InvalidOperationException("unpack failed"), "Install. Update item: mpPlugin");
            ErrorsLogger.AddUserError("Plugins were not installed");
            // The same user error added twice appears once in GetUserErrorsMessage.
            ErrorsLogger.AddUserError("Plugins were not installed");

            Assert.Same(connection, ErrorsLogger.NetworkException);
            Assert.Equal(page, ErrorsLogger.HtmlExceptionMessage);
            Assert.Equal("Plugins were not installed", ErrorsLogger.GetUserErrorsMessage());
            var text = ErrorsLogger.GetExceptionsTextForUser();
            Assert.Contains("unpack failed", text);
            Assert.DoesNotContain("send failed", text);
            Assert.DoesNotContain("Access denied", text);
            Assert.DoesNotContain("Internal error", text);
            Assert.DoesNotContain("disk full", text);
        }
    }
}
