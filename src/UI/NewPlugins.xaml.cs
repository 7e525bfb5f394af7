/*
 * Shows a list of newly available plugins and lets the user opt into installing new plugins
 * automatically. The constructor merges entries that share a name and version into one row, and
 * the Loaded handler binds that merged list.
 */
namespace rensaRen.UI
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Enums;
    using Updaters.UpdateItems;

    /// <summary>
    /// Interaction logic for NewPlugins.xaml
    /// </summary>
    public partial class NewPlugins
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NewPlugins"/> class.
        /// </summary>
        /// <param name="plugins">Plugins</param>
        public NewPlugins(List<PluginInstallItem> plugins)
        {
            var list = new List<PluginInstallItem>();
            foreach (var grouping in plugins.OrderBy(i => i.ProductFor).GroupBy(p => p.Name + p.Version))
            {
                var item = grouping.First();
                var newItem
                    = new PluginInstallItem
                    {
                        Name = item.Name,
                        Version = item.Version,
                        ProductFor = item.ProductFor,
                        LocalName = item.LocalName,
                        Description = item.Description,
                        AvailProductExternalVersion =
                            string.Join(", ", grouping.Select(i => i.AvailProductExternalVersion))
                };
                list.Add(newItem);
            }

            // Plugins is set before InitializeComponent, so the list is ready before the window
            // loads.
            Plugins = list;

            InitializeComponent();
            rensaRen.Language.SetLanguageProvider(Resources);
        }

        /// <summary>
        /// List of plugins
        /// </summary>
        public List<PluginInstallItem> Plugins { get; }

        private void BtAccept_OnClick(object sender, RoutedEventArgs e)
        {
            // Unchecked leaves the stored settings untouched; checked turns on both options and
            // saves them before closing.
            if (ChkAutoInstall.IsChecked.GetValueOrDefault())
            {
                UpdaterSettings.AutoInstallNewPlugins = true;
                UpdaterSettings.GetStandardCui = true;
                UpdaterSettings.SaveSettings();
            }

            Close();
        }

        private void NewFunctions_OnLoaded(object sender, RoutedEventArgs e)
        {
            LbNewFunctions.ItemsSource = Plugins;
        }

        private void Border_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
