namespace rensaRen.Web.Dto
{
    using System;
    using Enums;

    /// <summary>
    /// Statistics item
    /// </summary>
    public class StatisticItemDto
    {
        /// <summary>
        /// Gets or sets the user id
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the IP address
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// Gets or sets the host product
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the host product version
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the component name
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Gets or sets the component version
        /// </summary>
        public string ComponentVersion { get; set; }

        /// <summary>
        /// Gets or sets the event type <see cref="Event"/>
        /// </summary>
        public Event Event { get; set; }

        /// <summary>
        /// Gets or sets the local license server IP address 
        /// </summary>
        public string LocalLicenseServerIpAddress { get; set; }

        /// <summary>
        /// Gets or sets the local license server port
        /// </summary>
        public int LocalLicenseServerPort { get; set; }

        /// <summary>
        /// Gets or sets the web license server guid
        /// </summary>
        public Guid WebLicenseServerGuid { get; set; }

        /// <summary>
        /// Gets or sets the web license server user email
        /// </summary>
        public string WebLicenseServerUserEmail { get; set; }

        /// <summary>
        /// Gets or sets the custom note
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Gets or sets the subcomponent name
        /// </summary>
        public string SubComponentName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the license server is local
        /// </summary>
        public bool IsServerLicenseIsLocal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the license server is web
        /// </summary>
        public bool IsServerLicenseIsWeb { get; set; }
    }
}
