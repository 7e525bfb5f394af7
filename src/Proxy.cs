namespace rensaRen;

using System;
using System.Net;
using System.Net.Http;
using Utils;
using UI.Settings;

/// <summary>
/// Предоставляет механизмы управления прокси-подключением
/// </summary>
public static class Proxy
{
    /// <summary>
    /// Получает или задает разрешено ли использовать маршрут обратной связи для системного прокси
    /// </summary>
    public static bool AllowLoopbackSystemProxy
    {
        get => bool.TryParse(RegistryUtils.GetValue("AllowLoopbackSystemProxy"), out bool value) && value;
        set => RegistryUtils.SetValue("AllowLoopbackSystemProxy", value.ToString());
    }

    /// <summary>
    /// Задает прокси-подключение
    /// </summary>
    /// <param name="httpClientHandler">Класс помощи отправки http-запросов</param>
    /// <exception cref="ArgumentNullException">Если <paramref name="httpClientHandler"/> - null</exception>
    public static void SetProxy(HttpClientHandler httpClientHandler)
    {
        if (httpClientHandler is null)
            throw new ArgumentNullException(nameof(httpClientHandler));

        if (GetWebProxy() is { } webProxy)
        {
            httpClientHandler.UseProxy = true;
            httpClientHandler.Proxy = webProxy;
        }
        else
        {
            IWebProxy systemWebProxy;
            try
            {
                systemWebProxy = WebRequest.GetSystemWebProxy();
            }
            catch (PlatformNotSupportedException)
            {
                systemWebProxy = null;
            }

            if (systemWebProxy is null)
            {
                httpClientHandler.UseProxy = false;
                httpClientHandler.Proxy = null;
            }
            else if (IsLoopbackProxy(systemWebProxy) && !AllowLoopbackSystemProxy)
            {
                // Системный прокси-сервер указывает на локальный адрес, а его использование не разрешено
                httpClientHandler.UseProxy = false;
                httpClientHandler.Proxy = null;
            }
            else if (TryNormalizeHttpsScheme(systemWebProxy, out IWebProxy normalizedProxy))
            {
                // Понижаем схему прокси-сервера с https до http
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = normalizedProxy;
            }
            else if (IsHttpsSchemeProxy(systemWebProxy))
            {
                // Адрес https, но нормализовать в http не получилось — подключаемся напрямую
                httpClientHandler.UseProxy = false;
                httpClientHandler.Proxy = null;
            }
            else
            {
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = systemWebProxy;
            }

            if (httpClientHandler.Proxy is { Credentials: null })
                httpClientHandler.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }
    }

    /// <summary>
    /// Задает прокси-подключение
    /// </summary>
    /// <param name="webClient">Класс помощи отправки http-запросов</param>
    /// <exception cref="ArgumentNullException">Если <paramref name="webClient"/> - null</exception>
    public static void SetProxy(WebClient webClient)
    {
        if (webClient is null)
            throw new ArgumentNullException(nameof(webClient));

        if (GetWebProxy() is { } webProxy)
        {
            webClient.Proxy = webProxy;
        }
        else
        {
            IWebProxy systemWebProxy;
            try
            {
                systemWebProxy = WebRequest.GetSystemWebProxy();
            }
            catch (PlatformNotSupportedException)
            {
                systemWebProxy = null;
            }

            if (systemWebProxy is null)
            {
                webClient.Proxy = null;
            }
            else if (IsLoopbackProxy(systemWebProxy) && !AllowLoopbackSystemProxy)
            {
                // Системный прокси-сервер указывает на локальный адрес, а его использование не разрешено
                webClient.Proxy = null;
            }
            else if (TryNormalizeHttpsScheme(systemWebProxy, out IWebProxy normalizedProxy))
            {
                // Понижаем схему прокси-сервера с https до http
                webClient.Proxy = normalizedProxy;
            }
            else if (IsHttpsSchemeProxy(systemWebProxy))
            {
                // Адрес https, но нормализовать в http не получилось — подключаемся напрямую
                webClient.Proxy = null;
            }
            else
            {
                webClient.Proxy = systemWebProxy;
            }

            if (webClient.Proxy is { Credentials: null })
                webClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }
    }

