/*
 * Hosts the menu manager window: UpdaterHelpers.IsMenuManagerOpen is set true on Loaded and
 * cleared on Closed, so it tracks whether the window is open. After the first render the
 * MenuManagerContext held in DataContext is asked to load, and on close it is told to clean up. A
 * load failure is reported, logged and closes the window.
 */
namespace rensaRen.UI
{
    using System.Windows;
    using System.Windows.Controls;
    using Models.MenuManager;
    using Updaters;

    /// <summary>
    /// Interaction logic for MenuManagerWindow.xaml
    /// </summary>
    public partial class MenuManagerWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MenuManagerWindow"/> class.
        /// </summary>
        public MenuManagerWindow()
        {
            InitializeComponent();
            Title = rensaRen.Language.GetItem("cm14");
        }

        /// <summary>
        /// Scroll the tree view to the last group
        /// </summary>
        public void ScrollTreeViewToLastGroup()
        {
            if (TvMenu.Items.Count > 0)
            {
                // Scrolls only when the last item is a MenuGroup whose container already exists;
                // an ungenerated container gives null and the call does nothing.
                if (TvMenu.Items[TvMenu.Items.Count - 1] is MenuGroup lastGroup
                    && TvMenu.ItemContainerGenerator.ContainerFromItem(lastGroup) is TreeViewItem treeViewItem)
                {
                    treeViewItem.BringIntoView();
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdaterHelpers.IsMenuManagerOpen = true;
        }

        private async void MenuManagerWindow_OnContentRendered(object sender, System.EventArgs e)
        {
            try
            {
                // The handler is async void, so this try/catch is the only place a load failure is
                // caught; Close then raises Closed, which clears the open flag.
                await ((MenuManagerContext)DataContext).OnLoaded();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(exception.ToString());
                ErrorsLogger.AddException(exception);
                Close();
            }
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            try
            {
                // The flag is cleared before OnClosed so it stays correct even if OnClosed throws.
                UpdaterHelpers.IsMenuManagerOpen = false;
                ((MenuManagerContext)DataContext).OnClosed();
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(exception.ToString());
                ErrorsLogger.AddException(exception);
            }
        }

        private void Border_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void BtClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
