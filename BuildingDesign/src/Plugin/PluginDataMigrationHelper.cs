/*
 * Moves plugins from an older data location under the shared Documents folder to the directories
 * that DeploymentManager supplies. Init records early whether a plugins home under the common
 * application data folder already has subdirectories, and MigrateAsync uses that flag and the
 * other checks in ShouldMigrate to decide whether to act. When it acts, a background task works
 * out plugin ids from the installer files in the old temp folder, silently uninstalls each old
 * copy, copies each plugin's Data folder and the old temp folder, then polls for the copied files.
 * A continuation then deletes the old temp folder. Each step appends a timestamped line to a log
 * file in the user's temp directory.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingDesign.Plugin
{
    public static class PluginDataMigrationHelper
    {
        private static string LogPath => Path.Combine(Path.GetTempPath(), "BuildingDesignPluginsMigrationLog.txt");
        private static string PluginDataDirectory => DeploymentManager.Instance.PluginDataDirectory;
        private static string OldPluginDataDirectory
        {
            get
            {
                string appName = DeploymentManager.Instance.ApplicationName;
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                return Path.Combine(appDataPath, "Bradaza MS Software", appName);
            }
        }
        private static string OldTempDirectory => Path.Combine(OldPluginDataDirectory, "Temp");
        private static string TempDirectory => DeploymentManager.Instance.TempDirectory;
        /// <summary>
        /// Written by Init; until then it holds false, which ShouldMigrate treats the same as
        /// having no new plugins home.
        /// </summary>
        private static bool? _hadPluginsHomeOnInit = false;

        /// <summary>
        /// Only a home directory with at least one subdirectory blocks migration; a home directory
        /// that exists but is empty counts as absent.
        /// </summary>
        public static void Init(string applicationName)
        {
            string pluginsHomePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                               "Bradaza MS Software",
                                                               applicationName);

            _hadPluginsHomeOnInit = Directory.Exists(pluginsHomePath) && Directory.EnumerateDirectories(pluginsHomePath).Any();
        }

        public static void MigrateAsync()
        {
            Log("Begin plugins migration");

            if (!ShouldMigrate())
            {
                Log("Migration is not neccessary");
                return;
            }

            // The steps run in this order because the plugin ids come from the installers in the
            // old temp folder and the uninstall step needs them. The temp folder must be copied
            // before WaitForFinish looks for its files in the new place. Any exception stops the
            // remaining steps and is logged rather than rethrown.
            Task migrationTask = new Task(() =>
            {
                try
                {
                    string[] pluginsToUninstall = ResolvePluginsFromInstallers(OldTempDirectory);
                    Log("Resolved old plugins to uninstall: " + pluginsToUninstall.ToText());

                    UninstallPluginsFromOldPlace(pluginsToUninstall);
                    Log("Old plugins uninstalled");

                    MigratePluginsData(pluginsToUninstall);
                    Log("Plugins data migrated");

                    MigrateOldTempFolder();
                    Log("Temp folder data migrated");

                    WaitForFinish();
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                    Log($"Error: {ex.ToText()}");
                }
            });

            // ContinueWith without options runs however the migration task ended, so the old temp
            // folder is deleted after success or after a caught error; a failed delete is only
            // logged.
            migrationTask.ContinueWith((t) =>
            {
                try
                {
                    Directory.Delete(OldTempDirectory, true);
                    Log("Old temp folder delete");
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                    Log($"Error: {ex.ToText()}");
                }
                

            }, AppInitialization.Instance.MainThreadTaskScheduler);

            migrationTask.Start(BuildingDesignInitialization.Instance.BackgroundTaskScheduler);
            // Blocks the caller until the background steps end; this waits only for migrationTask,
            // not for the deletion continuation queued on the main-thread scheduler.
            migrationTask.Wait();
        }

        /// <summary>
        /// A null id becomes an empty path segment, so Path.Combine points at the root Data folder
        /// of the old directory. Files are copied only when the old Data folder exists and the two
        /// paths differ as exact strings.
        /// </summary>
        public static void MigratePluginData(string pluginId)
        {
            string sourceFolder = Path.Combine(OldPluginDataDirectory, pluginId ?? "", "Data");
            if (!Directory.Exists(sourceFolder)) return; //Nema ta sta da se migrira

            string destinationFolder = Path.Combine(PluginDataDirectory, pluginId ?? "", "Data");
            if (destinationFolder == sourceFolder) return; //Nije potrebna migracija

            CopyFilesRecursively(sourceFolder, destinationFolder);
        }

        /// <summary>
        /// Null or empty arrays, which ResolvePluginsFromInstallers returns when it finds nothing,
        /// are skipped.
        /// </summary>
        public static void MigratePluginsData(string[] pluginIds)
        {
            if (pluginIds is not null && pluginIds.Length > 0)
                for (int i = 0; i < pluginIds.Length; i++)
                {
                    MigratePluginData(pluginIds[i]);
                }
        }

        /// <summary>
        /// Runs the old uninstaller with /VerySilent and blocks until it exits, so uninstalls run
        /// one at a time; a plugin without an uninstaller is skipped.
        /// </summary>
        public static void UninstallPluginFromOldPlace(string pluginId)
        {
            string uninstallerPath = Path.Combine(OldPluginDataDirectory, pluginId ?? "", "unins000.exe");

            if (File.Exists(uninstallerPath))
            {
                var process = Process.Start(uninstallerPath, "/VerySilent");
                process.WaitForExit();
            }
        }

        public static void UninstallPluginsFromOldPlace(string[] pluginIds)
        {
            if (pluginIds is not null && pluginIds.Length > 0)
                for (int i = 0; i < pluginIds.Length; i++)
                {
                    UninstallPluginFromOldPlace(pluginIds[i]);
                }
        }

        /// <summary>
        /// Mirrors each nested directory and file by replacing the source path text with the target
        /// path text, and overwrites any existing file of the same name.
        /// </summary>
        static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }

            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {


                File.Copy(filePath, filePath.Replace(sourcePath, targetPath), true);
            }
        }

        /// <summary>
        /// Checks only the top-level files of the old temp folder, each mapped to the same name
        /// under the new temp directory.
        /// </summary>
        private static void WaitForFinish()
        {
            if (!Directory.Exists(OldTempDirectory))
            {
                Log("Old Temp directory no longer exists. Can not finalize migration process.");
                return;
            }

            string[] files = Directory.GetFiles(OldTempDirectory);
            if (files is null || files.Length == 0)
            {
                Log("Old Temp directory is empty. Can not finalize migration process.");
                return;
            }

            string[] newTempFilePaths = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                newTempFilePaths[i] = files[i].Replace(OldTempDirectory, TempDirectory);
            }

            // Polls every 500 ms and gives up after 20 waits, so at most about 10 seconds pass;
            // for example, if every file exists after the third sleep, the loop ends with timeout
            // at 17.
            int timeout = 20;
            while(newTempFilePaths.Any(f => !File.Exists(f)))
            {
                if (timeout == 0)
                {
                    Log("Can no longer wait to finalize temp folder migration.");
                    return;
                }

                Thread.Sleep(500);
                timeout--;
            }
        }

        private static void Log(string record)
        {
            string[] records = { $"{DateTime.Now.ToShortTimeString()}: {record}" };
            File.AppendAllLines(LogPath, records);
        }

        /// <summary>
        /// Copies only when the old temp folder exists and the new one does not, so an existing new
        /// temp directory is never merged into.
        /// </summary>
        private static void MigrateOldTempFolder()
        {
            if(!Directory.Exists(OldTempDirectory))
            {
                return;
            }
            
            if(Directory.Exists(TempDirectory))
            {
                return;
            }

            CopyFilesRecursively(OldTempDirectory, TempDirectory);
        }

        /// <summary>
        /// Matches are made against the whole lower-cased path, so directory names count too, and
        /// the else-if chain gives each file at most one id. Returns null when the folder is
        /// missing or empty.
        /// </summary>
        private static string[] ResolvePluginsFromInstallers(string installersFolder)
        {
            if (!Directory.Exists(installersFolder)) return null;

            string[] installersExes = Directory.EnumerateFiles(installersFolder)?.ToArray();

            if (installersExes is null || installersExes.Length == 0) return null;

            List<string> found = new(installersExes.Length);

            for (int i = 0; i < installersExes.Length; i++)
            {
                string installerPath = installersExes[i].ToLower();

                // Checked in order and only the first match counts; "wilsdb" is tested before
                // "velnora" so a VelnoraDB installer is not taken as Velnora.
                if (installerPath.Contains("en17037")) LorsaRa.Common.Collections.Helper.AddNotContained(found, "EN17037");
                else if (installerPath.Contains("evtatec")) LorsaRa.Common.Collections.Helper.AddNotContained(found, "Evtatec");
                else if (installerPath.Contains("mimetra")) LorsaRa.Common.Collections.Helper.AddNotContained(found, "Mimetra");
                else if (installerPath.Contains("wdls")) LorsaRa.Common.Collections.Helper.AddNotContained(found, "Wdls");
                else if (installerPath.Contains("wilsdb")) LorsaRa.Common.Collections.Helper.AddNotContained(found, "VelnoraDB");
                else if (installerPath.Contains("velnora") && !installerPath.Contains("wilsdb")) LorsaRa.Common.Collections.Helper.AddNotContained(found, "Velnora");
            }

            return found.ToArray();
        }

        /// <summary>
        /// The checks run in order and the first one that fails logs its reason: helper state, an
        /// existing new home, a missing old temp folder, then identical old and new data paths.
        /// </summary>
        private static bool ShouldMigrate()
        {
            if(_hadPluginsHomeOnInit is null)
            {
                Log("Plugin helper was not initialized");
                return false;
            }
            
            if(_hadPluginsHomeOnInit == true)
            {
                Log("New plugins home already exists");
                return false;
            }

            if(!Directory.Exists(OldTempDirectory))
            {
                Log("Old Temp folder not exists");
                return false;
            }

            if(PluginDataDirectory == OldPluginDataDirectory)
            {
                Log("Old and New plugin homes are same");
                return false;
            }

            return true;
        }
    }
}
