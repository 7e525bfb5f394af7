/*
 * Proxy settings whose every property reads or writes a registry value directly, plus a command
 * that tests the connection. No change notification is raised, so a binding only sees new values
 * when it reads again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using rensaRen.Infrastructure;
using rensaRen.Utils;
using rensaRen.Web;

namespace rensaRen.UI.Settings
{
    internal class ProxySettings
    {
        public bool UseProxySettings
        {
            // Missing or unparsable text reads as false.
            get => bool.TryParse(RegistryUtils.GetValue("UseProxySettings"), out var boolValue) && boolValue;
            set => RegistryUtils.SetValue("UseProxySettings", value.ToString());
        }

        public string ProxySettingsLogin
        {
            get => RegistryUtils.GetValue("ProxySettingsLogin");
            set => RegistryUtils.SetValue("ProxySettingsLogin", value);
        }

        public string ProxySettingsPassword
        {
            get => RegistryUtils.GetValue("ProxySettingsPassword");
            set => RegistryUtils.SetValue("ProxySettingsPassword", value);
        }

        public string ProxySettingsAddress
        {
            get => RegistryUtils.GetValue("ProxySettingsAddress");
            set => RegistryUtils.SetValue("ProxySettingsAddress", value);
        }

        /// <summary>
        /// Kept as text with no range or format check; whatever is entered is stored.
        /// </summary>
        public string ProxySettingsPort
        {
            get => RegistryUtils.GetValue("ProxySettingsPort");
            set => RegistryUtils.SetValue("ProxySettingsPort", value);
        }

        /// <summary>
        /// A new command is built on each get. It creates an API client and pings, reporting status
        /// codes of 400 or more as failure and lower codes as success; exceptions are shown in full
        /// and logged.
        /// </summary>
        public ICommand CheckProxyCommand
        {
            get
            {
                return
                    new RelayCommand(async () =>
                    {
                        try
                        {
                            // Disposed when the try block ends, after the result message box
                            // closes.
                            using var apiClient = await ApiClient.CreateClientAsync();
                            var statusCode = await apiClient.Ping();
                            if (statusCode >= 400)
                            {
                                MessageBox.Show(Language.GetItem("msg53"), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                MessageBox.Show(Language.GetItem("msg52"), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Error);
                            ErrorsLogger.AddException(exception);
                        }
                    });
            }
        }
    }
}
