/*
 * Shows tray tips, custom balloons, update-result balloons and error windows, running each UI step
 * on the UI thread. When the tray icon is missing or a display call fails, it logs the failure,
 * throttled per operation, instead of throwing. A tip carrying an exception stores it in a shared
 * field, and a single click handler, subscribed on the first such tip, opens details for whichever
 * exception was stored most recently. Only one network problem window is kept open at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using Hardcodet.Wpf.TaskbarNotification;
using rensaRen.UI;
using rensaRen.Web;

namespace rensaRen
{
    public static class NotificationService
    {
        /// <summary>
        /// Overwritten by every ShowTip call, including with null. Clicking an older balloon
        /// therefore shows the latest tip's exception, or nothing.
        /// </summary>
        private static Exception _exceptionForTip;
        /// <summary>
        /// Set only after a successful subscription. It stays false while the tray icon is null, so
        /// a later tip retries.
        /// </summary>
        private static bool _tipClickSubscribed;
        private static NetworkProblemWindow _networkProblemWindow;

        public static async Task ShowTip(string title, string message, BalloonIcon icon, Exception exception = null)
        {
            if (exception == null)
            {
                _exceptionForTip = null;
            }
            else
            {
                SubscribeTipClick();
                _exceptionForTip = exception;
                // With an exception, the original message becomes the title and the body is the
                // localized msg36 text.
                title = message;
                message = Language.GetItem("msg36");
            }

            try
            {
                if (App.IconViewModel == null)
                {
                    LogShowFailure("ShowTip", "tray icon is not created");
                    return;
                }

                await UiThread.InvokeAsync(() => App.IconViewModel.ShowBalloonTip(title, message, icon));
            }
            catch (Exception ex)
            {
                LogShowFailure("ShowTip", ex);
            }
        }

        public static async Task ShowCustom(Func<UIElement> uiElementFactory, PopupAnimation animation, int? timeout = null)
        {
            try
            {
                if (App.IconViewModel == null)
                {
                    LogShowFailure("ShowCustom", "tray icon is not created");
                    return;
                }

                // The factory runs on the UI thread, so the element is created on the thread that
                // will display it.
                await UiThread.InvokeAsync(() => App.IconViewModel.ShowCustomBalloon(uiElementFactory(), animation, timeout));
            }
            catch (Exception ex)
            {
                LogShowFailure("ShowCustom", ex);
            }
        }

        public static async Task ShowUpdateResult(string message, bool menuNotBuild, bool extGeneralFilesUpdated)
        {
            string errors = ErrorsLogger.GetUserErrorsMessage();
            // Nothing is shown when there is neither a message nor any user-facing error.
            if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(errors))
                return;

            if (extGeneralFilesUpdated)
            {
                string extInfo = Language.GetItem("h39");
                // The extension note stands alone when message is empty; otherwise it is added on
                // a new line.
                message = string.IsNullOrEmpty(message) ? extInfo : message + Environment.NewLine + extInfo;
            }

            // Collected before switching to the UI thread and passed into the balloon.
            string exceptionsDetails = ErrorsLogger.GetExceptionsTextForUser();
            var networkException = ErrorsLogger.NetworkException;

            try
            {
                if (App.IconViewModel == null)
                {
                    LogShowFailure("ShowUpdateResult", "tray icon is not created");
                    return;
                }

                await UiThread.InvokeAsync(() =>
                {
                    var resultMessage = new BalloonMessage(menuNotBuild, message, errors, exceptionsDetails, true, networkException);
                    App.IconViewModel.ShowCustomBalloon(resultMessage, PopupAnimation.Fade, null);
                });
            }
            catch (Exception ex)
            {
                LogShowFailure("ShowUpdateResult", ex);
            }
        }

        public static Task ShowNetworkProblem(Exception exception, string additionalDetails = null)
            => UiThread.InvokeAsync(() =>
            {
                try
                {
                    // Closing the previous window raises its Closed handler while the field still
                    // refers to it, which sets the field to null just before the new window is
                    // stored.
                    _networkProblemWindow?.Close();

                    var window = new NetworkProblemWindow(exception, additionalDetails);
                    window.Closed += (_, _) =>
                    {
                        // The reference check stops a late Closed event from an older window
                        // clearing the field that now holds a newer one.
                        if (ReferenceEquals(_networkProblemWindow, window))
                            _networkProblemWindow = null;
                    };

                    _networkProblemWindow = window;
                    window.Show();
                    window.Activate();
                }
                catch (Exception ex)
                {
                    _networkProblemWindow = null;
                    LogShowFailure("ShowNetworkProblem", ex);
                }
            });

        public static void ShowExceptionDetails(Exception exception)
        {
            // Network problems open the dedicated window without awaiting it. Any other exception,
            // or null, is written to a text file and opened instead.
            if (exception is not null && NetworkErrorUtils.IsNetworkProblem(exception))
            {
                ShowNetworkProblem(exception);
                return;
            }

            string exMessage = exception?.ToString() ?? "Exception not captured";
            ShowTextWithNotepad(exMessage);
        }

        public static void ShowHtmlException()
        {
            string htmlExceptionMessage = ErrorsLogger.HtmlExceptionMessage;
            // Skipped when there is no message, the setting is off, one was already shown, or the
            // text contains a 500 error.
            if (string.IsNullOrEmpty(htmlExceptionMessage) ||
                !UpdaterSettings.ShowHtmlExceptionMessage ||
                UpdaterHelpers.IsShowedHtmlExceptionMessage ||
                htmlExceptionMessage.Contains("500 Internal Server Error"))
                return;

            // Cleared before showing, so the same message is not displayed twice.
            ErrorsLogger.ClearHtmlExceptionMessage();
            UiThread.InvokeAsync(() =>
            {
                try
                {
                    new HtmlException(htmlExceptionMessage).ShowDialog();
                }
                catch (Exception exception)
                {
                    LocalLogger.Add(string.Format("ERROR while showing html exception window: {0}", exception));
                    // Resets the shown flag after a failure, so a later message can still be
                    // displayed.
                    UpdaterHelpers.IsShowedHtmlExceptionMessage = false;
                }
            });
        }

        private static void LogShowFailure(string operation, Exception exception)
            => LogShowFailure(operation, exception.GetType().Name + ": " + exception.Message);

        /// <summary>
        /// Each operation has its own throttle key. Repeated failures of one operation are written
        /// at most once per hour by default, while different operations are logged independently.
        /// </summary>
        private static void LogShowFailure(string operation, string reason)
            => LocalLogger.AddThrottled("notification-service:" + operation, "[NOTIFICATIONSERVICE] " + operation + " failed: " + reason);

        public static void ShowTextWithNotepad(string message)
        {
            if (string.IsNullOrEmpty(message))
                message = "NO DATA";
            try
            {
                // Путь временного файла
                string filePath = Path.Combine(UpdaterSettings.TemporaryDirectory, "OpenWithNotepad");

                // Создание папки
                Directory.CreateDirectory(filePath);

                // Запись файла
                filePath = Path.Combine(filePath, Guid.NewGuid() + ".txt");
                File.WriteAllText(filePath, message);

                // Показать его
                Process.Start(filePath);
            }
            catch (Exception exception)
            {
                LocalLogger.Add(string.Format("ERROR while showing text with notepad: {0}", exception));
                // Any failure, from writing the file or starting the process, is logged and also
                // shown in a message box.
                MessageBox.Show(exception.ToString(), "ModPlus", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private static void SubscribeTipClick()
        {
            if (_tipClickSubscribed || App.IconViewModel == null)
                return;

            // The handler reads _exceptionForTip when the click happens, not when it subscribes.
            App.IconViewModel.SubscribeOnTrayBalloonTipClicked(() =>
            {
                if (_exceptionForTip is null)
                    return;

                if (NetworkErrorUtils.IsNetworkProblem(_exceptionForTip))
                {
                    ShowNetworkProblem(_exceptionForTip);
                    return;
                }

                MessageBox.Show(_exceptionForTip.ToString(), "ModPlus updater", MessageBoxButton.OK, MessageBoxImage.Hand);
            });

            _tipClickSubscribed = true;
        }
    }
}
