// Stand-in for the outside library Hardcodet.Wpf.TaskbarNotification: only the members rensaRen calls, written from
// its callers; it hands the work on to Windows Forms' NotifyIcon (icon, tool tip, balloon tips, clicks) and shows
// custom balloons in a WPF Popup.

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Standard balloon icon (values match Windows Forms' ToolTipIcon)
    /// </summary>
    public enum BalloonIcon
    {
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    /// <summary>
    /// Icon in the notification area
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        /// <summary>NotifyIcon refuses tool tips longer than this.</summary>
        private const int MaxToolTipLength = 63;

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d)._notifyIcon.Text = e.NewValue is string { Length: > MaxToolTipLength } text
                ? text.Substring(0, MaxToolTipLength)
                : (string)e.NewValue));

        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
            nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon));

        public static readonly RoutedEvent PreviewTrayContextMenuOpenEvent = EventManager.RegisterRoutedEvent(
            nameof(PreviewTrayContextMenuOpen), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayContextMenuOpenEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayContextMenuOpen), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>Set on a custom balloon (and inherited by its content): the icon that shows it.</summary>
        private static readonly DependencyProperty ParentTaskbarIconProperty = DependencyProperty.RegisterAttached(
            "ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        private readonly Forms.NotifyIcon _notifyIcon;
        private Popup _balloon;
        private DispatcherTimer _balloonTimer;

        public TaskbarIcon()
        {
            // As in the library, the icon is in the tray from the start (blank until the program sets its own), so
            // a balloon tip shown at once is not dropped.
            _notifyIcon = new Forms.NotifyIcon { Icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(16, 16).GetHicon()), Visible = true };
            _notifyIcon.MouseUp += (_, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right)
                    ShowContextMenu();
            };
            _notifyIcon.MouseDoubleClick += (_, e) =>
            {
                var command = DoubleClickCommand;
                if (e.Button == Forms.MouseButtons.Left && command != null && command.CanExecute(null))
                    command.Execute(null);
            };
            _notifyIcon.BalloonTipClicked += (_, _) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent));
        }

        /// <summary>Raised before the context menu opens.</summary>
        public event RoutedEventHandler PreviewTrayContextMenuOpen
        {
            add => AddHandler(PreviewTrayContextMenuOpenEvent, value);
            remove => RemoveHandler(PreviewTrayContextMenuOpenEvent, value);
        }

        /// <summary>Raised when the context menu has opened.</summary>
        public event RoutedEventHandler TrayContextMenuOpen
        {
            add => AddHandler(TrayContextMenuOpenEvent, value);
            remove => RemoveHandler(TrayContextMenuOpenEvent, value);
        }

        /// <summary>Raised when the user clicks a standard balloon tip.</summary>
        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add => AddHandler(TrayBalloonTipClickedEvent, value);
            remove => RemoveHandler(TrayBalloonTipClickedEvent, value);
        }

        /// <summary>Icon shown in the tray</summary>
        public System.Drawing.Icon Icon
        {
            get => _notifyIcon.Icon;
            set => _notifyIcon.Icon = value;
        }

        /// <summary>Tool tip of the icon (cut to 63 characters)</summary>
        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        /// <summary>Command run on a left double click</summary>
        public ICommand DoubleClickCommand
        {
            get => (ICommand)GetValue(DoubleClickCommandProperty);
            set => SetValue(DoubleClickCommandProperty, value);
        }

        /// <summary>The icon that shows the custom balloon containing <paramref name="d"/>.</summary>
        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject d) => (TaskbarIcon)d.GetValue(ParentTaskbarIconProperty);

        /// <summary>Shows a standard balloon tip.</summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            // The timeout is ignored by current Windows versions.
            _notifyIcon.ShowBalloonTip(10000, title, message, (Forms.ToolTipIcon)symbol);
        }

        /// <summary>Shows <paramref name="balloon"/> above the tray; with a timeout (ms) it closes by itself.</summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            balloon.SetValue(ParentTaskbarIconProperty, this);
            balloon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var workArea = SystemParameters.WorkArea;
            _balloon = new Popup
            {
                Child = balloon,
                PopupAnimation = animation,
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = workArea.Right - balloon.DesiredSize.Width,
                VerticalOffset = workArea.Bottom - balloon.DesiredSize.Height,
            };
            _balloon.IsOpen = true;
            if (timeout.HasValue)
            {
                _balloonTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonTimer.Tick += (_, _) => CloseBalloon();
                _balloonTimer.Start();
            }
        }

        /// <summary>Closes the custom balloon, if one is shown.</summary>
        public void CloseBalloon()
        {
            _balloonTimer?.Stop();
            _balloonTimer = null;
            if (_balloon == null)
                return;
            _balloon.IsOpen = false;
            _balloon.Child = null;
            _balloon = null;
        }

        /// <summary>Removes the icon from the tray.</summary>
        public void Dispose()
        {
            CloseBalloon();
            _notifyIcon.Dispose();
        }

        private void ShowContextMenu()
        {
            RaiseEvent(new RoutedEventArgs(PreviewTrayContextMenuOpenEvent));
            var menu = ContextMenu;
            if (menu == null)
                return;

            // The menu is not in the icon's tree, so it gets the icon's DataContext here.
            menu.DataContext ??= DataContext;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;

            // Without this the menu does not close when the user clicks elsewhere.
            if (PresentationSource.FromVisual(menu) is HwndSource source)
                SetForegroundWindow(source.Handle);
            RaiseEvent(new RoutedEventArgs(TrayContextMenuOpenEvent));
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
