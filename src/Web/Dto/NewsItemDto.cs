namespace rensaRen.Web.Dto
{
    using Enums;

    /// <summary>
    /// News item
    /// </summary>
    public class NewsItemDto
    {
        /// <summary>
        /// Gets or sets the item Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the item name Russian
        /// </summary>
        public string NameRu { get; set; }

        /// <summary>
        /// Gets or sets the item name English
        /// </summary>
        public string NameEn { get; set; }

        /// <summary>
        /// Gets or sets the item name Ukrainian
        /// </summary>
        public string NameUa { get; set; }

        /// <summary>
        /// Gets or sets the item name German
        /// </summary>
        public string NameDe { get; set; }

        /// <summary>
        /// Gets or sets the item name Spanish
        /// </summary>
        public string NameEs { get; set; }

        /// <summary>
        /// Gets or sets the item name Chinese
        /// </summary>
        public string NameZh { get; set; }

        /// <summary>
        /// Gets or sets the item url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the item scope
        /// </summary>
        public NewsItemScope Scope { get; set; }
    }
}
