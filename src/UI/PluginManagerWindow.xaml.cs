/*
 * Code-behind for the plugin manager window, which hands its real work to the PluginManagerContext
 * set as its DataContext. On load it fills the prohibited-plugin list, sets the shared
 * IsPluginManagerOpen flag and awaits the context's OnLoaded. On close it clears the list, resets
 * the flag and awaits OnClosed. A plugin row's button opens its context menu, and the menu items
 * either build a standard menu for that plugin or close this window and open the menu manager.
 * Each handler that can fail shows the exception in a message box and passes it to ErrorsLogger.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using rensaRen.Models.PluginManager;
using rensaRen.Utils;

namespace rensaRen.UI
{
	/// <summary>
	/// Interaction logic for PluginManagerWindow.xaml
	/// </summary>
	public partial class PluginManagerWindow
	{
		/// <summary>
		/// Create new instance
		/// </summary>
		public PluginManagerWindow()
		{
			InitializeComponent();
			Title = rensaRen.Language.GetItem("cm12");
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				PluginUtils.LoadProhibitedPlugins();
				UpdaterHelpers.IsPluginManagerOpen = true;

				// The cast throws if DataContext is not a PluginManagerContext, and that
				// exception, like any from OnLoaded, is handled by the catch below.
				await ((PluginManagerContext)DataContext).OnLoaded();
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.ToString());
				ErrorsLogger.AddException(exception);
				// A failed load closes the window instead of leaving it partly initialized.
				Close();
			}
		}

		private async void Window_Closed(object sender, EventArgs e)
		{
			try
			{
				PluginUtils.ClearProhibitedPlugins();
				UpdaterHelpers.IsPluginManagerOpen = false;

				await ((PluginManagerContext)DataContext).OnClosed();
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.ToString());
				ErrorsLogger.AddException(exception);
			}
		}

		private void Border_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void BtClose_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void BtAddToMenu_OnClick(object sender, RoutedEventArgs e)
		{
			if (sender is Button button
			    && button.ContextMenu is { } contextMenu)
			{
				// A context menu sits outside the button's visual tree and does not inherit its
				// DataContext, so the Plugin is copied over for the menu item handlers, which read
				// it from their own DataContext.
				contextMenu.DataContext = button.DataContext;
				contextMenu.PlacementTarget = button;
				contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				contextMenu.IsOpen = true;
			}
		}

		private async void MiBuildStandardMenu_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is FrameworkElement { DataContext: Plugin plugin })
					await ((PluginManagerContext)DataContext).BuildStandardMenu(plugin);
			}
			catch (Exception exception)
			{
				LocalLogger.Add($"[PLUGINMANAGER] ERROR building standard menu by user request: {exception}");
				MessageBox.Show(exception.ToString());
				ErrorsLogger.AddException(exception);
			}
		}

		private void MiOpenMenuManager_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// If no Plugin is behind the clicked item, the product is null, and that null is
				// passed to OpenMenuManager.
				var product = (sender as FrameworkElement)?.DataContext is Plugin plugin 
					? plugin.Product
					: (Enums.ProductFor?)null;
				LocalLogger.Add($"[PLUGINMANAGER] Switching to menu manager by user request (product: {product})");

				Close();
				// When App.IconViewModel is null the window is still closed, but no menu manager
				// opens.
				App.IconViewModel?.OpenMenuManager(product);
			}
			catch (Exception exception)
			{
				LocalLogger.Add($"[PLUGINMANAGER] ERROR switching to menu manager: {exception}");
				MessageBox.Show(exception.ToString());
				ErrorsLogger.AddException(exception);
			}
		}
	}
}
