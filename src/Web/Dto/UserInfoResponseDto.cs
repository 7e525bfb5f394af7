namespace rensaRen.Web.Dto
{
    using System.Collections.Generic;

    /// <summary>
    /// User info response DTO
    /// </summary>
    public class UserInfoResponseDto
    {
        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the single-function licenses
        /// </summary>
        public List<SingleFunctionLicenseInfoDto> SingleFunctionLicenses { get; set; } = new List<SingleFunctionLicenseInfoDto>();
        
        /// <summary>
        /// Gets or sets subscribe licenses
        /// </summary>
        public List<SubscribeLicenseInfoDto> SubscribeLicenses { get; set; }= new List<SubscribeLicenseInfoDto>();
    }
}
