/*
 * Runs one-off data migrations when the application starts. Analytics data is moved into the crash
 * analytics folder, old error pages are moved beside the current ones, and stale cache and profile
 * folders are deleted, except the current Xilium cache. A copy of the modern analytics script is
 * placed into the user scripts folder, and the user scripts and media folders are created. Folder
 * moves go through shared helpers that pick a free ".old" name when the target already exists and
 * that log instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using Kiwi.Client.Cef;
using Kiwi.Client.Client;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    /// <summary>
    /// Temporary job started only once on the application startup to migrate some configuration or data between versions
    /// </summary>
    internal class MigrationsJob : IStartupJob
    {
        public bool Startup()
        {
            try
            {
                // Both helpers catch and log their own exceptions, so Startup returns false only
                // if something escapes them.
                MigrateAnalytics();
                MigrateUserScripts();
                return true;
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.DATA_ERROR, e);
                return false;
            }
        }

        public void Shutdown()
        {

        }


        /// <summary>
        /// Replace custom javascripts for new 2.3.0 version (changed location)
        /// </summary>
        private static void MigrateUserScripts()
        {
            try
            {
                // user scripts DIR
                var dir = PathDirectory.GetFolderPath(KnownFolder.UserScripts);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var dirMedia = PathDirectory.GetFolderPath(KnownFolder.UserMedia);
                if (!Directory.Exists(dirMedia))
                {
                    Directory.CreateDirectory(dirMedia);
                }

                // analytics.js
                var analyticsJsPath = PathDirectory.GetFilePath(KnownFile.UserScriptAnalyticsModern);
                var fileName = Path.GetFileName(analyticsJsPath);
                // Path.GetFileName returns null only for a null path, so the copy is skipped when
                // the known file path is unset.
                if (fileName == null)
                {
                    return;
                }
                var newPath = Path.Combine(dir, fileName);
                // The script is copied rather than moved, and an existing copy in the scripts
                // folder is never overwritten, which makes repeated startups harmless.
                if (!File.Exists(newPath) && File.Exists(analyticsJsPath))
                {
                    File.Copy(analyticsJsPath, newPath);
                }
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger.LogClientMsg("ProfileMigrateEventArgs", LogCriteria.Type.DATA_ERROR, e);
            }
        }

        private static void MigrateAnalytics()
        {
            try
            {
                // Mixpanel
                var sourceFolder = PathDirectory.GetFolderPath(KnownFolder.ClientData, "Mixpanel");
                var destinationFolder = PathDirectory.GetFolderPath(KnownFolder.CrashAnalytics);
                // The "newer" policy is used here: an existing crash analytics folder is renamed
                // aside and the source folder takes its place.
                MigrateSafelyFromNewer(sourceFolder, destinationFolder);

                // Assets
                var errorPagesSourceFolder = PathDirectory.GetFolderPath(KnownFolder.ClientData, "Assets/ErrorPages");
                var errorPagesDestinationFolder = PathDirectory.GetFolderPath(KnownFolder.ClientDataErrorPages);
                // The "older" policy is used here: an existing error pages folder is kept and the
                // source is stored beside it under a free ".old" name.
                MigrateSafelyFromOlder(errorPagesSourceFolder, errorPagesDestinationFolder);
                // Assets is removed only if nothing else remains in it after the error pages have
                // been moved out.
                DeleteIfEmpty(PathDirectory.GetFolderPath(KnownFolder.ClientData, "Assets"));

                // cef_cache
                TryDelete(PathDirectory.GetFolderPath(KnownFolder.ClientData, "cef_cache"));

                // profiles
                var xCefCache = XiliumProcessHelper.GetCachePath(LoggerManager.Instance.Logger); // current cef_cache
                var profilesDir = PathDirectory.GetFolderPath(KnownFolder.Profiles);
                if (Directory.Exists(profilesDir))
                {
                    // Paths are compared as plain strings, so the current cache is spared only if
                    // the cache path is spelled exactly as GetDirectories returns it.
                    foreach (var dir in Directory.GetDirectories(profilesDir).Where(d => d != xCefCache))
                    {
                        // smaže všechny podsložky (kromě svého cef_cache)
                        TryDelete(dir);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger.LogClientMsg("ProfileMigrateEventArgs", LogCriteria.Type.DATA_ERROR, e);
            }
        }

        /// <summary>
        /// Tries to delete folder
        /// </summary>
        /// <param name="dir">Dir to delete</param>
        private static void TryDelete(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            try
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, "Mazu slozku '" + dir + "'.");
                // The delete is recursive. Any failure, such as a locked file, is logged at DEBUG
                // and swallowed, which can leave the folder partly deleted.
                Directory.Delete(dir, true);
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.DEBUG, e);
            }
        }

        private static void DeleteIfEmpty(FilePath dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            // The emptiness check guards the non-recursive delete below, which would throw on a
            // folder that still has entries.
            if (Directory.EnumerateFileSystemEntries(dir).Any())
            {
                return;
            }

            try
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, $"Mazu prazdnou slozku '{dir}'.");
                Directory.Delete(dir);
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.DEBUG, e);
            }
        }

        /// <summary>
        /// Moves folder to destination folder if destination doesn't exist. Otherwise it will move it with suffix (.old). Those "old" folders are preserved.
        /// </summary>
        /// <param name="sourceFolder">Source to move</param>
        /// <param name="destinationFolder">Destination folder</param>
        private static void MigrateSafelyFromOlder(FilePath sourceFolder, FilePath destinationFolder)
        {
            if (!Directory.Exists(sourceFolder))
            {
                return;
            }

            if (!Directory.Exists(destinationFolder))
            {
                Move(sourceFolder, destinationFolder);
                return;
            }

            // Unlike MigrateSafelyFromNewer, the destination is left untouched here and only the
            // source is renamed into the free name.
            var movedDestinationFolder = FindFreeName(destinationFolder, ".old");
            LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, $"Slozka '{destinationFolder}' jiz existuje. Budu ji presouvat do '{movedDestinationFolder}'.");
            if (!TryMove(sourceFolder, movedDestinationFolder))
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.DEBUG, "Migrace v selhala.");
                return;
            }

            LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, "Migrace v poradku.");
        }

        /// <summary>
        /// Moves folder to destination folder if destination doesn't exist. Otherwise it will try to move destination folder to destination (.old) firstly, then try to move source folder to destination.
        /// </summary>
        /// <param name="sourceFolder">Source to move</param>
        /// <param name="destinationFolder">Destination folder</param>
        private static void MigrateSafelyFromNewer(FilePath sourceFolder, FilePath destinationFolder)
        {
            if (!Directory.Exists(sourceFolder))
            {
                return;
            }

            LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, $"Migruji slozku '{sourceFolder}' do '{destinationFolder}'.");

            if (!Directory.Exists(destinationFolder))
            {
                Move(sourceFolder, destinationFolder);
                return;
            }

            var movedDestinationFolder = FindFreeName(destinationFolder, ".old");
            LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, $"Slozka '{destinationFolder}' jiz existuje. Budu ji presouvat do '{movedDestinationFolder}'.");
            // The destination is moved aside first. If that fails, both folders stay where they
            // were.
            if (!TryMove(destinationFolder, movedDestinationFolder))
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.DEBUG, "Migrace v selhala.");
                return;
            }

            // If this second move fails, the previous destination is left under its ".old" name
            // and the source stays in place.
            if (!TryMove(sourceFolder, destinationFolder))
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.DEBUG, "Migrace v selhala.");
                return;
            }

            LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, "Migrace v poradku.");
        }

        private static string FindFreeName(FilePath destinationFolder, string subfix)
        {
            // For example, "...\ErrorPages" first becomes "...\ErrorPages.old". If that exists and
            // ".old.1" exists too, the loop stops at 2 and the result is "...\ErrorPages.old.2".
            var movedDestinationFolder =
                Path.Combine(Path.GetDirectoryName(destinationFolder), Path.GetFileName(destinationFolder) + subfix);

            if (Directory.Exists(movedDestinationFolder))
            {
                var counter = 1;
                while (Directory.Exists(movedDestinationFolder + "." + counter))
                {
                    counter++;
                }

                movedDestinationFolder += "." + counter;
            }

            return movedDestinationFolder;
        }

        /// <summary>
        /// This logs the outcome at SYSTEM_INFO whether or not the move succeeded, and then returns
        /// without further action.
        /// </summary>
        private static void Move(FilePath sourceFolder, FilePath destinationFolder)
        {
            if (!TryMove(sourceFolder, destinationFolder))
            {
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, "Migrace v selhala.");
                return;
            }

            LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.SYSTEM_INFO, "Migrace v poradku.");
        }

        private static bool TryMove(FilePath source, FilePath destination)
        {
            try
            {
                // The source may be a file or a folder. When neither exists, nothing is moved and
                // the result is still true.
                if (File.Exists(source))
                {
                    File.Move(source, destination);
                }
                else if (Directory.Exists(source))
                {
                    Directory.Move(source, destination);
                }
                return true;
            }
            catch (Exception e)
            {
                // Only the exception message is logged at DEBUG, and callers see just false.
                LoggerManager.Instance.Logger.LogClientMsg(typeof(MigrationsJob), LogCriteria.Type.DEBUG, $"Presun '{source}' do '{destination}' selhal ({e.Message}).");
                return false;
            }
        }
    }
}
