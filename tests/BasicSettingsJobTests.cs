using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.Model.StartupJobs;
using Xunit;

namespace Kiwi.Client.Tests
{
    /// <summary>
    /// A child job that keeps the settings it is given.
    /// </summary>
    internal class RecordingJob : IBasicSettingsSensitiveStartupJob, ICompleteSettingsSensitiveStartupJob
    {
        private readonly List<object> _received = new List<object>();
        public List<object> Received { get { lock (_received) return _received.ToList(); } }
        public bool Startup() => true;
        public void Shutdown() { }
        public bool Process(SettingsBasic settings) => Add(settings);
        public bool Process(SettingsComplete settings) => Add(settings);

        private bool Add(object settings)
        {
            lock (_received)
                _received.Add(settings);
            return true;
        }
    }

    public class BasicSettingsJobTests
    {
        private readonly string _install = TestSupport.NewTempDir();
        private readonly string _settingsPath;

        public BasicSettingsJobTests()
        {
            TestSupport.UseMemoryLogger();
            PathDirectory.DataRoot = TestSupport.NewTempDir();
            SettingsManager.Instance.InstallDirPath = _install;
            _settingsPath = Path.Combine(_install, SettingsManager.BASIC_SETTINGS_FILE_NAME);
        }

        [Fact]
        public void NoFile_WritesDefaultAndItsSettingsReachEveryChild()
        {
            var loggerJob = new LoggerLiteJob();
            var recorder = new RecordingJob();
            var job = new BasicSettingsJob(loggerJob, recorder);
            try
            {
                Assert.True(job.Startup());
                Assert.True(TestSupport.WaitFor(() => recorder.Received.Count == 1));
                loggerJob.Logger.LogClientMsg(this, LogCriteria.Type.Info, "default works");
            }
            finally
            {
                job.Shutdown();
            }

            Assert.Equal(SettingsManager.CreateDefaultBasicSettingsString(), File.ReadAllText(_settingsPath));
            var basic = (SettingsBasic)recorder.Received[0];
            Assert.Same(basic, SettingsManager.Instance.Settings.Basic);
            Assert.Equal("HighLevelCommunicator", basic.DefaultServerCommunicator.Type);
            Assert.Equal(Path.Combine(PathDirectory.DataRoot, "Server"), basic.DefaultServerCommunicator.Address.LocalPath);
            Assert.StartsWith(PathDirectory.DataRoot, basic.ConfigLocation.LocalPath);
            var log = Directory.GetFiles(Path.Combine(PathDirectory.DataRoot, "Logs")).Single();
            Assert.Contains("default works", File.ReadAllText(log));
        }

        [Fact]
        public void ClickOnceParametersWrittenByUpdateBasicSettings_AreLoadedIntoSettingsAndGlobalSettings()
        {
            var parameters = new Dictionary<string, object> { { "SoftwareID", "kiosk-7" }, { "BarcodePortName", "COM3" }, { "DeleteOldContentInMonths", 5 } };
            var result = SettingsManager.Instance.UpdateBasicSettings(SettingsManager.CreateDefaultBasicSettingsString(), _settingsPath, parameters);
            Assert.True(result.OK);
            Assert.False(SettingsManager.Instance.UpdateBasicSettings("<broken", _settingsPath, parameters).OK);

            var recorder = new RecordingJob();
            var job = new BasicSettingsJob(recorder);
            try
            {
                Assert.True(job.Startup());
                Assert.True(TestSupport.WaitFor(() => recorder.Received.Count == 1));
            }
            finally
            {
                job.Shutdown();
            }

            Assert.Equal("kiosk-7", ((SettingsBasic)recorder.Received[0]).SoftwareID);
            Assert.Equal("kiosk-7", GlobalSettings.Instance.SoftwareId);
            Assert.Equal("COM3", GlobalSettings.Instance.BarcodePortName);
            Assert.Equal(5, GlobalSettings.Instance.DeleteOldContentInMonths);
        }

        [Fact]
        public void BrokenFile_IsMovedToFailAndReplacedByDefaultWhichIsLoaded()
        {
            File.WriteAllText(_settingsPath, "<ClientSettings><LogDir>");
            var recorder = new RecordingJob();
            var job = new BasicSettingsJob(recorder);
            try
            {
                Assert.True(job.Startup());
                Assert.True(TestSupport.WaitFor(() => recorder.Received.Count == 1));
            }
            finally
            {
                job.Shutdown();
            }

            Assert.Equal("<ClientSettings><LogDir>", File.ReadAllText(_settingsPath + ".fail"));
            Assert.Equal(SettingsManager.CreateDefaultBasicSettingsString(), File.ReadAllText(_settingsPath));
            Assert.Same(recorder.Received[0], SettingsManager.Instance.Settings.Basic);
        }
    }
}
