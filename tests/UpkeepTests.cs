using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Kiwi.Client.Cef;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Modern.Model.StartupJobs;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class UpkeepTests
    {
        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();
        private readonly string _root = Path.Combine(TestSupport.NewTempDir(), "data");

        public UpkeepTests()
        {
            PathDirectory.DataRoot = _root;
        }

        private string At(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

        private string NewFile(params string[] parts)
        {
            var path = At(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        /// <summary>
        /// Writes client_settings.xml with the given values into a fresh install folder and reloads GlobalSettings from it.
        /// </summary>
        internal static void SetGlobalSettings(params XElement[] values)
        {
            var dir = TestSupport.NewTempDir();
            File.WriteAllText(Path.Combine(dir, SettingsManager.BASIC_SETTINGS_FILE_NAME), new XElement("ClientSettings", values).ToString());
            var old = SettingsManager.Instance.InstallDirPath;
            SettingsManager.Instance.InstallDirPath = dir;
            GlobalSettings.Instance.Reload();
            SettingsManager.Instance.InstallDirPath = old;
        }

        [Fact]
        public void StartupDependenciesJob_CreatesDataFolderSetsConnectionLimitAndReportsMissingHookLibrary()
        {
            Assert.True(new StartupDependenciesJob().Startup());

            Assert.True(Directory.Exists(_root));
            Assert.Equal(100, ServicePointManager.DefaultConnectionLimit);
            var hookLibraryMissing = !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemHookCore.dll"));
            Assert.Equal(hookLibraryMissing, ExternalApplicationDirectory.GetInitializationMessagesFailed().Any(m => m.Contains("SystemHookCore.dll")));
        }

        [Fact]
        public void MigrationsJob_MovesAnalyticsAndErrorPagesDeletesOldCachesAndCreatesUserFolders()
        {
            NewFile("ClientData", "Mixpanel", "play.json");
            NewFile("CrashAnalytics", "newer.json");
            Directory.CreateDirectory(At("CrashAnalytics.old"));
            NewFile("ClientData", "Assets", "ErrorPages", "old.html");
            NewFile("ClientData", "ErrorPages", "current.html");
            NewFile("ClientData", "cef_cache", "c.bin");

            Assert.True(new MigrationsJob().Startup());

            Assert.True(File.Exists(At("CrashAnalytics", "play.json")));
            Assert.True(File.Exists(At("CrashAnalytics.old.1", "newer.json")));
            Assert.False(Directory.Exists(At("ClientData", "Mixpanel")));
            Assert.True(File.Exists(At("ClientData", "ErrorPages", "current.html")));
            Assert.True(File.Exists(At("ClientData", "ErrorPages.old", "old.html")));
            Assert.False(Directory.Exists(At("ClientData", "Assets")));
            Assert.False(Directory.Exists(At("ClientData", "cef_cache")));
            Assert.True(Directory.Exists(At("UserScripts")));
            Assert.True(Directory.Exists(At("UserMedia")));
        }

        [Fact]
        public void MigrationsJob_KeepsNonEmptyAssetsAndCopiesAnalyticsScriptOnlyWhenMissing()
        {
            NewFile("ClientData", "Assets", "ErrorPages", "old.html");
            NewFile("ClientData", "Assets", "logo.png");
            var script = (string)PathDirectory.GetFilePath(Configuration.Enums.Paths.KnownFile.UserScriptAnalyticsModern);
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            File.WriteAllText(script, "shipped");
            NewFile("UserScripts", Path.GetFileName(script));
            try
            {
                Assert.True(new MigrationsJob().Startup());
                Assert.Equal("x", File.ReadAllText(At("UserScripts", Path.GetFileName(script))));

                File.Delete(At("UserScripts", Path.GetFileName(script)));
                Assert.True(new MigrationsJob().Startup());
                Assert.Equal("shipped", File.ReadAllText(At("UserScripts", Path.GetFileName(script))));
            }
            finally
            {
                File.Delete(script);
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(script)).Any())
                    Directory.Delete(Path.GetDirectoryName(script));
            }

            Assert.True(File.Exists(At("ClientData", "ErrorPages", "old.html")));
            Assert.True(File.Exists(At("ClientData", "Assets", "logo.png")));
        }

        [Fact]
        public void MigrationsJob_DeletesProfilesButBrowserCache()
        {
            var cache = (string)XiliumProcessHelper.GetCachePath(LoggerManager.Instance.Logger);
            NewFile("Profiles", "old", "a.txt");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "c.bin"), "x");

            Assert.True(new MigrationsJob().Startup());

            Assert.False(Directory.Exists(At("Profiles", "old")));
            Assert.True(File.Exists(Path.Combine(cache, "c.bin")));
        }

        [Fact]
        public void OldFilesCleanUpJob_DeletesOldLogsDumpsTempsAndOldContentWhenDiskIsShort()
        {
            string Old(string path, int months)
            {
                var date = DateTime.Now.AddMonths(-months).AddDays(-1);
                File.SetCreationTime(path, date);
                File.SetLastWriteTime(path, date);
                File.SetLastAccessTime(path, date);
                return path;
            }

            var oldLog = Old(NewFile("Logs", "old.log"), 6);
            var newLog = Old(NewFile("Logs", "new.log"), 5);
            var oldDump = Old(NewFile("CrashDumps", "old.dmp"), 1);
            var newDump = NewFile("CrashDumps", "new.dmp");
            var tmpDump = NewFile("CrashDumps", "x.tmp");
            var temp = NewFile("Temp", "t.txt");
            var oldContent = Old(NewFile("Content", "old.mp4"), 3);
            var newContent = NewFile("Content", "new.mp4");
            SetGlobalSettings(new XElement("DeleteOldContentInPercent", 100), new XElement("DeleteOldContentInMonths", 3));
            var job = new OldFilesCleanUpJob();
            try
            {
                Assert.True(job.Startup());
                Assert.True(TestSupport.WaitFor(() => !new[] { oldLog, oldDump, tmpDump, temp, oldContent }.Any(File.Exists)));
                NewFile("Temp", "t2.txt");
                job.Shutdown();
            }
            finally
            {
                SetGlobalSettings(new XElement("DeleteOldContentInPercent", 10));
            }

            Assert.False(File.Exists(At("Temp", "t2.txt")));
            Assert.True(new[] { newLog, newDump, newContent }.All(File.Exists));
        }

        [Fact]
        public void KillChildren_EndsChildProcessOfThisProcess()
        {
            var child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            try
            {
                Process.GetCurrentProcess().KillChildren(LoggerManager.Instance.Logger);

                Assert.True(child.WaitForExit(10000));
                Assert.True(_log.Contains("Ukoncuji podproces " + child.Id));
            }
            finally
            {
                if (!child.HasExited)
                    child.Kill();
            }
        }
    }
}
