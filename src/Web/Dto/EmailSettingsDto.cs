/*
 * Holds mail delivery settings and reports whether any of them has been filled in.
 */
namespace rensaRen.Web.Dto
{
    /// <summary>
    /// Email
    /// </summary>
    public class EmailSettingsDto
    {
        /// <summary>
        /// Email address
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// SMTP host
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// SMTP port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// SMTP user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// SMTP password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// A value indicating whether data in entity setting is available
        /// </summary>
        public bool IsAvailable()
        {
            // True as soon as any one field is set, not only when all are: settings with only Port
            // 25 count as available, while empty strings with Port 0 do not.
            return !string.IsNullOrEmpty(Address) ||
                   !string.IsNullOrEmpty(Host) ||
                   !string.IsNullOrEmpty(UserName) ||
                   !string.IsNullOrEmpty(Password) ||
                   Port != 0;
        }
    }
}
