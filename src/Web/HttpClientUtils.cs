namespace rensaRen.Web
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Models.Exceptions;
    using Newtonsoft.Json;
    using Dto;

    /// <summary>
    /// HttpClient util
    /// </summary>
    public static class HttpClientUtils
    {
        // Интервал, в течение которого повторная ошибка с тем же ключом не протоколируется.
        private static readonly TimeSpan ServerErrorLogWindow = TimeSpan.FromHours(1);

        // Сколько символов ошибки кладём в лог.
        private const int MaxLoggedTextLength = 200;

        // Длина префикса тела ответа, по которому определяем HTML-страницу
        private const int HtmlSniffLength = 1000;

        public static async Task<T> GetDataAsync<T>(this HttpResponseMessage response)
            where T : new()
        {
            return JsonConvert.DeserializeObject<T>(
                await response.Content.ReadAsStringSafeAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Читает тело ответа как string независимо от того, какой charset объявлен (или не объявлен) сервером.
        /// Если у ответа указана строка charset, которую .NET не знает — ReadAsStringAsync() выбрасывает
        /// InvalidOperationException "CharSet ... is invalid" даже на корректных данных.
        /// </summary>
        public static async Task<string> ReadAsStringSafeAsync(this HttpContent content)
        {
            if (content == null)
                return string.Empty;

            var encoding = NormalizeCharSet(content.Headers.ContentType);
            try
            {
                return await content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // ReadAsStringAsync не смог интерпретировать charset — берём байты и сами декодируем.
                var bytes = await content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return (encoding ?? Encoding.UTF8).GetString(bytes).TrimStart('\uFEFF');
            }
        }

        /// <summary>
        /// To string content
        /// </summary>
        public static StringContent ToStringContent(this object dto)
        {
            return new StringContent(JsonConvert.SerializeObject(dto), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Throws an exception if the response status code signals an error
        /// </summary>
        public static async Task HandleErrorAsync(this HttpResponseMessage response)
        {
            if (response == null || (int)response.StatusCode < 400)
                return;

            var statusCode = (int)response.StatusCode;
            var requestInfo = GetRequestInfo(response);
            var logKey = GetThrottleKey(response, statusCode);
            var body = await response.Content.ReadAsStringSafeAsync().ConfigureAwait(false);

            if (response.Content?.Headers?.ContentType?.MediaType == "text/html"
                || LooksLikeHtml(body))
            {
                LocalLogger.AddThrottled(
                    logKey,
                    $"Server returned html error page: {requestInfo} -> {statusCode}",
                    ServerErrorLogWindow);
                throw new ClientException(body, response.StatusCode.ToString(), statusCode);
            }

            if (TryParseErrorModel(body, out var errorModel))
            {
                LocalLogger.AddThrottled(
                    logKey,
                    $"Api returned error: {requestInfo} -> {statusCode}: {ShortenForLog(errorModel.Error.Message)}",
                    ServerErrorLogWindow);
                throw new ClientException(errorModel.Error, errorModel.StatusCode.ToString(), statusCode);
            }

            // Body is not an html page and is not the expected error json — log and throw a generic web exception
            LocalLogger.AddThrottled(
                logKey,
                $"Server error ignored: {requestInfo} -> {statusCode}, body: {ShortenForLog(body)}",
                ServerErrorLogWindow);
            throw new WebException($"Error with code: {response.StatusCode}");
        }

        public static NameValueCollection ToNameValueCollection(this object queryObject)
        {
            var nvc = new NameValueCollection();

            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(queryObject))
            {
                var value = prop.GetValue(queryObject)?.ToString() ?? string.Empty;
                nvc.Add(prop.Name, value);
            }

            return nvc;
        }

        public static string ToQueryString(this object queryObject)
        {
            return ToQueryString(ToNameValueCollection(queryObject));
        }

        public static string ToQueryString(this NameValueCollection nvc)
        {
            if (nvc == null)
                return string.Empty;

            var sb = new StringBuilder();

            foreach (string key in nvc.Keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                var values = nvc.GetValues(key);
                if (values == null) continue;

                foreach (var value in values)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        sb.Append(sb.Length == 0 ? "?" : "&");
                        sb.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value));
                    }
                    else
                    {
                        sb.Append(sb.Length == 0 ? "?" : "&");
                        sb.AppendFormat("{0}=", Uri.EscapeDataString(key));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tries to parse the response body as an <see cref="ErrorModel"/>
        /// </summary>
        private static bool TryParseErrorModel(string body, out ErrorModel errorModel)
        {
            errorModel = null;

            if (string.IsNullOrWhiteSpace(body))
                return false;

            var trimmed = body.TrimStart('\uFEFF').TrimStart();

            // ErrorModel всегда является JSON-объектом
            if (trimmed.Length == 0 || trimmed[0] != '{')
                return false;

            try
            {
                var model = JsonConvert.DeserializeObject<ErrorModel>(trimmed);
                if (model?.Error == null || string.IsNullOrWhiteSpace(model.Error.Message))
                    return false;

                errorModel = model;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // HTML page detection by content itself
        private static bool LooksLikeHtml(string body)
        {
            if (string.IsNullOrEmpty(body))
                return false;

            var head = body.Length <= HtmlSniffLength ? body : body.Substring(0, HtmlSniffLength);
            return head.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                || head.IndexOf("<!doctype html", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // "GET uri" without query string
        private static string GetRequestInfo(HttpResponseMessage response)
        {
            var request = response.RequestMessage;
            if (request == null)
                return "unknown request";

            var uri = request.RequestUri == null
                ? "unknown uri"
                : request.RequestUri.GetLeftPart(UriPartial.Path);

            return $"{request.Method} {uri}";
        }

        // Key by host, first path segment (route) and status code
        private static string GetThrottleKey(HttpResponseMessage response, int statusCode)
        {
            var uri = response.RequestMessage?.RequestUri;
            if (uri == null)
                return $"http-error:unknown:{statusCode}";

            // Route (controller) segment
            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var route = segments.Length > 0 ? segments[0] : string.Empty;

            return $"http-error:{uri.Host}/{route}:{statusCode}";
        }

        // Схлопывает пробельные символы и обрезает текст до MaxLoggedTextLength — чтобы не раздувать лог
        private static string ShortenForLog(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "<empty>";

            var sb = new StringBuilder(text.Length);
            var newlineOrSpace = false;
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!newlineOrSpace)
                    {
                        sb.Append(' ');
                        newlineOrSpace = true;
                    }
                }
                else
                {
                    sb.Append(c);
                    newlineOrSpace = false;
                }
            }

            var result = sb.ToString().Trim();
            return result.Length > MaxLoggedTextLength
                ? result.Substring(0, MaxLoggedTextLength) + "..."
                : result;
        }

        // Энкодинг по строке charset из Content-Type. Строки, которые .NET не знает,
        // приводят к InvalidOperationException при чтении ответа — кавычки убираем,
        // неизвестный charset игнорируем.
        private static Encoding NormalizeCharSet(MediaTypeHeaderValue contentType)
        {
            var charSet = contentType?.CharSet;
            if (string.IsNullOrEmpty(charSet))
                return null;

            // get rid of surrounding quotes from "Content-Type: text/html;charset=\"utf-8\""
            var clean = charSet.Trim().Trim('"', '\'');
            if (clean.Length != charSet.Length)
            {
                try
                {
                    contentType.CharSet = clean;
                }
                catch (FormatException)
                {
                }
            }

            try
            {
                return Encoding.GetEncoding(clean);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
