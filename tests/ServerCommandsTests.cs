using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Xunit;

namespace Kiwi.Client.Tests
{
    /// <summary>
    /// A running BasicSettingsJob with the default basic settings (the stand-in server in the data
    /// root's Server folder) and a TasksJob, as the program joins them.
    /// </summary>
    public class RunningClient : IDisposable
    {
        public string Root { get; }
        public string Server => Path.Combine(Root, "Server");
        public List<BaseEvent> Events { get; } = new List<BaseEvent>();

        private readonly BasicSettingsJob _basicJob = new BasicSettingsJob(new GeneralBasicSettingsProcessorJob());
        private readonly TasksJob _tasksJob = new TasksJob();
        private readonly IDisposable _eventsDisp;

        public RunningClient()
        {
            TestSupport.UseMemoryLogger();
            Root = TestSupport.NewTempDir();
            PathDirectory.DataRoot = Root;
            SettingsManager.Instance.InstallDirPath = Path.Combine(Root, "install");
            Directory.CreateDirectory(Path.Combine(Root, "ClientData"));
            _eventsDisp = EventBus.Instance.AsObservable<BaseEvent>(SubscribingModules.All).Subscribe(e => { lock (Events) Events.Add(e); });

            new ModuleProviderJob().Startup();
            _tasksJob.Startup();
            Assert.True(_basicJob.Startup());
        }

        public T WaitForEvent<T>(double seconds = 10) where T : BaseEvent
        {
            T found = null;
            TestSupport.WaitFor(() => (found = EventsOf<T>().FirstOrDefault()) != null, seconds);
            return found;
        }

        public List<T> EventsOf<T>()
        {
            lock (Events) return Events.OfType<T>().ToList();
        }

        public void Command(string fileName, string xml)
        {
            Directory.CreateDirectory(Path.Combine(Server, "commands"));
            File.WriteAllText(Path.Combine(Server, "commands", fileName), xml);
        }

        public void Dispose()
        {
            _tasksJob.Shutdown();
            _basicJob.Shutdown();
            _eventsDisp.Dispose();
        }
    }

    public class ServerCommandsTests : IClassFixture<RunningClient>
    {
        private readonly RunningClient _client;
        private readonly MemoryLogDevice _log;

        public ServerCommandsTests(RunningClient client)
        {
            _client = client;
            _log = TestSupport.UseMemoryLogger();
            lock (client.Events) client.Events.Clear();
        }

        [Fact]
        public void Restart_RunsTheRestartTaskWithoutDuration()
        {
            _client.Command("r.xml", "<Command Name=\"restart\"/>");

            Assert.True(TestSupport.WaitFor(() => _log.Contains("Task.Restart: restartoval bych pocitac (duration=null, args=[])")));
        }

        [Fact]
        public void ShutdownAndLcd_WakeUpDelayFromArg0AndSleepStateFromArg1()
        {
            var wakeUp = DateTime.Now.AddDays(2).ToString("yyyy-MM-dd HH:mm");
            _client.Command("s1.xml", "<Command Name=\"shutdown\"><Param Name=\"arg0\" Value=\"" + wakeUp + "\"/><Param Name=\"arg1\" Value=\"S4\"/></Command>");
            Assert.True(TestSupport.WaitFor(() => _log.Contains("uspal bych pocitac (S3) (duration=1.23:5")));

            _client.Command("s2.xml", "<Command Name=\"shutdown\"><Param Name=\"arg1\" Value=\"S5\"/></Command>");
            Assert.True(TestSupport.WaitFor(() => _log.Contains("vypnul bych pocitac (S5) (duration=00:00:00, args=[S5])")));

            _client.Command("l.xml", "<Command Name=\"lcd\"><Param Name=\"arg0\" Value=\"" + wakeUp + "\"/></Command>");
            Assert.True(TestSupport.WaitFor(() => _log.Contains("prepnul bych obrazovky do standby (duration=1.23:5")));
        }

        [Fact]
        public void Shutdown_DateThatDoesNotParseIsLogged()
        {
            _client.Command("s.xml", "<Command Name=\"shutdown\"><Param Name=\"arg0\" Value=\"zitra\"/></Command>");

            Assert.True(TestSupport.WaitFor(() => _log.Contains("Nepodarilo se rozparsovat datum vzbuzeni z commandu Shutdown")));
            Assert.False(TestSupport.WaitFor(() => _log.Contains("Task.Shutdown:"), 1));
        }

        [Fact]
        public void SettingsFromServer_ThatCannotBeSaved_AreStillReceived()
        {
            var configLocation = SettingsManager.Instance.Settings.Basic.ConfigLocation.LocalPath;
            Directory.CreateDirectory(configLocation);
            Directory.CreateDirectory(_client.Server);
            try
            {
                File.WriteAllText(Path.Combine(_client.Server, "settings.xml"), "<Settings><Info Source=\"test\" Version=\"2\"/></Settings>");

                Assert.NotNull(_client.WaitForEvent<SettingsReceivedEvent>());
                Assert.True(_log.Contains("Nepodarilo se ulozit complete settings"));
            }
            finally
            {
                Directory.Delete(configLocation);
            }
        }

