/*
 * Tests MimeBuilder.Build, which turns a MailMessage into MIME text. Splitting the text on its
 * boundary gives the headers, the body part, the attachment part and the closing marker; the body
 * and the attachment are base64 and decode back to the exact bytes, Cyrillic text included. A
 * second test checks that a display name with a comma is quoted in the From header.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class MimeBuilderTests
    {
        [Fact]
        public void ErrorReportKeepsItsTextAndLogAttachment()
        {
            var log = Encoding.UTF8.GetBytes("[2024-01-01] Ошибка распаковки");
            var address = new MailAddress("reports@example.test");
            using (var message = new MailMessage(new MailAddress(address.Address, "AutoUpdater error report"), address))
            {
                message.Subject = "AutoUpdater error report";
                message.Body = "Версия: 1.0\r\nSystem.Exception: сбой";
                message.Attachments.Add(new Attachment(new MemoryStream(log), "x_AutoUpdater_General.log"));

                var mime = MimeBuilder.Build(message);

                // The boundary is read from the first boundary="..." parameter in the headers.
                var boundary = mime.Split(new[] { "boundary=\"" }, StringSplitOptions.None)[1].Split('"')[0];
                var parts = mime.Split(new[] { "--" + boundary }, StringSplitOptions.None);
                // Four pieces mean headers, one body part, one attachment and the closing "--",
                // with nothing after the final delimiter.
                Assert.Equal(4, parts.Length);
                Assert.Equal("--", parts[3]);
                Assert.Contains("Subject: AutoUpdater error report\r\n", parts[0]);
                // The body comes back byte for byte through UTF-8 and base64.
                Assert.Equal(message.Body, Encoding.UTF8.GetString(Decode(parts[1])));
                Assert.Contains("filename=\"x_AutoUpdater_General.log\"", parts[2]);
                Assert.Equal(log, Decode(parts[2]));
            }
        }

        [Fact]
        public void AsciiDisplayNameIsQuotedSoItsCommaDoesNotSplitTheAddress()
        {
            var to = new MailAddress("reports@example.test");
            using (var message = new MailMessage(new MailAddress("user@example.test", "Last, First"), to))
            {
                // Unquoted, the comma would read as a separator between two addresses.
                Assert.StartsWith("From: \"Last, First\" <user@example.test>\r\n", MimeBuilder.Build(message));
            }
        }

        /// <summary>
        /// Skips the part's headers up to the blank line and decodes the rest;
        /// Convert.FromBase64String ignores the whitespace between base64 lines.
        /// </summary>
        private static byte[] Decode(string part) =>
            Convert.FromBase64String(part.Substring(part.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4).Trim());
    }
}
