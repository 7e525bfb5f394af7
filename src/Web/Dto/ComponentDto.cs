namespace rensaRen.Web.Dto
{
    using System;
    using Enums;
    using Newtonsoft.Json;

    /// <summary>
    /// Component DTO
    /// </summary>
    public class ComponentDto
    {
        /// <summary>
        /// Component type
        /// </summary>
        [JsonConverter(typeof(SafeComponentTypeConverter))]
        public ComponentType ComponentType { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        public Version Version { get; set; }

        /// <inheritdoc/>
        public override string ToString() => $"{ComponentType}: {Version}";
    }
}
