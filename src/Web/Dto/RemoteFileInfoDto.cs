namespace rensaRen.Web.Dto
{
    using System;
    
    /// <summary>
    /// Remote file info
    /// </summary>
    public class RemoteFileInfoDto
    {
        /// <summary>
        /// File name with extension
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Created date
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// File extension
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// File name without extension
        /// </summary>
        public string NameWithoutExtension { get; set; }
    }
}
