using System.IO;
using System.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class LogFileTests
    {
        [Fact]
        public void LoggerLiteJob_WritesDaysFile_EarlierMessagesFirstAndDebugOnlyWhenOn()
        {
            foreach (var debug in new[] { true, false })
            {
                var install = TestSupport.NewTempDir();
                File.WriteAllText(Path.Combine(install, SettingsManager.BASIC_SETTINGS_FILE_NAME),
                    $"<ClientSettings><LogDebugMessages>{debug.ToString().ToLower()}</LogDebugMessages></ClientSettings>");
                SettingsManager.Instance.InstallDirPath = install;
                GlobalSettings.Instance.Reload();

                var logDir = Path.Combine(TestSupport.NewTempDir(), "Logs");
                var job = new LoggerLiteJob();
                job.Startup();
                job.Logger.LogClientMsg(typeof(LogFileTests), LogCriteria.Type.INFO, "before the file");
                Assert.True(job.Process(new SettingsBasic { LogDir = logDir }));
                job.Logger.LogClientMsg(typeof(LogFileTests), LogCriteria.Type.ERROR, "into the file");
                job.Logger.LogClientMsg(typeof(LogFileTests), LogCriteria.Type.DEBUG, "a debug line");
                job.Shutdown();

                var file = Directory.GetFiles(logDir).Single();
                Assert.Matches(@"^\d{4}-\d{2}-\d{2}\.txt$", Path.GetFileName(file));
                var lines = File.ReadAllLines(file);
                Assert.Matches(@"INFO +\[delayed [^\]]+\] Type - LogFileTests: before the file$", lines[0]);
                Assert.Matches(@"ERROR +Type - LogFileTests: into the file$", lines[1]);
                Assert.Equal(debug ? 3 : 2, lines.Length);
                Assert.Equal(debug, lines.Last().EndsWith("a debug line"));
            }
        }
    }
}
