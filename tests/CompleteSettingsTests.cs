using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class CompleteSettingsTests
    {
        private string Settings(string version) => $"<Settings><Info Created=\"2024-05-01 10:00\" Source=\"server\" Version=\"{version}\"/>"
            + $"<CommunicatorHighLevel Type=\"HighLevelCommunicator\" Id=\"KiwiServer\" Address=\"{Path.Combine(_dir, "Server")}\"/></Settings>";

        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();
        private readonly string _dir = TestSupport.NewTempDir();

        public CompleteSettingsTests()
        {
            PathDirectory.DataRoot = _dir;
            SettingsManager.Instance.InstallDirPath = TestSupport.NewTempDir();
        }

        [Fact]
        public void DefaultBasicSettings_BringServerSettingsToChildAndConfigLocation_AndAgainWhenServerFileChanges()
        {
            var serverSettings = Path.Combine(_dir, "Server", "settings.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(serverSettings));
            File.WriteAllText(serverSettings, Settings("7"));
            var recorder = new RecordingJob();
            var job = new BasicSettingsJob(new GeneralBasicSettingsProcessorJob(), new CompleteSettingsJob(new GeneralCompleteSettingsJob(), recorder));
            try
            {
                Assert.True(job.Startup());
                var configLocation = SettingsManager.Instance.Settings.Basic.ConfigLocation.LocalPath;
                Assert.True(TestSupport.WaitFor(() => recorder.Received.Count == 1 && File.Exists(configLocation), 20));
                Assert.Equal("7", ((SettingsComplete)recorder.Received[0]).Info.Version);
                Assert.True(_log.Contains("Nacitam settings: server, 7"));
                Assert.Equal(Settings("7"), File.ReadAllText(configLocation));

                File.WriteAllText(serverSettings, Settings("8"));
                Assert.True(TestSupport.WaitFor(() => recorder.Received.Count == 2 && File.ReadAllText(configLocation) == Settings("8"), 20));
                Assert.Equal("8", ((SettingsComplete)recorder.Received[1]).Info.Version);
            }
            finally
            {
                job.Shutdown();
            }
        }

        /// <summary>
        /// Runs CompleteSettingsJob on a ConfigLocation file and a default settings file; returns
        /// what reached its child.
        /// </summary>
        private List<SettingsComplete> LoadFromFile(string configText, string defaultText)
        {
            var basic = new SettingsBasic { ConfigLocation = new Uri(Path.Combine(_dir, "settings.xml")), DefaultConfigLocation = new Uri(Path.Combine(_dir, "default.xml")) };
            File.WriteAllText(basic.ConfigLocation.LocalPath, configText);
            File.WriteAllText(basic.DefaultConfigLocation.LocalPath, defaultText);
            var published = new List<SettingsComplete>();
            var recorder = new RecordingJob();
            var job = new CompleteSettingsJob(recorder);
            using (SettingsManager.Instance.SettingsCompleteChangedObs().Subscribe(published.Add))
            {
                try
                {
                    Assert.True(job.Startup());
                    Assert.True(job.Process(basic));
                    Assert.True(TestSupport.WaitFor(() => recorder.Received.Count == published.Count));
                }
                finally
                {
                    job.Shutdown();
                }
            }
            return recorder.Received.Cast<SettingsComplete>().ToList();
        }

        [Fact]
        public void ConfigLocationFile_IsHtmlDecodedAndRewritten_AndMissingSectionComesFromDefault()
        {
            var received = LoadFromFile(HttpUtility.HtmlEncode(Settings("7")),
                "<Settings><Info Version=\"0\"/><LogParams Type=\"Mixpanel\" Frequency=\"60\" ApiKey=\"key-1\"/></Settings>");

            Assert.Equal(Settings("7"), File.ReadAllText(Path.Combine(_dir, "settings.xml")));
            Assert.Equal("7", received.Single().Info.Version);
            Assert.Equal("key-1", received.Single().LogParams.ApiKey);
            Assert.Equal("HighLevelCommunicator", received.Single().CommunicatorHighLevel.Type);
        }

        [Fact]
        public void BrokenConfigLocationFile_IsLoggedAndNotPublished()
        {
            Assert.Empty(LoadFromFile("<Settings><Info", ""));
            Assert.True(_log.Contains("Complete settings loading problem"));
            Assert.True(_log.Contains("Chyba pri parsovani settings"));
            Assert.Equal("<Settings><Info", File.ReadAllText(Path.Combine(_dir, "settings.xml")));
        }

        [Fact]
        public void NoServerCommunicator_OrOneThatDoesNotInit_ProcessFails()
        {
            SettingsManager.Instance.LoadBasicSettings(SettingsManager.CreateDefaultBasicSettingsString()).Wait();
            var job = new GeneralBasicSettingsProcessorJob();
            Assert.False(job.Process(new SettingsBasic()));

            var notAFolder = new CommunicationHighLevelSettings { Type = "HighLevelCommunicator", Id = "KiwiServer", Address = new Uri("http://127.0.0.1:1/") };
            Assert.False(job.Process(new SettingsBasic { DefaultServerCommunicator = notAFolder }));
            Assert.Null(ModuleManager.Instance.ServerCommunicator);
            Assert.True(_log.Contains("Nepodarilo se inicializovat modul high level modul - ServerCommunicator: HighLevelCommunicator"));
        }
    }
}
