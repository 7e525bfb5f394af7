// Stand-in for the outside library SupportedProducts: only the members rensaRen calls, written from its callers.

using System;

namespace SupportedProducts.VersionUtils
{
    /// <summary>
    /// A plugin on the server that cannot be installed here
    /// </summary>
    public class RemotePluginInfo
    {
        /// <summary>
        /// Creates the record; of its data the program reads only the version
        /// </summary>
        /// <param name="name">Plugin name</param>
        /// <param name="product">Host product name</param>
        /// <param name="version">Plugin version</param>
        public RemotePluginInfo(string name, string product, Version version)
        {
            Version = version;
        }

        /// <summary>
        /// Plugin version
        /// </summary>
        public Version Version { get; }
    }
}
