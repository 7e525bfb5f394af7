// Stand-in for the outside library GongSolutions.Wpf.DragDrop: only the members rensaRen calls, written from its
// callers; it hands the work on to WPF's own drag and drop (System.Windows.DragDrop.DoDragDrop and the drag events).

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Attached properties that make item controls drag sources and drop targets
    /// </summary>
    public static class DragDrop
    {
        /// <summary>Format under which the dragged item travels in the DataObject.</summary>
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        /// <summary>Stored only: this stand-in draws no drag adorner.</summary>
        public static readonly DependencyProperty UseDefaultDragAdornerProperty = DependencyProperty.RegisterAttached(
            "UseDefaultDragAdorner", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));

        private static Point _dragStart;
        private static object _dragItem;
        private static Adorner _adorner;

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        public static bool GetUseDefaultDragAdorner(UIElement element) => (bool)element.GetValue(UseDefaultDragAdornerProperty);

        public static void SetUseDefaultDragAdorner(UIElement element, bool value) => element.SetValue(UseDefaultDragAdornerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= OnDragSourceMouseDown;
            element.PreviewMouseMove -= OnDragSourceMouseMove;
            if (!(bool)e.NewValue)
                return;
            element.PreviewMouseLeftButtonDown += OnDragSourceMouseDown;
            element.PreviewMouseMove += OnDragSourceMouseMove;
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.PreviewDragEnter -= OnDragEnter;
            element.PreviewDragOver -= OnDragOver;
            element.PreviewDragLeave -= OnDragLeave;
            element.PreviewDrop -= OnDrop;
            if (!(bool)e.NewValue)
                return;
            element.PreviewDragEnter += OnDragEnter;
            element.PreviewDragOver += OnDragOver;
            element.PreviewDragLeave += OnDragLeave;
            element.PreviewDrop += OnDrop;
        }

        private static void OnDragSourceMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The item under the mouse becomes the candidate; nothing is dragged until the mouse moves far enough.
            // As in the library, a press inside a text box, combo box or slider starts no drag.
            _dragStart = e.GetPosition((IInputElement)sender);
            // Only the single item under the mouse is dragged in this stub, whereas the library
            // drags all selected items of a multi-selection.
            _dragItem = IsInInputControl(e.OriginalSource as DependencyObject, (DependencyObject)sender)
                ? null
                : FindContainer(e.OriginalSource as DependencyObject, (DependencyObject)sender)?.DataContext;
        }

        private static bool IsInInputControl(DependencyObject d, DependencyObject root)
        {
            for (; d != null && d != root; d = GetParent(d))
            {
                if (d is TextBoxBase or ComboBox or RangeBase)
                    return true;
            }

            return false;
        }

        private static void OnDragSourceMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            var delta = e.GetPosition((IInputElement)sender) - _dragStart;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var item = _dragItem;
            _dragItem = null;
            System.Windows.DragDrop.DoDragDrop(
                (DependencyObject)sender, new DataObject(DataFormat, item), DragDropEffects.Copy | DragDropEffects.Move);
        }

        private static void OnDragEnter(object sender, DragEventArgs e)
        {
            GetDropHandler((UIElement)sender)?.DragEnter(new DropInfo((UIElement)sender, e));
            OnDragOver(sender, e);
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            var target = (UIElement)sender;
            var dropInfo = new DropInfo(target, e);
            // With no DropHandler set, nothing here changes Effects from None, so no drop is
            // accepted and nothing is inserted. The library instead falls back to its default drop
            // handler, which moves or copies the items itself.
            GetDropHandler(target)?.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
            ShowAdorner(target, dropInfo);
        }

        private static void OnDragLeave(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            GetDropHandler((UIElement)sender)?.DragLeave(new DropInfo((UIElement)sender, e));
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            var dropInfo = new DropInfo((UIElement)sender, e);
            GetDropHandler((UIElement)sender)?.Drop(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void ShowAdorner(UIElement target, DropInfo dropInfo)
        {
            RemoveAdorner();
            if (dropInfo.DropTargetAdorner == null || dropInfo.Effects == DragDropEffects.None || dropInfo.TargetItem == null)
                return;
            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer == null)
                return;

            var bounds = dropInfo.TargetBounds;
            if (dropInfo.DropTargetAdorner == DropTargetAdorners.Insert)
            {
                var y = dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) ? bounds.Bottom : bounds.Top;
                _adorner = new DropTargetInsertionAdorner(target, new Rect(bounds.Left, y, bounds.Width, 0));
            }
            else
            {
                _adorner = new DropTargetHighlightAdorner(target, bounds);
            }

            // The adorner must not become the element under the mouse.
            _adorner.IsHitTestVisible = false;
            layer.Add(_adorner);
        }

        private static void RemoveAdorner()
        {
            if (_adorner != null)
                AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }

        private static DependencyObject GetParent(DependencyObject d) =>
            d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

        /// <summary>The nearest item container above <paramref name="d"/>, up to <paramref name="root"/>.</summary>
        internal static FrameworkElement FindContainer(DependencyObject d, DependencyObject root)
        {
            for (; d != null && d != root; d = GetParent(d))
            {
                if (d is FrameworkElement element && ItemsControl.ItemsControlFromItemContainer(element) != null)
                    return element;
            }

            return null;
        }

        /// <summary>
        /// Drag state for one drag event
        /// </summary>
        private sealed class DropInfo : IDropInfo
        {
            public DropInfo(UIElement target, DragEventArgs e)
            {
                Data = e.Data.GetData(DataFormat);
                var container = FindContainer(e.OriginalSource as DependencyObject, target);
                if (container == null)
                    return;
                TargetItem = container.DataContext;

                // A tree item's own row is its header; its height includes the child items.
                var row = container is TreeViewItem treeViewItem && treeViewItem.Template?.FindName("PART_Header", treeViewItem) is FrameworkElement header
                    ? header
                    : container;
                var y = e.GetPosition(row).Y;
                var height = row.ActualHeight;
                InsertPosition = y < height / 2 ? RelativeInsertPosition.BeforeTargetItem : RelativeInsertPosition.AfterTargetItem;
                if (y > height / 3 && y < height * 2 / 3)
                    InsertPosition |= RelativeInsertPosition.TargetItemCenter;
                TargetBounds = row.TransformToAncestor(target).TransformBounds(new Rect(row.RenderSize));
            }

            public object Data { get; }

            public object TargetItem { get; }

            public RelativeInsertPosition InsertPosition { get; }

            public Type DropTargetAdorner { get; set; }

            public DragDropEffects Effects { get; set; }

            public bool AcceptChildItem { get; set; }

            /// <summary>The target item's row, in the drop target's coordinates.</summary>
            public Rect TargetBounds { get; }
        }
    }

    /// <summary>
    /// Frame around the target item
    /// </summary>
    internal sealed class DropTargetHighlightAdorner(UIElement target, Rect bounds) : Adorner(target)
    {
        protected override void OnRender(DrawingContext drawingContext) =>
            drawingContext.DrawRectangle(null, new Pen(SystemColors.HighlightBrush, 2), bounds);
    }

    /// <summary>
    /// Line before or after the target item
    /// </summary>
    internal sealed class DropTargetInsertionAdorner(UIElement target, Rect line) : Adorner(target)
    {
        protected override void OnRender(DrawingContext drawingContext) =>
            drawingContext.DrawLine(new Pen(SystemColors.HighlightBrush, 2), line.TopLeft, line.TopRight);
    }
}
