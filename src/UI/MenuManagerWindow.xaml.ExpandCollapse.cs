/*
 * Recursively expands or collapses every realized node of a tree view, and wires both walks to the
 * menu window's expand and collapse buttons. The public overloads take the TreeView and hand each
 * top-level container to the private TreeViewItem overloads, which recurse through the child
 * containers. Each level calls UpdateLayout before asking the ItemContainerGenerator for
 * containers, because a container that has not been generated comes back null and is skipped.
 */
namespace rensaRen.UI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class MenuManagerWindow
    {
        /// <summary>
        /// Expand all items in <see cref="TreeView" />
        /// </summary>
        /// <param name="treeView"><see cref="TreeView" /></param>
        public static void ExpandAll(TreeView treeView)
        {
            // A null tree is a caller error here, unlike the private overloads, which return
            // quietly on null.
            if (treeView == null)
            {
                throw new ArgumentNullException(nameof(treeView));
            }

            // Forces container generation so ContainerFromIndex can return the top-level items;
            // without it a freshly loaded tree yields null containers and nothing changes.
            treeView.UpdateLayout();

            for (var i = 0; i < treeView.Items.Count; i++)
            {
                var treeItem = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (treeItem != null)
                {
                    ExpandAll(treeItem);
                }
            }
        }

        /// <summary>
        /// Collapse all items in <see cref="TreeView" />
        /// </summary>
        /// <param name="treeView"><see cref="TreeView" /></param>
        public static void CollapseAll(TreeView treeView)
        {
            if (treeView == null)
            {
                throw new ArgumentNullException(nameof(treeView));
            }

            treeView.UpdateLayout();

            for (var i = 0; i < treeView.Items.Count; i++)
            {
                var treeItem = treeView.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (treeItem != null)
                {
                    CollapseAll(treeItem);
                }
            }
        }

        /// <summary>
        /// Expand <see cref="TreeViewItem" />
        /// </summary>
        /// <param name="item"><see cref="TreeViewItem" /></param>
        private static void ExpandAll(TreeViewItem item)
        {
            if (item == null)
            {
                return;
            }

            // Expanding before UpdateLayout makes the generator create this item's child
            // containers, so the loop below can go one level deeper on each call.
            item.IsExpanded = true;
            item.UpdateLayout();

            for (var i = 0; i < item.Items.Count; i++)
            {
                var childItem = item.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (childItem != null)
                {
                    ExpandAll(childItem);
                }
            }
        }

        /// <summary>
        /// Collapse <see cref="TreeViewItem" />
        /// </summary>
        /// <param name="item"><see cref="TreeViewItem" /></param>
        private static void CollapseAll(TreeViewItem item)
        {
            if (item == null)
            {
                return;
            }

            // Children are collapsed first and this item last, while its child containers still
            // exist; items whose children were never generated return null and are left alone,
            // which is harmless because they were never expanded.
            item.UpdateLayout();

            for (var i = 0; i < item.Items.Count; i++)
            {
                var childItem = item.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (childItem != null)
                {
                    CollapseAll(childItem);
                }
            }

            item.IsExpanded = false;
        }

        private void CollapseMenu_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                CollapseAll(TvMenu);
            }
            catch (Exception exception)
            {
                // Any failure is shown with its full text and logged, and the window stays open.
                MessageBox.Show(exception.ToString(), "ModPlus", MessageBoxButton.OK, MessageBoxImage.Hand);
                ErrorsLogger.AddException(exception);
            }
        }

        private void ExpandMenu_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                ExpandAll(TvMenu);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.ToString(), "ModPlus", MessageBoxButton.OK, MessageBoxImage.Hand);
                ErrorsLogger.AddException(exception);
            }
        }
    }
}
