/*
 * Reads web license server settings from an XML container: the enable flag, then the server GUID.
 * Parsing stops at the first missing or malformed element, and IsValid is true only when both are
 * read.
 */
namespace rensaRen;

using System;
using System.Xml.Linq;

internal class WebLicenseServerSettings
{
    public WebLicenseServerSettings(XContainer xElement)
    {
        if (!bool.TryParse(xElement.Element("IsWebLicenseServerEnable")?.Value ?? string.Empty, out bool isWebLicenseServerEnable))
            return;

        IsWebLicenseServerEnable = isWebLicenseServerEnable;
        if (!Guid.TryParse(xElement.Element("WebLicenseServerGuid")?.Value ?? string.Empty, out Guid guid))
            return;

        WebLicenseServerGuid = guid;
        IsValid = true;
    }

    public bool IsValid { get; }

    public bool IsWebLicenseServerEnable { get; }

    public Guid WebLicenseServerGuid { get; }
}
