using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Types.Log;
using Quartz;
using Quartz.Impl;

namespace Kiwi.Client.MixpanelAnalytics
{
    /// <summary>
    /// Keeps tracked plays in the CrashAnalytics folder, one event a file, and on each firing of the cron
    /// schedule sends them (server mode On) to the analytics service's tracking call, removing each once sent.
    /// </summary>
    public class MixpanelAnalytics
    {
        private const string PLAY_EVENT = "Play";
        private const string ANALYTICS_KEY = "Analytics";

        private readonly AnalyticsSettings _settings;
        private readonly object _filesLock = new object();
        private IScheduler _scheduler;

        public MixpanelAnalytics(AnalyticsSettings settings)
        {
            _settings = settings;
        }

        private static string Folder => PathDirectory.GetFolderPath(KnownFolder.CrashAnalytics);

        public void Start()
        {
            var trigger = TriggerBuilder.Create().WithCronSchedule(_settings.Cron).Build();
            var job = JobBuilder.Create<SendJob>().Build();
            job.JobDataMap.Put(ANALYTICS_KEY, this);

            var props = new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "MixpanelAnalytics_" + Guid.NewGuid().ToString("N"),
                ["quartz.threadPool.type"] = "Quartz.Simpl.SimpleThreadPool, Quartz",
                ["quartz.threadPool.threadCount"] = "1"
            };
            _scheduler = new StdSchedulerFactory(props).GetScheduler();
            var next = _scheduler.ScheduleJob(job, trigger);
            _scheduler.Start();
            _settings.Logger?.LogClientMsg(this, LogCriteria.Type.Info,
                $"Analytika spustena (server {_settings.Mode}, rozvrh '{_settings.Cron}', prvni odeslani {next.LocalDateTime:yyyy-MM-dd HH:mm:ss}).");
        }

        public void Stop()
        {
            _scheduler?.Shutdown(true);
            _scheduler = null;
        }

        public void TrackPlay(AnalyticsItem item)
        {
            var properties = new[]
            {
                Json("token", _settings.ApiKey),
                Json("distinct_id", _settings.SoftwareId),
                "\"time\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Json("id", item.Id),
                Json("mime_type", item.MimeType),
                "\"seconds_played\":" + item.SecondsPlayed.ToString(CultureInfo.InvariantCulture),
                Json("filename", item.Filename)
            };
            var ev = "{" + Json("event", PLAY_EVENT) + ",\"properties\":{" + string.Join(",", properties) + "}}";

            lock (_filesLock)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.json"), ev);
            }
        }

        /// <summary>
        /// Sends the kept plays, one tracking call each (GET track?data=BASE64 of the event, answered "1" when taken).
        /// </summary>
        private void Send()
        {
            if (_settings.Mode != AnalyticsSettings.AnalyticsServer.On || !Directory.Exists(Folder))
            {
                _settings.Logger?.LogClientMsg(this, LogCriteria.Type.Debug, "Analytika se neodesila (server vypnut nebo zadne zaznamy).");
                return;
            }

            lock (_filesLock)
            using (var client = new WebClient())
            {
                var sent = 0;
                foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(f => f))
                {
                    try
                    {
                        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(file)));
                        var answer = client.DownloadString(GlobalSettings.Instance.AnalyticsServerUrl.TrimEnd('/') + "/track?data=" + Uri.EscapeDataString(data));
                        if (answer.Trim() != "1")
                        {
                            _settings.Logger?.LogClientMsg(this, LogCriteria.Type.Warning, $"Analyticka sluzba odmitla zaznam '{file}' (odpoved '{answer}').");
                            continue;
                        }

                        File.Delete(file);
                        sent++;
                    }
                    catch (Exception e)
                    {
                        _settings.Logger?.LogClientMsg(this, LogCriteria.Type.Warning, e, "Odeslani analytiky selhalo, zbytek zkusim pri dalsim odeslani.");
                        break;
                    }
                }

                _settings.Logger?.LogClientMsg(this, LogCriteria.Type.Info, $"Odeslano {sent} zaznamu analytiky.");
            }
        }

        private static string Json(string name, string value)
        {
            return HttpUtility.JavaScriptStringEncode(name, true) + ":" + HttpUtility.JavaScriptStringEncode(value ?? "", true);
        }

        private class SendJob : IJob
        {
            public void Execute(IJobExecutionContext context)
            {
                ((MixpanelAnalytics)context.JobDetail.JobDataMap[ANALYTICS_KEY]).Send();
            }
        }
    }
}
