using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class ScheduledTasksTests : IDisposable
    {
        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();
        private readonly string _id = "test-" + Guid.NewGuid().ToString("N");

        public ScheduledTasksTests()
        {
            PathDirectory.DataRoot = TestSupport.NewTempDir();
            SettingsManager.Instance.LoadBasicSettings(SettingsManager.CreateDefaultBasicSettingsString()).Wait();
            new ModuleProviderJob().Startup();
        }

        private string RunsFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks", _id + ".txt");

        private int Runs(string kind = "prepnul") => _log.Messages.Count(m => m.Contains("Task.ScreenStandby: " + kind));

        private static DateTime WholeSecondsAgo(double seconds)
        {
            var t = DateTime.Now.AddSeconds(-seconds);
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        private void SetTask(TaskSettings.OutDatedRunCall outdated, long? totalRunsLimit, RepeatDefinition repeat, TimeSpan? duration = null, RepeatDefinition firstRepeat = null)
        {
            var settings = new TaskSettings("Task.ScreenStandby", _id) { OutdatedRun = outdated, TotalRunsLimit = totalRunsLimit };
            if (firstRepeat != null)
                settings.TimeTable.Add(new RunDefinition(firstRepeat, null));
            settings.TimeTable.Add(new RunDefinition(repeat, duration));
            TaskManager.Instance.SetTasks(new List<TaskModuleSettings> { new TaskModuleSettings(settings, LoggerManager.Instance.Logger) });
        }

        public void Dispose()
        {
            TaskManager.Instance.UnloadTasks().Wait();
            File.Delete(RunsFile);
        }

        [Fact]
        public void Task_RunsOnTimeThroughQuartzAndKeepsItsCount()
        {
            var started = DateTime.Now;
            SetTask(TaskSettings.OutDatedRunCall.DoNothing, null, new RepeatDefinition(null, null, TimeSpan.FromSeconds(1), 3), TimeSpan.FromSeconds(5));

            Assert.True(TestSupport.WaitFor(() => Runs("prepnul bych obrazovky do standby (duration=00:00:05") == 3));
            Assert.InRange((DateTime.Now - started).TotalSeconds, 1.8, 8);
            TestSupport.WaitFor(() => File.Exists(RunsFile) && File.ReadAllText(RunsFile).Contains("<RunsCount>3<"));
            Assert.Equal("3", XDocument.Load(RunsFile).Descendants("RunsCount").Single().Value);
        }

        [Fact]
        public void UnloadTasks_StopsFurtherRuns()
        {
            SetTask(TaskSettings.OutDatedRunCall.DoNothing, null, new RepeatDefinition(null, null, TimeSpan.FromSeconds(1), null));
            Assert.True(TestSupport.WaitFor(() => Runs() >= 1));

            TaskManager.Instance.UnloadTasks().Wait();
            var runs = Runs();
            System.Threading.Thread.Sleep(2500);

            Assert.Equal(runs, Runs());
        }

        [Fact]
        public void SavedRuns_AreReadBackByTheNextClientTaskOfTheModule()
        {
            var repeat = new RepeatDefinition(WholeSecondsAgo(600), null, TimeSpan.FromHours(1), null);
            var withoutStart = new RepeatDefinition(null, null, TimeSpan.FromHours(1), null);
            SetTask(TaskSettings.OutDatedRunCall.List, null, repeat, null, withoutStart);
            Assert.Equal(1, Runs("zpetne spusteni"));
            TaskManager.Instance.UnloadTasks().Wait();

            SetTask(TaskSettings.OutDatedRunCall.List, null, new RepeatDefinition(repeat.Start, null, TimeSpan.FromHours(1), null), null, withoutStart);

            Assert.Equal(1, Runs("zpetne spusteni"));
        }

        /// <summary>
        /// Runs planned from the start every interval (once without it); with a duration of 45 s only the last
        /// of the runs 330, 270, ... 30 seconds ago is still in progress. Quartz fires none of them late.
        /// </summary>
        [Theory]
        [InlineData(TaskSettings.OutDatedRunCall.OnlyLast, null, 330, 60, null, null, 1, null)]
        [InlineData(TaskSettings.OutDatedRunCall.List, null, 330, 60, null, null, 6, null)]
        [InlineData(TaskSettings.OutDatedRunCall.List, 2L, 330, 60, null, null, 2, null)]
        [InlineData(TaskSettings.OutDatedRunCall.List, null, 330, 60, 3L, null, 3, null)]
        [InlineData(TaskSettings.OutDatedRunCall.DoNothing, null, 330, 60, 3L, null, 0, null)]
        [InlineData(TaskSettings.OutDatedRunCall.OnlyLast, null, 330, 60, null, 45, 1, "00:00:1")]
        [InlineData(TaskSettings.OutDatedRunCall.List, null, 330, 60, null, 45, 6, "00:00:1")]
        [InlineData(TaskSettings.OutDatedRunCall.OnlyLast, null, 170, 40, 2L, 60, 1, "00:00:00")]
        [InlineData(TaskSettings.OutDatedRunCall.List, null, 300, null, null, 60, 1, "00:00:00")]
        [InlineData(TaskSettings.OutDatedRunCall.DoNothing, null, 300, null, null, 60, 0, null)]
        public void MissedRuns_RunOnLoadAsOutdatedRunAndLimitsSay(TaskSettings.OutDatedRunCall outdated, long? totalRunsLimit,
            int startSecondsAgo, int? intervalSeconds, long? repeatCount, int? durationSeconds, int expected, string lastDuration)
        {
            SetTask(outdated, totalRunsLimit, new RepeatDefinition(WholeSecondsAgo(startSecondsAgo), null,
                    intervalSeconds == null ? (TimeSpan?)null : TimeSpan.FromSeconds(intervalSeconds.Value), repeatCount),
                durationSeconds == null ? (TimeSpan?)null : TimeSpan.FromSeconds(durationSeconds.Value));

            Assert.Equal(expected, Runs("zpetne spusteni"));
            if (lastDuration != null)
                Assert.Contains("(duration=" + lastDuration, _log.Messages.Last(m => m.Contains("zpetne spusteni")));
            Assert.False(TestSupport.WaitFor(() => Runs() > 0, 1));
        }

        [Fact]
        public void CompleteSettingsTask_RunsThroughCompleteSettingsJobAndKeepsItsCount()
        {
            var configLocation = SettingsManager.Instance.Settings.Basic.ConfigLocation.LocalPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configLocation));
            File.WriteAllText(configLocation, "<Settings><Info Source=\"test\" Version=\"1\"/><Tasks>"
                + "<Task Type=\"Task.ScreenStandby\" Id=\"" + _id + "\" OutdatedRun=\"OnlyLast\"><Run Interval=\"00:00:01\" RepeatCount=\"2\" Duration=\"00:00:30\"/></Task>"
                + "</Tasks></Settings>");
            var job = new CompleteSettingsJob(new GeneralCompleteSettingsJob());
            job.Startup();

            Assert.True(job.Process(SettingsManager.Instance.Settings.Basic));

            Assert.True(TestSupport.WaitFor(() => Runs("prepnul bych obrazovky do standby (duration=00:00:30") == 2));
            Assert.True(TestSupport.WaitFor(() => File.Exists(RunsFile) && File.ReadAllText(RunsFile).Contains("<RunsCount>2<")));
            job.Shutdown();
        }
    }
}
