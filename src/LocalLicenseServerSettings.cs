/*
 * Reads local license server settings from an XML container in order: the enable flag, then the
 * address, then the port. It returns at the first element that is missing or fails to parse, so
 * IsValid becomes true only when all three are read.
 */
namespace rensaRen;

using System.Xml.Linq;

internal class LocalLicenseServerSettings
{
    public LocalLicenseServerSettings(XContainer xElement)
    {
        if (!bool.TryParse(xElement.Element("IsLocalLicenseServerEnable")?.Value ?? string.Empty, out bool isLocalLicenseServerEnable))
            return;

        IsLocalLicenseServerEnable = isLocalLicenseServerEnable;
        var localLicenseServerIpAddress = xElement.Element("LocalLicenseServerIpAddress")?.Value ?? string.Empty;
        if (string.IsNullOrEmpty(localLicenseServerIpAddress))
            return;

        LocalLicenseServerIpAddress = localLicenseServerIpAddress;
        // A port of 70000 returns here. The flag and address stay set, while the port stays 0 and
        // IsValid stays false.
        if (!int.TryParse(xElement.Element("LocalLicenseServerPort")?.Value ?? string.Empty, out int port) || port > 65535)
            return;

        LocalLicenseServerPort = port;
        IsValid = true;
    }

    public bool IsValid { get; }

    public bool IsLocalLicenseServerEnable { get; }

    public string LocalLicenseServerIpAddress { get; }

    public int LocalLicenseServerPort { get; }
}
