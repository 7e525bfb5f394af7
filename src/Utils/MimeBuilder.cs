/*
 * Turns a MailMessage into the raw text of a MIME message for direct SMTP sending. Build writes
 * the headers, then either a single base64 UTF-8 body or a multipart/mixed body. In the multipart
 * form the first part is the text and the following parts are base64 attachments, all separated by
 * one random boundary. Non-ASCII header text goes through EncodeHeaderValue as RFC 2047 encoded
 * words, and the finished text is dot-stuffed before it is returned.
 */
namespace rensaRen.Utils
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using System.Text;

    /// <summary>
    /// Сборка MIME-письма для отправки через прямой SMTP-клиент
    /// </summary>
    internal static class MimeBuilder
    {
        /// <summary>
        /// Line terminator used for every header line and around MIME parts, as the mail format
        /// requires.
        /// </summary>
        private const string Crlf = "\r\n";

        /// <summary>
        /// Формирование MIME-письма из сообщения
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <returns>Готовое MIME-письмо</returns>
        public static string Build(MailMessage message)
        {
            var sb = new StringBuilder();

            // The boundary contains "_", which base64 output never produces, so it cannot collide
            // with any encoded part.
            var boundary = "=_Part_" + Guid.NewGuid().ToString("N");

            var hasAttachments = message.Attachments.Count > 0;

            AppendHeader(sb, "From", FormatAddress(message.From));
            AppendHeader(sb, "To", string.Join(", ", message.To.Select(FormatAddress)));
            if (message.CC.Count > 0)
                AppendHeader(sb, "Cc", string.Join(", ", message.CC.Select(FormatAddress)));

            // A null subject becomes an empty header, and non-ASCII subjects are encoded.
            AppendHeader(sb, "Subject", EncodeHeaderValue(message.Subject ?? string.Empty));
            AppendHeader(sb, "Date", FormatDate(DateTimeOffset.Now));
            // The Message-ID uses a fresh GUID at the sender's host, or at localhost when no host
            // is available.
            AppendHeader(sb, "Message-ID", $"<{Guid.NewGuid():N}@{GetDomain(message.From)}>");
            AppendHeader(sb, "MIME-Version", "1.0");

            var mediaType = message.IsBodyHtml ? "text/html" : "text/plain";
            // The body is always base64 of its UTF-8 bytes, broken into 76-character lines, so no
            // raw 8-bit text is written.
            var bodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(message.Body ?? string.Empty),
                Base64FormattingOptions.InsertLineBreaks);

            if (!hasAttachments)
            {
                AppendHeader(sb, "Content-Type", mediaType + "; charset=utf-8");
                AppendHeader(sb, "Content-Transfer-Encoding", "base64");
                sb.Append(Crlf);
                sb.Append(bodyBase64);
            }
            else
            {
                AppendHeader(sb, "Content-Type", "multipart/mixed; boundary=\"" + boundary + "\"");
                // The blank line ends the top-level headers. Nothing is written before the first
                // boundary.
                sb.Append(Crlf);

                sb.Append("--").Append(boundary).Append(Crlf);
                AppendHeader(sb, "Content-Type", mediaType + "; charset=utf-8");
                AppendHeader(sb, "Content-Transfer-Encoding", "base64");
                sb.Append(Crlf);
                sb.Append(bodyBase64).Append(Crlf);

                foreach (var attachment in message.Attachments)
                {
                    sb.Append("--").Append(boundary).Append(Crlf);
                    AppendAttachment(sb, attachment);
                }

                // The closing delimiter is the boundary followed by "--", written after the last
                // attachment.
                sb.Append("--").Append(boundary).Append("--");
            }

            var result = sb.ToString();

            // Точечная подстановка: ведущая точка строки в «сыром» SMTP-потоке трактуется сервером
            // как конец данных, поэтому такие точки удваиваются
            if (result.StartsWith(".", StringComparison.Ordinal))
                result = "." + result;
            // Every "." that starts a line after a CRLF becomes "..". The very first line has no
            // preceding CRLF, so it is handled separately just above.
            return result.Replace("\r\n.", "\r\n..");
        }

        /// <summary>
        /// Writes one attachment part: headers, a blank line, then the whole stream content in
        /// base64 followed by a CRLF.
        /// </summary>
        private static void AppendAttachment(StringBuilder sb, Attachment attachment)
        {
            // A missing name falls back to "attachment", and a missing content type falls back to
            // application/octet-stream.
            var name = attachment.Name ?? "attachment";
            var mediaType = attachment.ContentType?.MediaType ?? "application/octet-stream";
            var encodedName = EncodeHeaderValue(name);

            AppendHeader(sb, "Content-Type", mediaType + "; name=\"" + encodedName + "\"");
            AppendHeader(sb, "Content-Transfer-Encoding", "base64");
            AppendHeader(sb, "Content-Disposition", "attachment; filename=\"" + encodedName + "\"");
            sb.Append(Crlf);

            // Копируем поток вложения, не закрывая его, и восстанавливаем исходную позицию
            var stream = attachment.ContentStream;
            // A non-seekable stream is read from its current position and is left at its end.
            var originalPosition = stream.CanSeek ? stream.Position : 0;
            try
            {
                if (stream.CanSeek)
                    stream.Position = 0;

                byte[] data;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    data = ms.ToArray();
                }

                sb.Append(Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks));
                sb.Append(Crlf);
            }
            finally
            {
                if (stream.CanSeek)
                    stream.Position = originalPosition;
            }
        }

        private static void AppendHeader(StringBuilder sb, string name, string value)
        {
            sb.Append(name).Append(": ").Append(value).Append(Crlf);
        }

        private static string FormatAddress(MailAddress address)
        {
            // With no display name, only the address in angle brackets is written.
            if (string.IsNullOrEmpty(address.DisplayName))
                return "<" + address.Address + ">";

            // ASCII-имя идёт строкой в кавычках (RFC 5322), чтобы запятая или точка не делили адрес
            if (address.DisplayName.All(c => c < 128))
                return "\"" + address.DisplayName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" <" +
                       address.Address + ">";

            // Non-ASCII display names become encoded words instead of a quoted string.
            return EncodeHeaderValue(address.DisplayName) + " <" + address.Address + ">";
        }

        private static string GetDomain(MailAddress address)
        {
            var host = address?.Host;
            // Also used when the address itself is null.
            return string.IsNullOrEmpty(host) ? "localhost" : host;
        }

        private static string FormatDate(DateTimeOffset value)
        {
            // The invariant culture keeps English day and month abbreviations in the fixed day,
            // date and time layout, which ends with a trailing space.
            var basic = value.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture);
            var offset = value.Offset;
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            // The offset is written as a sign plus four digits. +03:00 gives "+0300", and -03:30
            // gives "-0330", because Hours and Minutes are both negative and their absolute values
            // are taken.
            return basic + sign + Math.Abs(offset.Hours).ToString("00") + Math.Abs(offset.Minutes).ToString("00");
        }

        /// <summary>
        /// Корректная MIME-кодировка не-ASCII значений заголовка: encoded-word UTF-8/B,
        /// сегментированный так, чтобы каждое encoded-word не превышало 75 символов (RFC 2047, §2)
        /// </summary>
        private static string EncodeHeaderValue(string value)
        {
            // ASCII-only, null or empty values are returned unchanged.
            if (string.IsNullOrEmpty(value) || value.All(c => c < 128))
                return value;

            var sb = new StringBuilder();
            var current = new StringBuilder();
            var currentLength = 0;

            foreach (var ch in value)
            {
                // Суррогатная пара считается целиком на старшей половине и не разрывается
                // между encoded-word
                var charLength = char.IsLowSurrogate(ch) ? 0
                    : char.IsHighSurrogate(ch) ? 4
                    : Encoding.UTF8.GetByteCount(ch.ToString());
                // 45 UTF-8 bytes encode to 60 base64 characters. With the 12 characters of
                // "=?utf-8?B?" and "?=", each word is at most 72 characters, under the 75 limit.
                if (currentLength + charLength > 45)
                {
                    AppendEncodedWord(sb, current.ToString());
                    current.Clear();
                    currentLength = 0;
                }

                current.Append(ch);
                currentLength += charLength;
            }

            if (current.Length > 0)
                AppendEncodedWord(sb, current.ToString());

            return sb.ToString();
        }

        private static void AppendEncodedWord(StringBuilder target, string value)
        {
            // Words after the first start on a folded line, a CRLF plus a space. Decoders join
            // adjacent encoded words without keeping that whitespace.
            if (target.Length > 0)
                target.Append(Crlf).Append(' ');

            target.Append("=?utf-8?B?")
                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)))
                .Append("?=");
        }
    }
}
