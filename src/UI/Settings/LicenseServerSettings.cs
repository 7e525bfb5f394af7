/*
 * View model for license server settings in which each value comes either from the organization
 * config file or from the registry. When the organization file sets a section, its value wins in
 * the getter while setters still write only the registry. The local and web servers exclude each
 * other, and ServerType folds the two flags into one choice. The web server email and Guid setters
 * notify IsEnabledCheckWebLicenseServer, which gates a command that queries a remote client and
 * shows the result in a status window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using rensaRen.Infrastructure;
using rensaRen.Utils;
using rensaRen.Web;

namespace rensaRen.UI.Settings
{
    internal class LicenseServerSettings : ObservableObject
    {
        /// <summary>
        /// Organization flags cached on first read per instance; null means not read yet.
        /// </summary>
        private bool? _isLocalLicenseServerSettingsSetByOrganization;
        private bool? _isWebLicenseServerSettingsSetByOrganization;
        /// <summary>
        /// Port cache, filled from the registry on the first get made outside organization control
        /// and replaced by each set.
        /// </summary>
        private int? _localLicenseServerPort;

        /// <summary>
        /// An organization file that sets and enables the web server forces this to false whatever
        /// the registry holds; otherwise the organization value applies when it sets the local
        /// section, else the registry value.
        /// </summary>
        public bool IsLocalLicenseServerEnable
        {
            get
            {
                if (OrganizationConfigFile.IsWebLicenseServerSettingsSet && OrganizationConfigFile.IsWebLicenseServerEnable)
                    return false;
                return IsLocalLicenseServerSettingsSetByOrganization
                    ? OrganizationConfigFile.IsLocalLicenseServerEnable
                    : RegistryUtils.GetValue<bool>("IsLocalLicenseServerEnable");
            }

            // Always writes the registry, even when the getter ignores that value because the
            // organization file decides.
            set => RegistryUtils.SetValue("IsLocalLicenseServerEnable", value.ToString());
        }

        public bool IsLocalLicenseServerSettingsSetByOrganization
        {
            get
            {
                _isLocalLicenseServerSettingsSetByOrganization ??=
                    OrganizationConfigFile.IsLocalLicenseServerSettingsSet;
                return _isLocalLicenseServerSettingsSetByOrganization.Value;
            }
        }

        public bool IsWebLicenseServerEnable
        {
            get
            {
                // Mirror of the local rule: an organization-enabled local server forces this to
                // false.
                if (OrganizationConfigFile.IsLocalLicenseServerSettingsSet && OrganizationConfigFile.IsLocalLicenseServerEnable)
                    return false;
                return IsWebLicenseServerSettingsSetByOrganization
                    ? OrganizationConfigFile.IsWebLicenseServerEnable
                    : RegistryUtils.GetValue<bool>("IsWebLicenseServerEnable");
            }

            set => RegistryUtils.SetValue("IsWebLicenseServerEnable", value.ToString());
        }

        public bool IsWebLicenseServerSettingsSetByOrganization
        {
            get
            {
                _isWebLicenseServerSettingsSetByOrganization ??=
                    OrganizationConfigFile.IsWebLicenseServerSettingsSet;
                return _isWebLicenseServerSettingsSetByOrganization.Value;
            }
        }

        /// <summary>
        /// Checks the organization file on each read rather than through the cached flag; the
        /// setter writes only the registry.
        /// </summary>
        public string LocalLicenseServerIpAddress
        {
            get => OrganizationConfigFile.IsLocalLicenseServerSettingsSet
                ? OrganizationConfigFile.LocalLicenseServerIpAddress
                : RegistryUtils.GetValue("LocalLicenseServerIpAddress");
            set => RegistryUtils.SetValue("LocalLicenseServerIpAddress", value);
        }

        /// <summary>
        /// Under organization control returns its port without caching. Otherwise the first get
        /// parses the registry text, turning missing or non-numeric text into 0, and caches it, so
        /// later registry changes are not seen by this instance.
        /// </summary>
        public int? LocalLicenseServerPort
        {
            get => OrganizationConfigFile.IsLocalLicenseServerSettingsSet
                ? OrganizationConfigFile.LocalLicenseServerPort
                : _localLicenseServerPort ??= int.TryParse(
                    RegistryUtils.GetValue("LocalLicenseServerPort"),
#pragma warning disable S3220
                    out int port)
                    ? port
#pragma warning restore S3220
                    : 0;
            set
            {
                // Null stores 0 and anything above 65535 stores 65535 (70000 becomes 65535);
                // smaller values, negatives included, pass unchanged.
                _localLicenseServerPort = value == null
                    ? 0
                    : value > ushort.MaxValue
                        ? ushort.MaxValue
                        : value;
                RegistryUtils.SetValue("LocalLicenseServerPort", _localLicenseServerPort.ToString());
            }
        }

        public Guid WebLicenseServerGuid
        {
            get => OrganizationConfigFile.IsWebLicenseServerSettingsSet
                ? OrganizationConfigFile.WebLicenseServerGuid
                : RegistryUtils.GetValue<Guid>("WebLicenseServerGuid");
            set
            {
                RegistryUtils.SetValue("WebLicenseServerGuid", value.ToString());
                // IsEnabledCheckWebLicenseServer depends on this Guid, so its binding must be told
                // to re-read.
                OnPropertyChanged(nameof(IsEnabledCheckWebLicenseServer));
            }
        }

        public string WebLicenseServerUserEmail
        {
            get
            {
                // A stored parameter is returned as is, even when empty; only when the parameter
                // is absent is the value seeded from UserEmail and written back.
                if (RegistryUtils.HasParameter("WebLicenseServerUserEmail"))
                {
                    return RegistryUtils.GetValue<string>("WebLicenseServerUserEmail");
                }

                var email = RegistryUtils.GetValue<string>("WebLicenseServerUserEmail");
                if (string.IsNullOrEmpty(email))
                {
                    email = UserEmail;
                    RegistryUtils.SetValue("WebLicenseServerUserEmail", email);
                }

                return email;
            }
            set
            {
                RegistryUtils.SetValue("WebLicenseServerUserEmail", value);
                OnPropertyChanged(nameof(IsEnabledCheckWebLicenseServer));
            }
        }

        public string UserEmail
        {
            get => RegistryUtils.GetValue("email");
            set => RegistryUtils.SetValue("email", value);
        }

        /// <summary>
        /// The server type can be edited only when the organization file sets neither section.
        /// </summary>
        public bool IsEnabledServerLicenseType => !IsLocalLicenseServerSettingsSetByOrganization && !IsWebLicenseServerSettingsSetByOrganization;

        /// <summary>
        /// Local is tested first, so when both flags read true the result is LAN.
        /// </summary>
        public LicenseServerType ServerType
        {
            get
            {
                if (IsLocalLicenseServerEnable)
                    return LicenseServerType.LAN;
                if (IsWebLicenseServerEnable)
                    return LicenseServerType.Web;
                return LicenseServerType.None;
            }
            set
            {
                // Each case writes both flags so this setter never leaves both enabled; any other
                // value writes nothing but still raises both notifications.
                switch (value)
                {
                    case LicenseServerType.None:
                        IsLocalLicenseServerEnable = false;
                        IsWebLicenseServerEnable = false;
                        break;
                    case LicenseServerType.LAN:
                        IsLocalLicenseServerEnable = true;
                        IsWebLicenseServerEnable = false;
                        break;
                    case LicenseServerType.Web:
                        IsLocalLicenseServerEnable = false;
                        IsWebLicenseServerEnable = true;
                        break;
                }

                // The flag setters raise no notification themselves, so bindings are told here to
                // re-read them.
                OnPropertyChanged(nameof(IsLocalLicenseServerEnable));
                OnPropertyChanged(nameof(IsWebLicenseServerEnable));
            }
        }

        /// <summary>
        /// True only with a non-empty email and a non-Empty Guid; reading the email may seed it
        /// from UserEmail as a side effect.
        /// </summary>
        public bool IsEnabledCheckWebLicenseServer
        {
            get
            {
                if (string.IsNullOrEmpty(WebLicenseServerUserEmail))
                    return false;
                return WebLicenseServerGuid != Guid.Empty;
            }
        }

        public ICommand CheckWebLicenseServerStatusCommand
        {
            get
            {
                // A new command is built on each get; the try/catch reports any failure, from
                // creating the client to showing the window, as a message box with the full
                // exception text.
                return new RelayCommand<Window>(async window =>
                {
                    try
                    {
                        // The using declaration disposes the client when the try block ends, which
                        // is after the modal status window closes.
                        using var client = LsmApiClient.CreateClient();
                        var status = await client.GetLicenseServerStatus(
                            WebLicenseServerGuid.ToString(),
                            WebLicenseServerUserEmail,
                            "Null",
                            "Detected by Request",
                            Environment.UserName);
                        var statusWindow = new WebLicenseServerStatusWindow { Owner = window };
                        // For an existing server, two rows are added: online state, then validity
                        // for the current email, each also given the matching bool.
                        if (status.ServerExists)
                        {
                            statusWindow.AddStatus(
                                Language.GetLanleTroApiItem("wls2"),
                                status.ServerIsOnline ? Language.GetLanleTroApiItem("wls3") : Language.GetLanleTroApiItem("wls4"),
                                status.ServerIsOnline);
                            statusWindow.AddStatus(
                                string.Format(Language.GetLanleTroApiItem("wls5"), WebLicenseServerUserEmail),
                                status.IsValidForUser ? Language.GetLanleTroApiItem("wls6") : Language.GetLanleTroApiItem("wls7"),
                                status.IsValidForUser);
                        }
                        else
                        {
                            // When the server does not exist, one message naming the Guid is shown
                            // instead of the rows.
                            statusWindow.SetNoServer(string.Format(Language.GetLanleTroApiItem("wls1"), WebLicenseServerGuid));
                        }

                        statusWindow.ShowDialog();
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
        }
    }
}
