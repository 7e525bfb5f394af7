/*
 * Removes leftover files and folders from an installation tree rooted at UpdaterSettings.CurDir.
 * The targets are superseded plugin folders, DLLs for dropped host versions, pending-overwrite
 * files, obsolete shared libraries, old Revit .addin manifests and day-old temporary items. Clean
 * is the only public entry, and it runs a fixed list of private removal steps in order. Most steps
 * build their paths from UpdaterSettings and delete through FileUtil.DeleteFileWithRetry or
 * Directory.Delete. Failures are contained at two levels: SafeExecute wraps single deletions so a
 * loop moves on to the next item, and Clean's loop catches whatever a step throws so the remaining
 * steps still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using rensaRen.Utils;

namespace rensaRen
{
    /// <summary>
    /// Holds no mutable state, only the readonly name lists used by RemoveOldPlugins; every step
    /// re-reads the disk when it runs.
    /// </summary>
    internal static class Cleaner
    {
        /// <summary>Clean old dlls</summary>
        public static void Clean()
        {
            // This outer SafeExecute only catches failures outside the per-step try, such as in
            // the log calls; a step's own exception never reaches it because the loop below
            // catches it first.
            SafeExecute(() =>
            {
                LocalLogger.Add("[CLEANER] Cleanup started");

                // Steps run in this list order. RemoveOldPlugins runs before
                // RemoveAutocadFunctionsIfHasItInSubdirectory, so AutoCAD folders it has already
                // removed are no longer among the names the later step collects.
                var actions = new List<Action>
                {
                    // Remove cleaner
                    RemoveCleaner,

                    // old plugins
                    RemoveOldPlugins,

                    // Remove DLLs for unsupported products
                    RemoveUnsupportedAutocadPlugins,
                    RemoveUnsupportedRevitPlugins,
                    RemoveUnsupportedRengaPlugins,

                    // Files with the PendingOverwrite extension
                    RemovePendingOverwriteFiles,

                    // old files on the top Extensions directory
                    RemoveOldDlls,

                    // Remove old DragAndDrop library
                    RemoveOldDragAndDrop,

                    RemoveAutocadFunctionsIfHasItInSubdirectory,

                    // Remove old .addin files
                    RemoveOldRevitAddins,

                    // Remove old ClosesXML library
                    RemoveOldClosedXML,

                    // Remove mpConfig
                    RemoveConfigurator,

                    // Notes core library
                    RemoveNotesCoreDll,

                    // Before installation temporary files
                    RemoveStaleTemporaryFiles
                };

                // Each step gets its own try, so a step that throws, for example from
                // Directory.GetFiles on a missing folder, loses only the rest of that step.
                foreach (Action action in actions)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        // action.Method.Name is the name of the method group in the list, for
                        // example RemoveOldDlls, which identifies the failing step; SafeExecute's
                        // log line carries no such name.
                        LocalLogger.Add($"[CLEANER] ERROR in {action.Method.Name}: {exception.GetType().Name}: {exception.Message}");
                    }
                }

                LocalLogger.Add("[CLEANER] Cleanup finished");
            });
        }

        /// <summary>
        /// Folder-name fragments for RemoveOldPlugins. A subdirectory of Functions/AutoCAD is
        /// deleted when its full path contains any of them, so matching is by substring, not by
        /// exact name.
        /// </summary>
        private static readonly string[] AutocadPluginDirectoriesToDelete = new[]
        {
            // Dimensions — moved into one function
            "mpDimJustf", // Replaced with mpDimPrefSuf

            // Text — moved into one function
            "mpTxtUnderline", "mpTxtBreak", // Replaced with mpTxtChanger
            
            // Removed function mpDBviewer
            "mpDBviewer"
        };

        /// <summary>
        /// Same substring matching, applied to the subdirectories of Functions/Revit.
        /// </summary>
        private static readonly string[] RevitPluginDirectoriesToDelete = new[]
        {
            // Is not supported by the current version of API or does not work correctly
            "mprExportSheetsToDwg"
        };

        /// <summary>
        /// Same substring matching, applied to the subdirectories of Functions/Renga.
        /// </summary>
        private static readonly string[] RengaFunctionsDirectoriesToDelete = new[]
        {
            "mrLastHidden"
        };

        /// <summary>Delete mpCleaner for next update</summary>
        private static void RemoveCleaner()
        {
            // Kill process mpCleaner
            UpdaterHelpers.KillProcessesInCurrentSession("mpCleaner");

            // The executable is deleted only after the process kill above, because a running
            // executable's file can't be deleted on Windows.
            string cleanerPath = Path.Combine(UpdaterSettings.ExtensionsDirectory, "mpCleaner.exe");
            if (File.Exists(cleanerPath))
            {
                FileUtil.DeleteFileWithRetry(cleanerPath, 5, 100);
            }
        }

        /// <summary>
        /// Checks each host folder for existence first and then examines only its top-level
        /// subdirectories. Example: with Functions/AutoCAD/mpTxtBreak present, its full path
        /// contains "mpTxtBreak", so the folder and its contents are removed recursively; a folder
        /// named mpTxtBreakOld would match too.
        /// </summary>
        private static void RemoveOldPlugins()
        {
            // AutoCAD
            var autoCadDir = Path.Combine(UpdaterSettings.CurDir, "Functions", "AutoCAD");
            if (Directory.Exists(autoCadDir))
            {
                var subDirectories = Directory.GetDirectories(autoCadDir);
                foreach (var directory in subDirectories)
                {
                    foreach (var dirToDelete in AutocadPluginDirectoriesToDelete)
                    {
                        // Contains is case-sensitive and is tested against the whole path,
                        // including the CurDir part. A failed delete is logged by SafeExecute and
                        // the loops continue with the next folder.
                        if (directory.Contains(dirToDelete))
                            SafeExecute(() =>
                            {
                                Directory.Delete(directory, true);
                            });
                    }
                }
            }

            // Revit
            var revitDir = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit");
            if (Directory.Exists(revitDir))
            {
                var subDirectories = Directory.GetDirectories(revitDir);
                foreach (var directory in subDirectories)
                {
                    foreach (var dirToDelete in RevitPluginDirectoriesToDelete)
                    {
                        if (directory.Contains(dirToDelete))
                            SafeExecute(() =>
                            {
                                Directory.Delete(directory, true);
                            });
                    }
                }
            }

            // Renga
            var rengaDir = Path.Combine(UpdaterSettings.CurDir, "Functions", "Renga");
            if (Directory.Exists(rengaDir))
            {
                var subDirectories = Directory.GetDirectories(rengaDir);
                foreach (var directory in subDirectories)
                {
                    foreach (var dirToDelete in RengaFunctionsDirectoriesToDelete)
                    {
                        if (directory.Contains(dirToDelete))
                            SafeExecute(() =>
                            {
                                Directory.Delete(directory, true);
                            });
                    }
                }
            }
        }

        /// <summary>Removes AutoCAD plug-ins for old versions</summary>
        private static void RemoveUnsupportedAutocadPlugins()
        {
            // Searches all of Functions recursively, not only the AutoCAD folder, so any DLL whose
            // path contains _2010, _2011 or _2012 is removed. Example: mpX_2011.dll is deleted and
            // mpX_2013.dll is kept. If Functions does not exist, GetFiles throws and Clean's loop
            // logs the error for this step.
            string[] dlls = Directory.GetFiles(
                Path.Combine(UpdaterSettings.CurDir, "Functions"),
                "*.dll",
                SearchOption.AllDirectories);
            foreach (string file in dlls)
            {
                if (file.Contains("_2010") || file.Contains("_2011") || file.Contains("_2012"))
                {
                    SafeExecute(() =>
                    {
                        FileUtil.DeleteFileWithRetry(file);
                    });
                }
            }
        }

        /// <summary>Removes the plugin for Revit for deprecated versions</summary>
        private static void RemoveUnsupportedRevitPlugins()
        {
            // Delete files *_2015, *_2016, *_2017 and *_2018
            var revitDllDir = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit");
            if (Directory.Exists(revitDllDir))
            {
                string[] dlls = Directory.GetFiles(
                    revitDllDir,
                    "*.dll",
                    SearchOption.AllDirectories);
                foreach (string file in dlls)
                {
                    // Version tags are matched anywhere in the full path. mprCommands_2019.dll is
                    // the one 2019 file that is also removed, and only by an exact, case-sensitive
                    // file-name match; other _2019 DLLs are kept.
                    if (file.Contains("_2015") ||
                        file.Contains("_2016") ||
                        file.Contains("_2017") ||
                        file.Contains("_2018"))
                    {
                        SafeExecute(() =>
                        {
                            FileUtil.DeleteFileWithRetry(file);
                        });
                    }
                    else
                    {
                        if (Path.GetFileName(file) == "mprCommands_2019.dll")
                            SafeExecute(() =>
                            {
                                FileUtil.DeleteFileWithRetry(file);
                            });
                    }
                }
            }

            // Remove plugins without support
            var removedPlugins = new List<string>();

            // ViewIn3D is replaced with mprViewIn3D
            var ost3D = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "ostViewIn3D");
            // Each old folder is queued only when its replacement folder also exists, so users
            // without the replacement keep the old plugin. Example: ostViewIn3D is removed only if
            // mprViewIn3D is present.
            var mp3D = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprViewIn3D");
            if (Directory.Exists(ost3D) && Directory.Exists(mp3D))
                removedPlugins.Add(ost3D);

            // SolidRebars is replaced with mprRebarSolidAndVisible
            var oldMm = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mmRebarSolidAndVisible");
            var newMp = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprRebarSolidAndVisible");
            if (Directory.Exists(oldMm) && Directory.Exists(newMp))
                removedPlugins.Add(oldMm);

            // mprScheduleLookup
            var oldWhsh = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "whshScheduleLookup");
            var newMp2 = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprScheduleLookup");
            if (Directory.Exists(oldWhsh) && Directory.Exists(newMp2))
                removedPlugins.Add(oldWhsh);

            // mprNumbering
            var oldMmNum = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mmOrderMarking");
            var newMpNum = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprNumbering");
            if (Directory.Exists(oldMmNum) && Directory.Exists(newMpNum))
                removedPlugins.Add(oldMmNum);

            // Rename in family
            var oldZfi = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "zfiFamilyRenameTool");
            var newMp3 = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprRenameInFamily");
            if (Directory.Exists(oldZfi) && Directory.Exists(newMp3))
                removedPlugins.Add(oldZfi);

            // Delete files in collected folders
            foreach (var directory in removedPlugins)
            {
                // Files are deleted one by one first, with each failure logged, so a single locked
                // file does not stop removal of the others. The recursive Directory.Delete then
                // removes what remains; its exception is dropped without logging, which leaves a
                // partly emptied folder in place.
                var files =
                    Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                    SafeExecute(() =>
                    {
                        FileUtil.DeleteFileWithRetry(file);
                    });

                try
                {
                    Directory.Delete(directory, true);
                }
                catch
                {
                    // ignore
                }
            }

            // mmOrderMarking settings
            string oldMpOrder = Path.Combine(UpdaterSettings.UserDataDirectory, "mmOrderMarking.xml");
            string newMpOrder = Path.Combine(UpdaterSettings.UserDataDirectory, "mprNumbering.xml");
            // Renames mmOrderMarking.xml to mprNumbering.xml in the user data folder only when the
            // new name is absent, so an existing mprNumbering.xml is never replaced. A failed move
            // is ignored.
            if (File.Exists(oldMpOrder) && !File.Exists(newMpOrder))
            {
                try
                {
                    File.Move(oldMpOrder, newMpOrder);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>Remove the Renga plugin for deprecated version</summary>
        private static void RemoveUnsupportedRengaPlugins()
        {
            // Delete files without a version suffix
            var rengaDllDir = Path.Combine(UpdaterSettings.CurDir, "Functions", "Renga");
            // If there is no Renga folder, there is nothing to check, and GetFiles below would
            // otherwise throw.
            if (!Directory.Exists(rengaDllDir))
                return;

            string[] dlls = Directory.GetFiles(
                rengaDllDir,
                "*.dll",
                SearchOption.AllDirectories);
            foreach (var file in dlls)
            {
                // Only the file name is tested, so underscores in folder names don't matter.
                // Example: mrPlugin.dll is deleted, while mrPlugin_1.dll stays.
                if (!Path.GetFileName(file).Contains("_"))
                    SafeExecute(() =>
                    {
                        FileUtil.DeleteFileWithRetry(file);
                    });
            }
        }

        /// <summary>Deleting files with the extension .PendingOverwrite</summary>
        private static void RemovePendingOverwriteFiles()
        {
            // Searches recursively under all of CurDir. Every such file is deleted regardless of
            // its age or of whether a matching target file exists beside it.
            foreach (var file in Directory.GetFiles(UpdaterSettings.CurDir, "*.PendingOverwrite",
                         SearchOption.AllDirectories))
            {
                SafeExecute(() =>
                {
                    FileUtil.DeleteFileWithRetry(file);
                });
            }
        }

        /// <summary>Deleting old dlls in the Extensions directory</summary>
        private static void RemoveOldDlls()
        {
            // Holds whole file names, not extensions. Each entry is compared exactly with the
            // lowercased file name, so an entry must be written in lower case to ever match.
            string[] extensionsToDelete =
            {
                "test.txt",
                "ionic.zip.dll",
                "modplus_2010.dll",
                "modplus_2011.dll",
                "modplus_2012.dll",
                "htmlagilitypack.dll",
                "newtonsoft.json.dll",
                "controlzex.dll",
                "mahapps.metro.dll",
                "modplusiconpacks.dll",
                "system.windows.interactivity.dll",
                "hardcodet.wpf.taskbarnotification.dll",
                "modplus_revit_2015.dll",
                "modplus_revit_2016.dll",
                "modplus_revit_2017.dll",
                "modplus_revit_2018.dll",
                "modplus_revit_2017.xml",
                "modplus_revit_2018.xml",
                "epplus.dll",
                "epplus.xml",
                "yandex.metrica.net.dll",
                "microsoft.xaml.behaviors.dll",
                "microsoft.xaml.behaviors.pdb",
                "modplus_renga.dll",
                "modplus_renga.pdb",
                "modplus_renga.xml",
                "system.runtime.serialization.formatters.dll"
            };
            // Reads only the top level of Extensions; files in its subfolders are untouched. If
            // Extensions is missing, GetFiles throws, the step ends here and the CurDir pass below
            // does not run.
            var extDirFiles = Directory.GetFiles(
                Path.Combine(UpdaterSettings.CurDir, "Extensions"), "*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in extDirFiles)
            {
                SafeExecute(() =>
                {
                    var fileInfo = new FileInfo(file);
                    foreach (var fileToDelete in extensionsToDelete)
                    {
                        // Example: Newtonsoft.Json.dll lowercases to newtonsoft.json.dll and is
                        // deleted. The break stops the scan after the first match, since a file
                        // can be deleted only once.
                        if (fileToDelete == fileInfo.Name.ToLower())
                        {
                            FileUtil.DeleteFileWithRetry(file);
                            break;
                        }
                    }
                });
            }

            string[] topDirFilesToDelete =
            {
                "top_test.txt"
            };
            // Same exact lowercase match, applied only to the files directly in CurDir.
            var topDirFiles = Directory.GetFiles(
                UpdaterSettings.CurDir, "*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in topDirFiles)
            {
                SafeExecute(() =>
                {
                    var fileInfo = new FileInfo(file);
                    foreach (var fileToDelete in topDirFilesToDelete)
                    {
                        if (fileToDelete == fileInfo.Name.ToLower())
                        {
                            FileUtil.DeleteFileWithRetry(file);
                            break;
                        }
                    }
                });
            }
        }

        /// <summary>Remove old DragAndDrop library</summary>
        private static void RemoveOldDragAndDrop()
        {
            // The old library is removed only when ModPlus.GongSolutions.Wpf.DragDrop.dll is
            // already present. If either DLL is missing, nothing is touched.
            string oldDragDropDll = Path.Combine(UpdaterSettings.CurDir, "Extensions", "GongSolutions.Wpf.DragDrop.dll");
            if (!File.Exists(oldDragDropDll))
                return;
            string newDragDropDll = Path.Combine(UpdaterSettings.CurDir, "Extensions", "ModPlus.GongSolutions.Wpf.DragDrop.dll");
            if (!File.Exists(newDragDropDll))
                return;

            // The .xml is deleted only after the DLL delete returns without throwing; an exception
            // here ends the step and Clean logs it.
            FileUtil.DeleteFileWithRetry(oldDragDropDll);
            string oldDragDropXml = Path.Combine(UpdaterSettings.CurDir, "Extensions", "GongSolutions.Wpf.DragDrop.xml");
            if (File.Exists(oldDragDropXml))
                FileUtil.DeleteFileWithRetry(oldDragDropXml);
        }

        /// <summary>
        /// Deletes top-level folders in Functions that share a name with a folder inside
        /// Functions/AutoCAD. Example: with Functions/AutoCAD/mpFoo present, Functions/mpFoo is
        /// removed recursively, while Functions/Revit stays unless Functions/AutoCAD/Revit exists.
        /// </summary>
        private static void RemoveAutocadFunctionsIfHasItInSubdirectory()
        {
            var functionsDirectory = Path.Combine(UpdaterSettings.CurDir, "Functions", "AutoCAD");
            if (!Directory.Exists(functionsDirectory))
                return;

            var directories = new List<string>();
            var directoriesInside = Directory.GetDirectories(functionsDirectory, "*", SearchOption.TopDirectoryOnly);
            foreach (var directoryInside in directoriesInside)
            {
                var dirInfo = new DirectoryInfo(directoryInside);
                // Only the last path segment is kept, so the comparison below is by bare folder
                // name.
                directories.Add(dirInfo.Name);
            }

            // With no AutoCAD subfolders there are no names to match, so Functions is not listed
            // at all.
            if (!directories.Any())
                return;

            var dirs = Directory.GetDirectories(
                Path.Combine(UpdaterSettings.CurDir, "Functions"), "*", SearchOption.TopDirectoryOnly).ToList();
            foreach (var directory in dirs)
            {
                var info = new DirectoryInfo(directory);
                // List.Contains compares strings ordinally and case-sensitively, so mpFoo and
                // MpFoo don't match.
                if (directories.Contains(info.Name))
                {
                    SafeExecute(() =>
                    {
                        Directory.Delete(directory, true);
                    });
                }
            }
        }

        /// <summary>
        /// For each dropped Revit version, deletes ModPlus manifests from the add-in folder that
        /// SupportedProducts returns for that version. Folders that don't exist are skipped.
        /// </summary>
        private static void RemoveOldRevitAddins()
        {
            string[] versions = { "2015", "2016", "2017", "2018" };
            foreach (var version in versions)
            {
                var addinFolder = SupportedProducts.Products.RevitAddinsLocation.GetAddinFolder(version, false);
                if (!Directory.Exists(addinFolder))
                    continue;
                var addinFiles = Directory.GetFiles(addinFolder, "*.addin", SearchOption.TopDirectoryOnly);
                foreach (var file in addinFiles)
                {
                    // Substring test on the full path: ModPlus.addin itself matches, and so does
                    // any manifest whose name ends in it. Other manifests in the same folder are
                    // left alone.
                    if (!file.Contains("ModPlus.addin"))
                        continue;
                    SafeExecute(() =>
                    {
                        FileUtil.DeleteFileWithRetry(file);
                    });
                }
            }
        }

        /// <summary>Remove some files of old ClosedXML library (if all plug-ins are new version)</summary>
        private static void RemoveOldClosedXML()
        {
            // Exact, case-sensitive file names in Extensions. They are deleted only after every
            // version gate below passes.
            string[] toDelete =
            {
                "ModPlus.ClosedXML.dll", "ModPlus.ClosedXML.xml", "DocumentFormat.OpenXml.dll",
                "ModPlus.ExcelNumberFormat.dll", "ModPlus.ExcelNumberFormat.xml", "ModPlus.BouncyCastle.xml",
                "Microsoft.Bcl.HashCode.dll", "System.Buffers.dll", "System.IO.Packaging.dll", "System.Memory.dll",
                "System.Numerics.Vectors.dll", "System.Runtime.CompilerServices.Unsafe.dll"
            };
            // check ModPlusAPI
            var apiDll = Path.Combine(UpdaterSettings.CurDir, "Extensions", "ModPlusAPI.dll");
            // Each gate returns early and leaves the libraries in place. System.Version compares
            // component by component numerically.
            if (!File.Exists(apiDll))
                return;

            // if ModPlusAPI version is not greater than 29.0.0.0 — can't delete dlls because it depends on ClosedXML
            if (Version.Parse(FileVersionInfo.GetVersionInfo(apiDll).FileVersion) <= Version.Parse("29.0.0.0"))
                return;

            // if mprExportToExcel version is not greater than 2.1.3.0 — can't delete dlls because this plugin depends on ClosedXML
            string mpExportToExcelLastPluginVersionDll = Directory
                .EnumerateFiles(
                    Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprExportToExcel"),
                    "*.dll")
                .FirstOrDefault();
            // Only the first DLL that EnumerateFiles yields in the plugin folder is
            // version-checked. If the folder itself is missing, EnumerateFiles throws and the step
            // ends through Clean's catch with nothing deleted. A null or malformed FileVersion
            // likewise makes Version.Parse throw.
            if (string.IsNullOrEmpty(mpExportToExcelLastPluginVersionDll) ||
                !File.Exists(mpExportToExcelLastPluginVersionDll))
                return;
            if (Version.Parse(FileVersionInfo.GetVersionInfo(mpExportToExcelLastPluginVersionDll).FileVersion) <=
                Version.Parse("2.1.3.0"))
                return;

            // if mprExcelImport version is not greater than 1.6.1.0 — can't delete dlls because this plugin depends on ClosedXML
            string mpExcelImportLastPluginVersionDll = Directory
                .EnumerateFiles(
                    Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprExcelImport"),
                    "*.dll")
                .FirstOrDefault();
            if (string.IsNullOrEmpty(mpExcelImportLastPluginVersionDll) ||
                !File.Exists(mpExcelImportLastPluginVersionDll))
                return;
            if (Version.Parse(FileVersionInfo.GetVersionInfo(mpExcelImportLastPluginVersionDll).FileVersion) <=
                Version.Parse("1.6.1.0"))
                return;

            // if mprParametrization version is not greater than 3.10.4.0 — can't delete dlls because this plugin depends on ClosedXML
            string mprParametrizationLastPluginVersionDll = Directory
                .EnumerateFiles(
                    Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprParametrization"),
                    "*.dll")
                .FirstOrDefault();
            if (string.IsNullOrEmpty(mprParametrizationLastPluginVersionDll) ||
                !File.Exists(mprParametrizationLastPluginVersionDll))
                return;
            if (Version.Parse(FileVersionInfo.GetVersionInfo(mprParametrizationLastPluginVersionDll).FileVersion) <=
                Version.Parse("3.10.4.0"))
                return;

            // Lists only the top level of Extensions, and each file is tested by its bare name
            // against toDelete.
            var files = Directory.GetFiles(
                Path.Combine(UpdaterSettings.CurDir, "Extensions"));
            foreach (var file in files)
            {
                SafeExecute(() =>
                {
                    if (toDelete.Contains(Path.GetFileName(file)))
                        FileUtil.DeleteFileWithRetry(file);
                });
            }
        }

        /// <summary>
        /// Removes ModPlusNotesCore.dll and its .pdb once neither Notes plugin can still use them.
        /// Each flag ends true when the plugin folder is missing, when it holds no DLL, or when its
        /// first DLL has a file version at or above the threshold. Unlike RemoveOldClosedXML, an
        /// equal version already qualifies here.
        /// </summary>
        private static void RemoveNotesCoreDll()
        {
            string notesCoreDll = Path.Combine(UpdaterSettings.CurDir, "Extensions", "ModPlusNotesCore.dll");
            if (!File.Exists(notesCoreDll))
                return;

            bool acadPluginDeleted = false;
            bool revitPluginDeleted = false;

            var directory = Path.Combine(UpdaterSettings.CurDir, "Functions", "AutoCAD", "mpNotes");
            if (Directory.Exists(directory))
            {
                string oldPluginExist = Directory
                    .EnumerateFiles(directory, "*.dll")
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(oldPluginExist) || !File.Exists(oldPluginExist))
                {
                    acadPluginDeleted = true;
                }
                else
                {
                    if (Version.Parse(FileVersionInfo.GetVersionInfo(oldPluginExist).FileVersion) >=
                        Version.Parse("3.2.8.0"))
                    {
                        acadPluginDeleted = true;
                    }
                }
            }
            else
            {
                acadPluginDeleted = true;
            }

            directory = Path.Combine(UpdaterSettings.CurDir, "Functions", "Revit", "mprNotes");
            if (Directory.Exists(directory))
            {
                string oldPluginExist = Directory
                    .EnumerateFiles(directory, "*.dll")
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(oldPluginExist) || !File.Exists(oldPluginExist))
                {
                    revitPluginDeleted = true;
                }
                else
                {
                    if (Version.Parse(FileVersionInfo.GetVersionInfo(oldPluginExist).FileVersion) >=
                        Version.Parse("1.6.9.0"))
                    {
                        revitPluginDeleted = true;
                    }
                }
            }
            else
            {
                revitPluginDeleted = true;
            }

            // Both hosts must agree, so an old mprNotes alone keeps the core DLL. The lambda
            // reuses the captured notesCoreDll variable for the .pdb path, and the .pdb is handled
            // only if the DLL delete returns without throwing.
            if (acadPluginDeleted && revitPluginDeleted)
                SafeExecute(() =>
                {
                    FileUtil.DeleteFileWithRetry(notesCoreDll);
                    notesCoreDll = Path.Combine(UpdaterSettings.CurDir, "Extensions", "ModPlusNotesCore.pdb");
                    if (File.Exists(notesCoreDll))
                        FileUtil.DeleteFileWithRetry(notesCoreDll);
                });
        }

        /// <summary>Delete mpConfig</summary>
        private static void RemoveConfigurator()
        {
            // A missing file is simply skipped. An exception from one delete ends the step before
            // the later files, and Clean logs it.
            string mpConfig = Path.Combine(UpdaterSettings.CurDir, "mpConfig.exe");
            if (File.Exists(mpConfig))
            {
                FileUtil.DeleteFileWithRetry(mpConfig);
            }
            mpConfig = Path.Combine(UpdaterSettings.CurDir, "mpConfig.pdb");
            if (File.Exists(mpConfig))
            {
                FileUtil.DeleteFileWithRetry(mpConfig);
            }
            mpConfig = Path.Combine(UpdaterSettings.CurDir, "mpConfig.exe.config");
            if (File.Exists(mpConfig))
            {
                FileUtil.DeleteFileWithRetry(mpConfig);
            }
        }

        /// <summary>
        /// Clears entries older than one day from three temporary roots and logs how many items and
        /// bytes were freed.
        /// </summary>
        private static void RemoveStaleTemporaryFiles()
        {
            var temp = UpdaterSettings.TemporaryDirectory;
            string[] directoriesToDelete =
            {
                Path.Combine(temp, "InstallationFiles"),
                Path.Combine(temp, "ErrorReport"),
                Path.Combine(UpdaterSettings.CurDir, "Temp")
            };

            // The cutoff is one day before now in local time, matching the local times that
            // GetLastWriteTime and FileInfo.LastWriteTime return. Example: at 12:00, an item
            // written at 09:00 the same day is kept, and one written at 11:00 the previous day is
            // removed.
            var deleteBeforeDate = DateTime.Now.AddDays(-1);
            long removedBytes = 0;
            int removedCount = 0;

            foreach (var root in directoriesToDelete)
            {
                if (!Directory.Exists(root))
                    continue;

                // Only direct children of each root are considered; a stale subdirectory is
                // removed together with all its content.
                foreach (var directory in Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
                {
                    if (Directory.GetLastWriteTime(directory) > deleteBeforeDate)
                        continue;

                    // Size is measured before deletion because it can't be read afterwards. The
                    // size and the count are added only after Delete returns, so a failed delete
                    // isn't counted; the lambda updates the captured locals directly.
                    var size = GetDirectorySize(directory);
                    SafeExecute(() =>
                    {
                        Directory.Delete(directory, true);
                        removedBytes += size;
                        removedCount++;
                    });
                }

                foreach (var file in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                {
                    var fileInfo = new FileInfo(file);
                    // Only later times are skipped, so an item written exactly at the cutoff is
                    // still deleted.
                    if (fileInfo.LastWriteTime > deleteBeforeDate)
                        continue;

                    SafeExecute(() =>
                    {
                        // Length is read before File.Delete, because afterwards the FileInfo would
                        // have no file to measure.
                        var size = fileInfo.Length;
                        File.Delete(file);
                        removedBytes += size;
                        removedCount++;
                    });
                }
            }

            // Nothing is logged when no item was removed.
            if (removedCount > 0)
                LocalLogger.Add($"[CLEANER] Stale temporary items removed: {removedCount}, freed {removedBytes} bytes");
        }

        /// <summary>
        /// Sums file sizes recursively, for the log message only. An unreadable file adds nothing
        /// and a failure to list the directory yields 0, so the result can be lower than the real
        /// size, but the method never throws.
        /// </summary>
        private static long GetDirectorySize(string directory)
        {
            try
            {
                long size = 0;
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        size += new FileInfo(file).Length;
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return size;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs one deletion and logs any exception instead of rethrowing it, so loops that call it
        /// move on to the next item. The log line names no step, unlike Clean's own catch.
        /// </summary>
        private static void SafeExecute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                LocalLogger.Add($"[CLEANER] ERROR: {exception.GetType().Name}: {exception.Message}");
            }
        }
    }
}