    /// <summary>
    /// Проверяет, что прокси-сервер указывает на локальный адрес
    /// </summary>
    /// <param name="proxy">Прокси-сервер</param>
    /// <returns>Признак того, что прокси-сервер указывает на локальный адрес</returns>
    private static bool IsLoopbackProxy(IWebProxy proxy)
    {
        if (proxy is not WebProxy webProxy)
            return false;

        var address = webProxy.Address;
        if (address is null)
            return false;

        string host = address.Host;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        if (host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            return true;

        if (host.Equals("::1", StringComparison.OrdinalIgnoreCase) || host.Equals("[::1]", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Проверяет, что системный прокси-сервер имеет схему https
    /// </summary>
    /// <param name="proxy">Прокси-сервер</param>
    /// <returns>Признак того, что прокси-сервер имеет схему https</returns>
    private static bool IsHttpsSchemeProxy(IWebProxy proxy)
    {
        return proxy is WebProxy webProxy
            && webProxy.Address is not null
            && string.Equals(webProxy.Address.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Пытается понизить схему прокси-сервера с https до http
    /// </summary>
    /// <param name="proxy">Исходный системный прокси-сервер</param>
    /// <param name="normalized">Нормализованный прокси-сервер с http://, либо <c>null</c>, если исходный был не https или
    /// нормализация невозможна</param>
    /// <returns>Признак того, что нормализация применена</returns>
    private static bool TryNormalizeHttpsScheme(IWebProxy proxy, out IWebProxy normalized)
    {
        normalized = null;

        if (proxy is not WebProxy webProxy || webProxy.Address is null)
            return false;

        if (!string.Equals(webProxy.Address.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            var builder = new UriBuilder(webProxy.Address) { Scheme = Uri.UriSchemeHttp };
            normalized = new WebProxy(builder.Uri)
            {
                Credentials = webProxy.Credentials,
                BypassProxyOnLocal = webProxy.BypassProxyOnLocal,
            };
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Получает прокси-сервер
    /// </summary>
    /// <returns>Прокси-сервер или null, если его нет</returns>
    private static IWebProxy GetWebProxy()
    {
        var proxySettings = new ProxySettings();
        if (!proxySettings.UseProxySettings)
            return null;

        string address = proxySettings.ProxySettingsAddress;
        string port = proxySettings.ProxySettingsPort;
        if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(port))
            return null;

        var webProxy = new WebProxy(BuildProxyUri(address.Trim(), port.Trim()));
        string login = proxySettings.ProxySettingsLogin;
        string password = proxySettings.ProxySettingsPassword;
        if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
            webProxy.Credentials = new NetworkCredential(login, password);
        else
        {
            webProxy.UseDefaultCredentials = true;
            webProxy.Credentials = CredentialCache.DefaultCredentials;
        }

        return webProxy;
    }

    /// <summary>
    /// Собирает URI прокси-сервера из адреса и порта.
    /// <para>Если адрес уже задан как полный URI с явным портом, порт берется
    /// из него, а параметр <paramref name="port"/> игнорируется. Если указана схема <c>https</c> или иная, отличная
    /// от <c>http</c>, выбрасывает <see cref="InvalidOperationException"/>. Для адреса без схемы
    /// выбирается http:// автоматически.</para></summary>
    /// <param name="address">Адрес или хост прокси-сервера</param>
    /// <param name="port">Порт прокси-сервера</param>
    /// <returns>URI прокси-сервера по схеме http://</returns>
    private static Uri BuildProxyUri(string address, string port)
    {
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Адрес прокси '{address}' использует схему https, которая не поддерживается "
                    + ".NET Framework для прокси-серверов (HttpWebRequest не умеет подключаться к прокси "
                    + "по https). Укажите адрес прокси со схемой http://, либо без схемы вовсе. "
                    + "Целевые URL могут оставаться https — это поддерживается через CONNECT-туннелирование.");
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Адрес прокси '{address}' использует неподдерживаемую схему '{uri.Scheme}'. "
                    + "Поддерживается только схема http://.");
            }

            // Считается, что порт не указан, если Uri нормализовал значение в дефолтный порт (80 для http),
            // а во входной строке не было явного порта. В этом случае следует взять порт из параметра.
            if (uri.IsDefaultPort && !AddressContainsExplicitPort(address))
            {
                var builder = new UriBuilder(uri);
                if (!TryParsePort(port, out var portNumber))
                    throw new InvalidOperationException($"Порт прокси '{port}' имеет неверный формат. "
                                                        + "Ожидается целое число в диапазоне 1..65535.");

                builder.Port = portNumber;
                return builder.Uri;
            }

            return uri;
        }

        if (!TryParsePort(port, out var parsedPort))
            throw new InvalidOperationException($"Порт прокси '{port}' имеет неверный формат. "
                                                + "Ожидается целое число в диапазоне 1..65535.");

        if (!Uri.TryCreate($"http://{address}:{parsedPort}", UriKind.Absolute, out uri))
            throw new InvalidOperationException($"Не удалось разобрать адрес прокси '{address}' с портом '{port}'. "
                + "Проверьте корректность настроек прокси (ожидается формат вида 'proxy.company.local').");

        return uri;
    }

    /// <summary>
    /// Проверяет, содержится ли в исходном адресе явно указанный порт (как <c>host:port</c> или
    /// <c>[ipv6]:port</c>)
    /// </summary>
    /// <param name="rawAddress">Адрес прокси-сервера, введеный пользователем</param>
    /// <returns>Признак того, что порт указан явно</returns>
    private static bool AddressContainsExplicitPort(string rawAddress)
    {
        // Ищем двоеточие после префикса "://", чтобы не путать с IPv6-адресами вида "http://[::1]:8080".
        int schemeEnd = rawAddress.IndexOf("://", StringComparison.Ordinal);
        string hostPart = schemeEnd >= 0 ? rawAddress.Substring(schemeEnd + 3) : rawAddress;

        int closingBracket = hostPart.IndexOf(']');
        int colonSearchStart = closingBracket >= 0 ? closingBracket + 1 : 0;
        return hostPart.IndexOf(':', colonSearchStart) >= 0;
    }

    /// <summary>
    /// Проверяет и распарсивает номер порта
    /// </summary>
    /// <param name="port">Строковое представление порта</param>
    /// <param name="value">Числовое значение порта</param>
    /// <returns>Признак валидности порта</returns>
    private static bool TryParsePort(string port, out int value)
    {
        if (int.TryParse(port, out value) && value > 0 && value <= 65535)
            return true;

        value = 0;
        return false;
    }
}
