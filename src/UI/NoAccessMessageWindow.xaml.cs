namespace rensaRen.UI
{
    using System;
    using System.IO;
    using System.Windows;

    /// <summary>
    /// Interaction logic for NoAccessMessageWindow.xaml
    /// </summary>
    public partial class NoAccessMessageWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoAccessMessageWindow"/> class.
        /// </summary>
        public NoAccessMessageWindow()
        {
            InitializeComponent();
            Title = rensaRen.Language.GetItem("h60");
            TbMessage.Text = string.Format(
                rensaRen.Language.GetItem("h62"),
                UpdaterSettings.CurDir,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModPlus"));
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
