namespace rensaRen.Web.Dto
{
    using System;

    /// <summary>
    /// Subscribe license info for product
    /// </summary>
    public class SubscribeLicenseInfoDto
    {
        /// <summary>
        /// Gets or sets the product name
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets a value indicating the start date of the subscription and license
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Gets a value indicating the end date of the subscription and license
        /// </summary>
        public DateTime EndDate { get; set; }
    }
}
