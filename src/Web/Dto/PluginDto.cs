namespace rensaRen.Web.Dto
{
    using System;
    using System.Collections.Generic;
    using Enums;

    /// <summary>
    /// Plugin
    /// </summary>
    public class PluginDto
    {
        /// <summary>
        /// Gets or sets the short name of the plugin (without external version)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the set is published
        /// </summary>
        public bool IsPublished { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="ProductFor"/>
        /// </summary>
        public ProductFor ProductFor { get; set; }

        /// <summary>
        /// Gets or sets external version of product useful for this plugin
        /// </summary>
        public List<string> AvailProductExternalVersion { get; set; }

        /// <summary>
        /// Gets or sets price
        /// </summary>
        public double Price { get; set; }

        /// <summary>
        /// Gets or sets actual version
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the plugin can be added to ribbon
        /// </summary>
        public bool CanAddToRibbon { get; set; }

        /// <inheritdoc/>
        public override string ToString() => Name;
    }
}
