using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.MixpanelAnalytics;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class AnalyticsBarcodeTests
    {
        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();

        public AnalyticsBarcodeTests()
        {
            PathDirectory.DataRoot = TestSupport.NewTempDir();
        }

        private static string[] KeptPlays()
        {
            var folder = (string)PathDirectory.GetFolderPath(KnownFolder.CrashAnalytics);
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        private static void LoadLogParams(string type, int frequency)
        {
            SettingsManager.Instance.LoadCompleteSettings($"<Settings><LogParams Type='{type}' Frequency='{frequency}' ApiKey='key1'/></Settings>", null);
        }

        private static void SendPlay(string file)
        {
            EventBus.Instance.SendEvent("test", "player", "1.0", new AnalyticsLogEvent("m1", "video/mp4", 12.5, file));
        }

        [Fact]
        public void MixpanelAnalyticsJob_KeepsEachPlayOnceAfterNewSettingsOnTwelveHourSchedule()
        {
            var job = new MixpanelAnalyticsJob();
            job.Startup();
            try
            {
                LoadLogParams("local", 43200);
                LoadLogParams("local", 43200);
                Assert.True(TestSupport.WaitFor(() => _log.Messages.Count(m => m.Contains("Analytika spustena")) == 2));
                SendPlay("a b.mp4");

                var play = File.ReadAllText(Assert.Single(KeptPlays()));
                LoadLogParams("off", 43200);
                LoadLogParams("server", 600);
                Assert.True(TestSupport.WaitFor(() => _log.Contains("Unsupported period")));
                SendPlay("c.mp4");
                Assert.Single(KeptPlays());
                Assert.Contains("\"filename\":\"a b.mp4\"", play);
                Assert.Contains("\"token\":\"key1\"", play);
                var cron = new Quartz.CronExpression(Regex.Match(_log.Messages.Last(m => m.Contains("Analytika spustena")), "rozvrh '([^']+)'").Groups[1].Value);
                var first = cron.GetTimeAfter(DateTimeOffset.Now).Value;
                Assert.Equal(TimeSpan.FromHours(12), cron.GetTimeAfter(first).Value - first);
            }
            finally
            {
                job.Shutdown();
            }
        }

        [Fact]
        public void MixpanelAnalyticsJob_UnsupportedFrequencyOrOffStartsNothing()
        {
            var job = new MixpanelAnalyticsJob();
            job.Startup();
            LoadLogParams("off", 3600);
            LoadLogParams("server", 600);
            Assert.True(TestSupport.WaitFor(() => _log.Contains("Unsupported period")));
            SendPlay("a.mp4");
            job.Shutdown();

            Assert.Empty(KeptPlays());
            Assert.False(_log.Contains("Analytika spustena"));
        }

        [Fact]
        public void Firing_SendsKeptPlaysToServiceAndRemovesThemOnlyWithServerOn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var received = new List<string>();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    try
                    {
                        var context = http.GetContext();
                        lock (received)
                            received.Add(context.Request.Url.AbsolutePath + " " + Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.QueryString["data"])));
                        var answer = Encoding.ASCII.GetBytes("1");
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            UpkeepTests.SetGlobalSettings(new XElement("AnalyticsServerUrl", $"http://127.0.0.1:{port}/"));

            try
            {
                var off = new MixpanelAnalytics.MixpanelAnalytics(new AnalyticsSettings(LoggerManager.Instance.Logger, "key1", "pc1", "0/1 * * * * ?", AnalyticsSettings.AnalyticsServer.Off));
                off.TrackPlay(new AnalyticsItem("m1", "video/mp4", 3, "a.mp4"));
                off.TrackPlay(new AnalyticsItem("m2", "image/png", 5, "b.png"));
                off.Start();
                Assert.True(TestSupport.WaitFor(() => _log.Contains("se neodesila")));
                off.Stop();
                Assert.Equal(2, KeptPlays().Length);

                var on = new MixpanelAnalytics.MixpanelAnalytics(new AnalyticsSettings(LoggerManager.Instance.Logger, "key1", "pc1", "0/1 * * * * ?", AnalyticsSettings.AnalyticsServer.On));
                on.Start();
                Assert.True(TestSupport.WaitFor(() => KeptPlays().Length == 0, 20));
                on.Stop();
            }
            finally
            {
                http.Close();
            }

            Assert.Equal(2, received.Count);
            Assert.All(received, r => Assert.StartsWith("/track {\"event\":\"Play\",\"properties\":{\"token\":\"key1\",\"distinct_id\":\"pc1\"", r));
            Assert.Contains(received, r => r.Contains("\"id\":\"m1\",\"mime_type\":\"video/mp4\",\"seconds_played\":3,\"filename\":\"a.mp4\"}}"));
            Assert.Contains(received, r => r.Contains("\"filename\":\"b.png\""));
        }

        [Fact]
        public void BarcodeReaderJob_HwIdLookupFailingAndPortThatDoesNotExistAreLoggedAndJobGoesOn()
        {
            UpkeepTests.SetGlobalSettings(new XElement("BarcodePortName", "/dev/kiwi-no-such-port"), new XElement("BarcodeBaudRate", 19200),
                new XElement("BarcodeHwId", "VID_0C2E"));
            var job = new BarcodeReaderJob();
            try
            {
                Assert.True(job.Process(null));
                Assert.True(_log.Contains("Seriovy port s hardware id 'VID_0C2E' nelze vyhledat, pouziji port '/dev/kiwi-no-such-port'."));
                Assert.True(_log.Contains("Seriovy port '/dev/kiwi-no-such-port' ctecky carovych kodu nelze otevrit."));
                job.Shutdown();
            }
            finally
            {
                UpkeepTests.SetGlobalSettings(new XElement("BarcodePortName", ""), new XElement("BarcodeHwId", ""));
            }
        }
    }
}
