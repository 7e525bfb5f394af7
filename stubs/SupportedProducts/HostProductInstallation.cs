// Stand-in for the outside library SupportedProducts: only the members rensaRen calls, written from its callers.

namespace SupportedProducts.Products
{
    /// <summary>
    /// One installation of a host product found by <see cref="ProductStorage"/>
    /// </summary>
    public class HostProductInstallation
    {
        internal HostProductInstallation(string externalVersion, bool isConnected)
        {
            ExternalVersion = externalVersion;
            IsConnected = isConnected;
        }

        /// <summary>
        /// Version as the product names it (e.g. 2022 for AutoCAD R24.1)
        /// </summary>
        public string ExternalVersion { get; }

        /// <summary>
        /// The suite is connected to this installation
        /// </summary>
        public bool IsConnected { get; }
    }
}
