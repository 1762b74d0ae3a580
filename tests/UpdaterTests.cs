#pragma warning disable xUnit1031 // the program's own tasks are waited on, as it does
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
using Xunit;

namespace Kiwi.Client.Tests
{
    /// <summary>Files over http on 127.0.0.1, counting requests; a gate holds each request.</summary>
    internal sealed class LocalHttp : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public SemaphoreSlim Gate;
        public int Hits;
        public string Root { get; }

        public LocalHttp()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                Interlocked.Increment(ref Hits);
                Gate?.Wait(TimeSpan.FromSeconds(30));
                byte[] data;
                lock (Files)
                    Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out data);
                ctx.Response.StatusCode = data == null ? 404 : 200;
                if (data != null)
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    public class UpdaterTests : IDisposable
    {
        private static GeneralBasicSettingsProcessorJob _processor;

        public void Dispose() => StopClient();

        internal static void StopClient()
        {
            _processor?.Shutdown();
            _processor = null;
        }

        /// <summary>A client under a fresh data root, with the default basic settings.</summary>
        internal static MemoryLogDevice StartClient()
        {
            StopClient();
            var log = TestSupport.UseMemoryLogger();
            PathDirectory.DataRoot = TestSupport.NewTempDir();
            SettingsManager.Instance.InstallDirPath = PathDirectory.DataRoot;
            SettingsManager.Instance.LoadBasicSettings(SettingsManager.CreateDefaultBasicSettingsString()).Wait();
            Directory.CreateDirectory(ModulesDir);
            Directory.CreateDirectory(ServerModulesDir);
            _processor = new GeneralBasicSettingsProcessorJob();
            _processor.Process(SettingsManager.Instance.Settings.Basic);
            UpdaterManager.Instance.AllowUpdating = true;
            return log;
        }

        private static string ModulesDir => SettingsManager.Instance.Settings.Basic.DynamicModulesDirectoryPath.LocalPath;
        private static string ServerModulesDir => Path.Combine(PathDirectory.DataRoot, "Server", "modules");

        /// <summary>Complete settings through CompleteSettingsJob with GeneralCompleteSettingsJob.</summary>
        internal static CompleteSettingsJob LoadCompleteSettings(string innerXml, CompleteSettingsJob job = null)
        {
            var basic = SettingsManager.Instance.Settings.Basic;
            Directory.CreateDirectory(Path.GetDirectoryName(basic.ConfigLocation.LocalPath));
            File.WriteAllText(basic.ConfigLocation.LocalPath, "<Settings><Info Source=\"test\" Version=\"1\"/>" + innerXml + "</Settings>");
            if (job == null)
            {
                job = new CompleteSettingsJob(new GeneralCompleteSettingsJob());
                Assert.True(job.Startup());
            }
            Assert.True(job.Process(basic));
            return job;
        }

        [Fact]
        public void UpdaterFiring_MovesNewerServerModuleIntoModulesFolderAndLogsResult()
        {
            var log = StartClient();
            File.WriteAllText(Path.Combine(ServerModulesDir, "HighLevelCommunicator_2.0.0.dll"), "new module");

            var job = LoadCompleteSettings("<Updaters><Updater Id=\"U1\" Interval=\"00:00:01\" RepeatCount=\"3\"/></Updaters>");
            try
            {
                var moved = Path.Combine(ModulesDir, "HighLevelCommunicator_2.0.0.dll");
                Assert.True(TestSupport.WaitFor(() => log.Contains("HighLevelCommunicator (NewVersion): OK"), 20));
                Assert.Equal("new module", File.ReadAllText(moved));
            }
            finally
            {
                job.Shutdown();
            }
        }

        [Fact]
        public void DownloadUpdate_RefusedWhileOneRunsAndAfterFinishAllUpdates_WhichWaitsForTheRunningOne()
        {
            StartClient();
            File.WriteAllText(Path.Combine(ServerModulesDir, "Reports_1.0.0.dll"), "reports");
            using (var http = new LocalHttp { Gate = new SemaphoreSlim(0) })
            {
                http.Files["Slow_1.0.0.dll"] = new byte[] { 1, 2, 3 };
                var slow = new ModuleUpdateDefinition("Slow", "1.0.0", "5289df737df57326fcdd22597afb1fac" /* MD5 of 1, 2, 3 */, new Uri(http.Root + "Slow_1.0.0.dll"), UpdateState.NewModule);
                try
                {
                    var first = UpdaterManager.Instance.DownloadUpdate(slow);
                    Assert.True(TestSupport.WaitFor(() => http.Hits == 1));
                    Assert.False(UpdaterManager.Instance.DownloadUpdate(slow).Result);
                    http.Gate.Release();
                    Assert.True(first.Result);

                    Assert.True(UpdaterManager.Instance.DownloadUpdate("Reports").Result);
                    Assert.Equal("reports", File.ReadAllText(Path.Combine(ModulesDir, "Reports_1.0.0.dll")));

                    var running = UpdaterManager.Instance.DownloadUpdate(slow);
                    Assert.True(TestSupport.WaitFor(() => http.Hits == 2));
                    var finish = UpdaterManager.Instance.FinishAllUpdates();
                    Assert.False(finish.Wait(500));
                    http.Gate.Release();
                    Assert.True(finish.Wait(10000));
                    Assert.True(running.Result);
                    Assert.False(UpdaterManager.Instance.DownloadUpdate(slow).Result);
                    Assert.Equal(2, http.Hits);
                }
                finally
                {
                    http.Gate.Release(5);
                    UpdaterManager.Instance.AllowUpdating = true;
                }
            }
        }

        [Fact]
        public void DownloadUpdate_FalseOnWrongHashOrUnmovedFile_FaultedDownloadLeavesNextOneRunning()
        {
            StartClient();
            var onServer = Path.Combine(ServerModulesDir, "Reports_1.0.0.dll");
            File.WriteAllText(onServer, "reports");
            var installed = Path.Combine(ModulesDir, "Reports_1.0.0.dll");
            var waiting = Path.Combine(SettingsManager.Instance.Settings.Basic.DynamicModulesUpdateDirectoryPath.LocalPath, "Reports_1.0.0.dll");
            var wrongHash = new ModuleUpdateDefinition("Reports", "1.0.0", "0", new Uri(onServer), UpdateState.NewModule);

            Assert.False(UpdaterManager.Instance.DownloadUpdate(wrongHash).Result);
            Assert.False(File.Exists(installed) || File.Exists(waiting));

            Directory.Delete(ModulesDir);
            Assert.False(UpdaterManager.Instance.DownloadUpdate("Reports").Result);
            Assert.True(File.Exists(waiting));
            Directory.CreateDirectory(ModulesDir);

            var basic = SettingsManager.Instance.Settings.Basic;
            var updatesDir = basic.DynamicModulesUpdateDirectoryPath;
            basic.DynamicModulesUpdateDirectoryPath = null;
            Assert.ThrowsAny<Exception>(() => UpdaterManager.Instance.DownloadUpdate(wrongHash).Result);
            Assert.ThrowsAny<Exception>(() => UpdaterManager.Instance.DownloadUpdates(new List<ModuleUpdateDefinition> { wrongHash }).Result);
            basic.DynamicModulesUpdateDirectoryPath = updatesDir;

            Assert.True(UpdaterManager.Instance.DownloadUpdate("Reports").Result);
            Assert.Equal("reports", File.ReadAllText(installed));
        }

        [Fact]
        public void ClickOnceTimingAndUpdateCommand_AnsweredWithErrorWhileCheckingForUpdates()
        {
            StartClient();
            Assert.False(UpdaterManager.Instance.ClickOnceCheck().Result);
            var results = new List<UpdateResult>();
            var job = new ClickOnceUpdaterJob();
            using (EventBus.Instance.SubscribeToEvent<UpdatePlatformResponseEvent>(SubscribingModules.All, e => { lock (results) results.Add(e.Result); }))
            {
                Assert.True(job.Startup());
                var basic = SettingsManager.Instance.Settings.Basic;
                basic.ClickOnceUpdater = new UpdaterClickOnceSettings { Timing = new RepeatDefinition(null, null, TimeSpan.FromSeconds(1), 1) };
                Assert.True(job.Process(basic));
                Assert.True(TestSupport.WaitFor(() => { lock (results) return results.Count == 1; }));

                EventBus.Instance.SendEvent("test", "test", "1.0.0", new UpdatePlatformRequestEvent());
                Assert.True(TestSupport.WaitFor(() => { lock (results) return results.Count == 2; }));
                job.Shutdown();
            }
            Assert.All(results, r => Assert.Equal(UpdateResult.ErrorWhileCheckingForUpdates, r));
        }
    }
}
