namespace rensaRen.Web.Dto
{
    /// <summary>
    /// LanleTro license server status for web subscription
    /// </summary>
    public class LicenseServerStatus
    {
        /// <summary>
        /// Gets or sets a value that defines that server with provided license key is exist
        /// </summary>
        public bool ServerExists { get; set; }

        /// <summary>
        /// Gets or sets a value that defines that server with provided license key is online
        /// </summary>
        public bool ServerIsOnline { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether provided subscription is valid for user
        /// </summary>
        public bool IsValidForUser { get; set; }

        /// <summary>
        /// Gets or sets a value that defines that server with provided license key have vacant workplaces
        /// </summary>
        public bool HasVacantWorkplaces { get; set; }
    }
}
