/*
 * Attached behavior that gives a TreeView a selected item that can be bound both ways, which the
 * TreeView's own read-only SelectedItem cannot. A selection made in the tree is written to the
 * attached SelectedItem. A value set on SelectedItem is found in the tree, expanding branches as
 * needed, and is then selected, scrolled into view and focused. The private IsUpdating flag marks
 * each direction while it runs, so the other direction ignores the echo. Setting SelectedItem
 * turns IsEnabled on, which attaches the event handlers, and turning IsEnabled off detaches them.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace rensaRen.UI
{
    public static class TreeViewSelectedItemBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(TreeViewSelectedItemBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static void SetIsEnabled(TreeView treeView, bool value)
        {
            treeView.SetValue(IsEnabledProperty, value);
        }
        public static bool GetIsEnabled(TreeView treeView)
        {
            return (bool)treeView.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Binds two ways by default, so a plain XAML binding receives the tree's selection without
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.RegisterAttached(
                "SelectedItem", typeof(object), typeof(TreeViewSelectedItemBehavior),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        public static void SetSelectedItem(TreeView treeView, object value)
        {
            treeView.SetValue(SelectedItemProperty, value);
        }
        public static object GetSelectedItem(TreeView treeView)
        {
            return treeView.GetValue(SelectedItemProperty);
        }

        /// <summary>
        /// Per-tree reentrancy guard, stored on the tree itself so that several trees do not share
        /// one flag.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached(
                "IsUpdating", typeof(bool), typeof(TreeViewSelectedItemBehavior),
                new PropertyMetadata(default(bool)));

        private static bool GetIsUpdating(DependencyObject d)
        {
            return (bool)d.GetValue(IsUpdatingProperty);
        }
        private static void SetIsUpdating(DependencyObject d, bool value)
        {
            d.SetValue(IsUpdatingProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TreeView treeView) return;

            if (e.NewValue is bool enabled && enabled)
            {
                Hook(treeView);

                var desired = GetSelectedItem(treeView);
                // The selection is queued on the dispatcher because the tree's item containers may
                // not exist yet when the behavior is enabled.
                if (desired != null)
                    treeView.Dispatcher.BeginInvoke(
                        new Action(() => SelectInTree(treeView, desired)));
            }
            else
            {
                Unhook(treeView);
            }
        }

        private static void Hook(TreeView treeView)
        {
            // Removing the handlers before adding them keeps repeated enabling from subscribing
            // twice; removing a handler that was never added does nothing.
            treeView.Loaded -= TreeViewOnLoaded;
            treeView.Unloaded -= TreeViewOnUnloaded;
            treeView.SelectedItemChanged -= TreeViewOnSelectedItemChanged;

            treeView.Loaded += TreeViewOnLoaded;
            treeView.Unloaded += TreeViewOnUnloaded;
            treeView.SelectedItemChanged += TreeViewOnSelectedItemChanged;
        }

        private static void Unhook(TreeView treeView)
        {
            treeView.Loaded -= TreeViewOnLoaded;
            treeView.Unloaded -= TreeViewOnUnloaded;
            treeView.SelectedItemChanged -= TreeViewOnSelectedItemChanged;
        }

        private static void TreeViewOnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TreeView treeView) return;

            // Selecting on Loaded covers a value set before the tree was loaded, when no container
            // could be found for it yet.
            var desired = GetSelectedItem(treeView);
            if (desired != null)
                SelectInTree(treeView, desired);
        }

        private static void TreeViewOnUnloaded(object sender, RoutedEventArgs e) { }

        private static void TreeViewOnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is not TreeView treeView) return;
            if (GetIsUpdating(treeView)) return;

            try
            {
                // While the flag is set, OnSelectedItemChanged treats the change as coming from
                // the tree and does not queue a selection back into it.
                SetIsUpdating(treeView, true);
                SetSelectedItem(treeView, e.NewValue);
            }
            finally
            {
                SetIsUpdating(treeView, false);
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TreeView treeView) return;

            // Setting SelectedItem alone is enough to switch the behavior on.
            if (!GetIsEnabled(treeView))
                SetIsEnabled(treeView, true);

            if (GetIsUpdating(treeView)) return;
            // A null value does not clear the tree's selection; the tree keeps whatever it already
            // has selected.
            if (e.NewValue == null) return;

            treeView.Dispatcher.BeginInvoke(
                new Action(() => SelectInTree(treeView, e.NewValue)));
        }

        private static void SelectInTree(TreeView treeView, object item)
        {
            try
            {
                // Setting IsSelected below raises SelectedItemChanged, and the flag makes that
                // handler skip writing the same item back.
                SetIsUpdating(treeView, true);

                var container = FindContainer(treeView, item);
                if (container != null)
                {
                    container.IsSelected = true;
                    container.BringIntoView();
                    container.Focus();
                }
            }
            finally
            {
                SetIsUpdating(treeView, false);
            }
        }

        private static TreeViewItem FindContainer(ItemsControl root, object item)
        {
            if (root == null || item == null) return null;

            // Fast path: the item is a direct child whose container already exists.
            if (root.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
                return direct;

            // Forces the containers for this level to be generated before they are looked up by
            // index; children without a TreeViewItem container are skipped.
            root.UpdateLayout();

            for (var i = 0; i < root.Items.Count; i++)
            {
                if (root.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem child) continue;

                var wasExpanded = child.IsExpanded;
                // A branch must be expanded for its children's containers to be generated. For
                // example, if the item is under the second of two top-level nodes, the first node
                // is expanded, searched and restored to its earlier state, then the second is
                // expanded and left expanded once the item is found, so the item stays visible.
                child.IsExpanded = true;
                child.UpdateLayout();

                var found = FindContainer(child, item);
                if (found != null)
                    return found;

                child.IsExpanded = wasExpanded;
            }

            return null;
        }
    }
}
