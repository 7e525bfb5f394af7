/*
 * Builds a fixed sample list of seven PluginInstallItem entries, shaped like the list NewPlugins
 * displays. Nothing is read from outside; every value is hard-coded in the constructor.
 */
namespace rensaRen.UI
{
    using System.Collections.Generic;
    using Enums;
    using Updaters.UpdateItems;

    internal class NewPluginsDemoContext
    {
        public NewPluginsDemoContext()
        {
            // The first three entries differ only in AvailProductExternalVersion, so the
            // name-plus-version grouping in NewPlugins would merge them into one row reading
            // "2025, 2026, 2027". The fourth, mprPlugin2, stands alone and carries a description
            // too long for one line. The last three leave Version, Description and
            // AvailProductExternalVersion unset, and the sixth is the only entry with
            // CanAddToRibbon false.
            Plugins = new List<PluginInstallItem>
            {
                new ()
                {
                    ProductFor = ProductFor.Revit,
                    LocalName = "Plugin for revit",
                    Name = "mprPlugin1",
                    Description = "Description",
                    Version = "1.0.0.0",
                    AvailProductExternalVersion = "2025",
                    CanAddToRibbon = true
                },
                new ()
                {
                    ProductFor = ProductFor.Revit,
                    LocalName = "Plugin for revit",
                    Name = "mprPlugin1",
                    Description = "Description",
                    Version = "1.0.0.0",
                    AvailProductExternalVersion = "2026",
                    CanAddToRibbon = true
                },
                new ()
                {
                    ProductFor = ProductFor.Revit,
                    LocalName = "Plugin for revit",
                    Name = "mprPlugin1",
                    Description = "Description",
                    Version = "1.0.0.0",
                    AvailProductExternalVersion = "2027",
                    CanAddToRibbon = true
                },
                new ()
                {
                    ProductFor = ProductFor.Revit,
                    LocalName = "Plugin for revit",
                    Name = "mprPlugin2",
                    Description =
                        "Длинное описание плагина, которое не должно влезть в одну строку и должно быть перенесено на новую строку или обрезано. Хз - нужно смотреть как будет выглядеть в UI",
                    Version = "1.0.0.0",
                    AvailProductExternalVersion = "2025",
                    CanAddToRibbon = true
                },
                new ()
                {
                    ProductFor = ProductFor.AutoCAD,
                    LocalName = "Plugin for AutoCAD",
                    Name = "mpPlugin",
                    CanAddToRibbon = true
                },
                new ()
                {
                    ProductFor = ProductFor.Renga,
                    LocalName = "Plugin for Renga",
                    Name = "mrPlugin",
                    CanAddToRibbon = false
                },
                new ()
                {
                    ProductFor = ProductFor.nanoCAD,
                    LocalName = "Plugin for nanoCAD",
                    Name = "mncPlugin",
                    CanAddToRibbon = true
                }
            };
        }

        /// <summary>
        /// Read-only after construction, though the list itself is a plain List and can still be
        /// changed by whoever holds it.
        /// </summary>
        public List<PluginInstallItem> Plugins { get; }
    }
}
