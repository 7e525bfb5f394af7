/*
 * Content of the tray balloon that reports an update run. The constructor decides which blocks
 * show: the message text, the plain error text, a link to error details, the updates header and a
 * notice that new plugins are not in the menu. UpdaterHelpers.IsShowedBalloonMessage is set when
 * the balloon loads and cleared when it closes. Clicking the close button or anywhere on the
 * balloon closes it through the parent TaskbarIcon.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;

namespace rensaRen.UI
{
    /// <summary>
    /// Interaction logic for BalloonMessage.xaml
    /// </summary>
    public partial class BalloonMessage
    {
        /// <summary>
        /// Text shown when the error link is clicked; when non-empty, it makes the link visible.
        /// </summary>
        private readonly string _exceptionsDetails;
        /// <summary>
        /// When set, the link opens the network problem view instead of plain text.
        /// </summary>
        private readonly Exception _networkException;

        public BalloonMessage(bool menuNotBuild, string message, string errors, string exceptionsDetails, bool showUpdatesHeader, Exception networkException = null)
        {
            InitializeComponent();
            _exceptionsDetails = exceptionsDetails;
            _networkException = networkException;
            // Done after InitializeComponent, so the control's own resource dictionary exists.
            rensaRen.Language.SetLanguageProvider(Resources);

            TbNewPluginsNotInMenu.Visibility = menuNotBuild ? Visibility.Visible : Visibility.Collapsed;
            
            if (!string.IsNullOrEmpty(message))
            {
                StkMessage.Visibility = Visibility.Visible;
                TbText.Text = message;
            }
            else
            {
                StkMessage.Visibility = Visibility.Collapsed;
            }

            // The link appears only when there is something to open: details text or a network
            // exception.
            bool showErrors = !string.IsNullOrEmpty(exceptionsDetails) || networkException != null;
            
            TbErrors.Visibility = string.IsNullOrEmpty(errors) ? Visibility.Collapsed : Visibility.Visible;
            TbErrors.Text = errors;

            TbErrorsLink.Visibility = showErrors ? Visibility.Visible : Visibility.Collapsed;

            // The error block hides only when there is neither error text nor anything behind the
            // link. For example, empty errors with details "x" show the link but not TbErrors.
            StkErrors.Visibility = string.IsNullOrEmpty(errors) && !showErrors ? Visibility.Collapsed : Visibility.Visible;

            TbUpdatesHeader.Visibility = showUpdatesHeader ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BalloonMessage_OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdaterHelpers.IsShowedBalloonMessage = true;
        }

        private void HyperlinkErrors_OnClick(object sender, RoutedEventArgs e)
        {
            if (_networkException != null)
            {
                // The network exception takes priority; the details are passed along with it.
                NotificationService.ShowNetworkProblem(_networkException, _exceptionsDetails);
            }
            else
            {
                NotificationService.ShowTextWithNotepad(_exceptionsDetails);
            }
        }

        private void BtClose_OnClick(object sender, RoutedEventArgs e)
        {
            // Calls the private Close below, which closes the balloon through its TaskbarIcon.
            this.Close();
        }

        private void BalloonMessage_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Close()
        {
            // The balloon is hosted by a TaskbarIcon, which is found from this control and asked
            // to close it.
            TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
            UpdaterHelpers.IsShowedBalloonMessage = false;
        }
    }
}
