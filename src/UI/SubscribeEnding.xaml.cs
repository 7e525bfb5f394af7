/*
 * Balloon content that shows a subscription-ending message. The constructor fills in the text,
 * sets UpdaterHelpers.IsShowedSubscribeEndingMessage and applies the language resources. A click
 * on the close button or anywhere on the content closes the parent taskbar balloon and clears that
 * flag.
 */
using System.Windows;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;

namespace rensaRen.UI
{
	/// <summary>
	/// Interaction logic for SubscribeEnding.xaml
	/// </summary>
	public partial class SubscribeEnding
	{
		public SubscribeEnding(string message)
		{
			InitializeComponent();
		    TbMessage.Text = message;
		    UpdaterHelpers.IsShowedSubscribeEndingMessage = true;
			rensaRen.Language.SetLanguageProvider(Resources);
		}

		private void BtClose_OnClick(object sender, RoutedEventArgs e)
		{
		   OnClosing();
		}

		private void SubscribeEnding_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
		    OnClosing();
		}

        private void OnClosing()
        {
            TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
            UpdaterHelpers.IsShowedSubscribeEndingMessage = false;
        }
	}
}
