/*
 * Shows the new-plugins window to the user unless the pass is quiet or auto-install is on, and
 * makes every caller wait until that window is closed.
 */
namespace rensaRen.Utils
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using rensaRen.Updaters.UpdateItems;
    using UI;

    /// <summary>
    /// Сервис для отображения сообщения об обнаружении новых плагинов
    /// </summary>
    internal class NewPluginsShowService
    {
        /// <summary>
        /// The open window, or null. It is set on the UI thread and cleared by the Closed handler.
        /// </summary>
        private static NewPlugins? _win;

        public static async Task Request(List<PluginInstallItem> installItems, bool quiet)
        {
            // Если нет новых плагинов или проход тихий - выход
            if (installItems.Count == 0 || quiet)
                return;

            // Если установлен флаг "Устанавливать плагины принудительно"
            if (UpdaterSettings.AutoInstallNewPlugins)
                return;

            // A request made while the window is open only activates it, and the new items are not
            // shown.
            if (_win == null)
            {
                UpdaterHelpers.IsAskingUserForInstallNewFunctions = true;
                await UiThread.InvokeAsync(() =>
                {
                    _win = new NewPlugins(installItems);
                    _win.Closed += WinOnClosed;
                    _win.Show();
                });
            }
            else
            {
                await UiThread.InvokeAsync(() =>
                {
                    _win?.Activate();
                });
            }

            // Polls every 100 ms until the Closed handler clears the field, so each caller's await
            // completes only after the window closes.
            while (_win != null)
            {
                await Task.Delay(100);
            }
        }

        private static void WinOnClosed(object? sender, System.EventArgs e)
        {
            _win = null;
            UpdaterHelpers.IsAskingUserForInstallNewFunctions = false;
        }
    }
}
