namespace rensaRen.Web.Dto
{
    using Enums;

    /// <summary>
    /// Invalid D-license info for user
    /// </summary>
    public class SingleFunctionLicenseInfoDto
    {
        /// <summary>
        /// Gets or sets the short function name (without version)
        /// </summary>
        public string FunctionName { get; set; }

        /// <summary>
        /// Gets or sets the product version for which the license is located
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the product license
        /// </summary>
        public ProductFor ProductFor { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="ProductFor"/> name in English for cache  
        /// </summary>
        public string LocalName { get; set; } = string.Empty;
    }
}
