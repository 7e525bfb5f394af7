using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using rensaRen.Enums;
using rensaRen.UI;
using rensaRen.Updaters.UpdateItems;
using rensaRen.Utils;

namespace rensaRen
{
    public partial class Updater
    {
        private async Task<bool> UpdateCui(
            IList<PluginInstallItem> pluginInstallItems,
            ProgressWindow progressWindow,
            TimeLogger timeLogger)
        {
            var result = false;
            // An empty list gives false here.
            var hasInstalledPlugins = pluginInstallItems.Any(p => p.IsInstalled);
            timeLogger.Add($"    Has installed plugins: {hasInstalledPlugins}");
            timeLogger.Add($"    Always rebuild menu: {UpdaterSettings.GetStandardCui}");

            var coreVersion = Assembly.GetExecutingAssembly().GetName().Version;

            var needRunForCreateSwitchableMenu = false;

            if (coreVersion == Version.Parse("16.0.0.0"))
            {
                var swMenuRegValue = RegistryUtils.GetValue("SwitchableMenuUpdateOnRelease");
                // A missing or empty value starts a one-time run. The marker is written at once,
                // before GetStandardCui is checked, so the one-time run is used up even when
                // rebuilding is off in the settings.
                if (string.IsNullOrEmpty(swMenuRegValue))
                {
                    needRunForCreateSwitchableMenu = true;
                    RegistryUtils.SetValue("SwitchableMenuUpdateOnRelease", "True");
                }
            }

            // For example, with no installed items and the marker already set, nothing below runs
            // and the method returns false.
            if (hasInstalledPlugins || needRunForCreateSwitchableMenu)
            {
                if (UpdaterSettings.GetStandardCui)
                {
                    timeLogger.Add("    Menu rebuilding started");

                    LocalLogger.Add("Menu rebuilding started");

                    // The progress window may be null when no progress dialog is shown. Its text
                    // is changed through UiThread because the control belongs to the UI thread.
                    if (progressWindow != null)
                    {
                        await UiThread.InvokeAsync(() =>
                        {
                            progressWindow.TbProgress.Text = Language.GetItem("msg8");
                        });
                    }

                    // Any item for the product counts here, installed or not. This is what lets
                    // the one-time switchable-menu run rebuild a menu when no item is installed.
                    if (_productStorage.Autocad.Count != 0 &&
                        pluginInstallItems.Any(i => i.ProductFor == ProductFor.AutoCAD))
                    {
                        // The rebuilds run one after another. A failure for one product does not
                        // stop the others from being tried.
                        var res = await MenuUtils.SetStandardMenu(ProductFor.AutoCAD);
                        if (res)
                        {
                            _updateMessage.AddMessageAboutRebuildMenu("AutoCAD");
                            LocalLogger.Add("AutoCAD menu rebuilt");
                        }
                        else
                        {
                            // All three products report the same "err1" text, so the message does
                            // not name the product that failed.
                            ErrorsLogger.AddUserError(Language.GetItem("err1"));
                        }
                    }
                    else
                    {
                        timeLogger.Add("    There is no AutoCAD programms");
                        LocalLogger.Add("No AutoCAD products - menu rebuild skipped");
                    }

                    if (_productStorage.Revit.Count != 0 &&
                        pluginInstallItems.Any(i => i.ProductFor == ProductFor.Revit))
                    {
                        var res = await MenuUtils.SetStandardMenu(ProductFor.Revit);
                        if (res)
                        {
                            _updateMessage.AddMessageAboutRebuildMenu("Revit");
                            LocalLogger.Add("Revit menu rebuilt");
                        }
                        else
                        {
                            ErrorsLogger.AddUserError(Language.GetItem("err1"));
                        }
                    }
                    else
                    {
                        timeLogger.Add("    There is no Revit programms");
                        LocalLogger.Add("No Revit products - menu rebuild skipped");
                    }

                    if (_productStorage.Nanocad.Count != 0 &&
                        pluginInstallItems.Any(i => i.ProductFor == ProductFor.nanoCAD))
                    {
                        var res = await MenuUtils.SetStandardMenu(ProductFor.nanoCAD);
                        if (res)
                        {
                            _updateMessage.AddMessageAboutRebuildMenu("nanoCAD");
                            LocalLogger.Add("nanoCAD menu rebuilt");
                        }
                        else
                        {
                            ErrorsLogger.AddUserError(Language.GetItem("err1"));
                        }
                    }
                    else
                    {
                        timeLogger.Add("    There is no nanoCAD programms");
                        LocalLogger.Add("No nanoCAD products - menu rebuild skipped");
                    }
                }
                else if (hasInstalledPlugins)
                {
                    // menu is not rebuilt — tell the caller so it can show
                    // "New plugins installed, but no menu rebuild"
                    result = true;

                    LocalLogger.Add("New plugins installed, but menu rebuilding is disabled in settings");
                }
            }

            // The result stays false after any rebuild attempt, successful or not, and when
            // nothing was needed.
            return result;
        }
    }
}
