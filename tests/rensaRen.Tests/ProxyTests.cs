/*
 * Tests Proxy.SetProxy: proxy settings stored in the registry build a WebProxy with credentials on
 * an HttpClientHandler, an https proxy address is refused, and a loopback proxy in http_proxy
 * leaves both an HttpClientHandler and a WebClient connecting directly. The base class clears the
 * registry roots around each test.
 */
using System;
using System.Net;
using System.Net.Http;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class ProxyTests : RegistryIsolation
    {
        [Fact]
        public void UserProxySettingsBuildTheProxyWithCredentials()
        {
            // Every proxy setting is stored as a string, the flag and the port included.
            RegistryUtils.SetValue("UseProxySettings", "True");
            RegistryUtils.SetValue("ProxySettingsAddress", "proxy.example.test");
            RegistryUtils.SetValue("ProxySettingsPort", "8080");
            RegistryUtils.SetValue("ProxySettingsLogin", "user");
            RegistryUtils.SetValue("ProxySettingsPassword", "secret");
            var handler = new HttpClientHandler();

            Proxy.SetProxy(handler);

            Assert.True(handler.UseProxy);
            var proxy = Assert.IsType<WebProxy>(handler.Proxy);
            Assert.Equal(new Uri("http://proxy.example.test:8080/"), proxy.Address);
            // Login and password become a NetworkCredential; only the user name is checked.
            Assert.Equal("user", Assert.IsType<NetworkCredential>(proxy.Credentials).UserName);
        }

        [Fact]
        public void HttpsUserProxyIsRefused()
        {
            RegistryUtils.SetValue("UseProxySettings", "True");
            RegistryUtils.SetValue("ProxySettingsAddress", "https://proxy.example.test");
            RegistryUtils.SetValue("ProxySettingsPort", "8080");

            // An https proxy address throws InvalidOperationException instead of being used.
            Assert.Throws<InvalidOperationException>(() => Proxy.SetProxy(new HttpClientHandler()));
        }

        [Fact]
        public void RefusedLoopbackSystemProxyConnectsDirectly()
        {
            var saved = Environment.GetEnvironmentVariable("http_proxy");
            // Puts a loopback proxy in http_proxy; finally restores the old value so other tests
            // do not see it.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:3128");
            try
            {
                var handler = new HttpClientHandler();
                var webClient = new WebClient();

                Proxy.SetProxy(handler);
                Proxy.SetProxy(webClient);

                // Neither the handler nor the WebClient keeps a proxy, so both connect directly.
                Assert.False(handler.UseProxy);
                Assert.Null(handler.Proxy);
                Assert.Null(webClient.Proxy);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", saved);
            }
        }
    }
}
