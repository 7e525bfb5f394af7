/*
 * Describes a plugin that is not yet installed. Besides the package data, it carries catalog
 * details for display: price, description, a category icon chosen by ProductFor, and a command
 * that opens the plugin's web page. Its AvailProductExternalVersion and ProductFor also feed the
 * storage lookup and the DLL path check.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using rensaRen.Enums;
using rensaRen.Infrastructure;

namespace rensaRen.Updaters.UpdateItems
{
    public class PluginInstallItem : BaseUpdateItem, IPluginData
    {
        public PluginInstallItem() : base(false)
        {
        }

        public double Price { get; set; }

        public string Description { get; set; }

        public string AvailProductExternalVersion { get; set; }

        /// <inheritdoc />
        public ProductFor ProductFor { get; set; }

        /// <inheritdoc />
        public bool CanAddToRibbon { get; set; }

        public BitmapImage ProductImage
        {
            // Creates a new image on every read from the pack resource
            // "{ProductFor}Category_32x32.png" in this assembly.
            get
            {
                return new BitmapImage(new Uri(
                    $"pack://application:,,,/rensaRen;component/Resources/{ProductFor}Category_32x32.png"));
            }
        }

        public ICommand GoToPluginPageCommand
        {
            get
            {
                // Each read returns a new command. Running it builds the page address and opens it
                // with Process.Start.
                return new RelayCommand(() =>
                {
                    string url = "https://lanletro.org/";
                    // Each of the four listed ProductFor values adds its own path segment; any
                    // other value adds none.
                    if (ProductFor == ProductFor.AutoCAD)
                        url += "autocadplugins/";
                    else if (ProductFor == ProductFor.Revit)
                        url += "revitplugins/";
                    else if (ProductFor == ProductFor.Renga)
                        url += "rengaplugins/";
                    else if (ProductFor == ProductFor.nanoCAD)
                        url += "nanocadplugins/";
                    
                    // The plugin name is appended in lower case, e.g. "MyPlugin" becomes
                    // "myplugin".
                    url += Name.ToLower();
                    Process.Start(url);
                });
            }
        }
    }
}