        [Fact]
        public void UpdateAndDynamicContent_SendTheirEvents()
        {
            _client.Command("u.xml", "<Command Name=\"update\"/>");
            Assert.NotNull(_client.WaitForEvent<UpdatePlatformRequestEvent>());

            _client.Command("d.xml", "<Command Name=\"dynamicContent\"><Param Name=\"mediumUri\" Value=\"http://127.0.0.1/a.mp4\"/>"
                + "<Param Name=\"playLength\" Value=\"12\"/><Param Name=\"mimeType\" Value=\"video/mp4\"/></Command>");
            var click = _client.WaitForEvent<DynamicContentClickEvent>();
            Assert.Equal("http://127.0.0.1/a.mp4", click.MediumUri);
            Assert.Equal(TimeSpan.FromSeconds(12), click.PlayLength.Length);
            Assert.Equal("video/mp4", click.MimeType);
        }

        [Fact]
        public void Info_SendsHardwareReportEachTime()
        {
            for (var i = 1; i <= 3; i++)
            {
                _client.Command("i" + i + ".xml", "<Command Name=\"info\"/>");
                Assert.True(TestSupport.WaitFor(() => _client.EventsOf<KiwiHwReportEvent>().Count == i));
            }

            var report = _client.EventsOf<KiwiHwReportEvent>()[0].Report;
            Assert.Equal(Environment.MachineName, report.MachineName);
            Assert.Equal(Environment.ProcessorCount, report.ProcessorCount);
            Assert.True(report.TotalMemory > 0);
            Assert.NotEmpty(report.Drives);
        }

        [Fact]
        public void UnknownCommand_IsIgnored()
        {
            _client.Command("a.xml", "<Command Name=\"selfdestruct\"/>");
            _client.Command("b.xml", "<Command Name=\"restart\"/>");

            Assert.True(TestSupport.WaitFor(() => _log.Contains("restartoval bych pocitac")));
            Assert.Empty(Directory.GetFiles(Path.Combine(_client.Server, "commands")));
            Assert.Single(_log.Messages.Where(m => m.Contains("Task.Restart")));
            lock (_client.Events) Assert.All(_client.Events, e => Assert.IsType<IncomingClientCommandEvent>(e));
        }

        [Fact]
        public void SettingsFromServer_SendSettingsReceivedAndHardwareReport15SecondsLater()
        {
            var job = new HardwareReportJob();
            job.Startup();
            File.WriteAllText(Path.Combine(_client.Server, "settings.xml"), "<Settings><Info Source=\"test\" Version=\"1\"/></Settings>");

            Assert.NotNull(_client.WaitForEvent<SettingsReceivedEvent>());
            var received = DateTime.Now;
            Assert.NotNull(_client.WaitForEvent<KiwiHwReportEvent>(30));
            Assert.InRange((DateTime.Now - received).TotalSeconds, 14, 25);
            job.Shutdown();
        }
    }
}

namespace Kiwi.Client.Tests
{
    public class ServerCommunicatorChangeTests
    {
        [Fact]
        public void CommunicatorReplacedByCompleteSettings_DeliversItsCommands()
        {
            using (var client = new RunningClient())
            {
                Assert.True(TestSupport.WaitFor(() => ModuleManager.Instance.ServerCommunicator?.ModuleId == "KiwiServer"));
                var newServer = TestSupport.NewTempDir();
                Assert.True(new GeneralCompleteSettingsJob().Process(new SettingsComplete
                {
                    Info = new SettingsInfo(),
                    BasicSettings = SettingsManager.Instance.Settings.Basic,
                    CommunicatorHighLevel = new CommunicationHighLevelSettings { Type = "HighLevelCommunicator", Id = "Other", Address = new Uri(newServer) }
                }));

                Directory.CreateDirectory(Path.Combine(newServer, "commands"));
                File.WriteAllText(Path.Combine(newServer, "commands", "u.xml"), "<Command Name=\"update\"/>");

                Assert.NotNull(client.WaitForEvent<UpdatePlatformRequestEvent>());
            }
        }
    }
}

namespace Kiwi.Client.Tests
{
    public class EventBusTests
    {
        [Fact]
        public void HandlerWaitingForAnotherThreadThatSends_BothEventsArrive()
        {
            var keyboard = new System.Threading.ManualResetEventSlim();
            var keyboardWhileHandling = false;
            using (EventBus.Instance.SubscribeToEvent<ShowKeyboardEvent>(SubscribingModules.All, _ => keyboard.Set()))
            using (EventBus.Instance.SubscribeToEvent<HideStatusEvent>(SubscribingModules.All, _ =>
            {
                System.Threading.Tasks.Task.Run(() => EventBus.Instance.SendEvent("test", "test", "1.0", new ShowKeyboardEvent(true)));
                keyboardWhileHandling = keyboard.Wait(5000);
            }))
            {
                var sent = System.Threading.Tasks.Task.Run(() => EventBus.Instance.SendEvent("test", "test", "1.0", new HideStatusEvent()));

                Assert.True(sent.Wait(10000));
                Assert.True(keyboardWhileHandling);
            }
        }
    }
}
