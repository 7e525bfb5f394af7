/*
 * Shows an HTML error message in an embedded browser dialog, using a shared flag to record whether
 * such a dialog is currently open.
 */
using System.Windows;
using System.Windows.Controls;

namespace rensaRen.UI
{
    /// <summary>
    /// Interaction logic for HtmlException.xaml
    /// </summary>
    public partial class HtmlException
    {
        public HtmlException(string htmlExceptionMessage)
        {
            InitializeComponent();
            UpdaterHelpers.IsShowedHtmlExceptionMessage = true;
            // The flag is cleared on both Closed and OK, so closing the window by any route resets
            // it.
            Closed += (_, _) => UpdaterHelpers.IsShowedHtmlExceptionMessage = false;
            WebBrowser.NavigateToString(htmlExceptionMessage);
        }

        private void BtOk_OnClick(object sender, RoutedEventArgs e)
        {
            // An unchecked or indeterminate (null) box counts as false, so only a checked box
            // turns the setting off and saves it.
            if (ChkDoNotShow.IsChecked.GetValueOrDefault())
            {
                UpdaterSettings.ShowHtmlExceptionMessage = false;
                UpdaterSettings.SaveSettings();
            }

            UpdaterHelpers.IsShowedHtmlExceptionMessage = false;
            DialogResult = true;
        }
    }
}
