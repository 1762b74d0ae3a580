using System;
using System.Collections.Generic;
using log4net.Appender;
using log4net.Core;
using Sentry;

namespace Kiwi.Client.Loggers.Sentry
{
    /// <summary>
    /// A log4net appender that sends each event, with its tags and the EnvironmentInfo, to the bug
    /// tracker that its configuration names (the Dsn, e.g. &lt;dsn value="https://KEY@HOST/PROJECT" /&gt;).
    /// </summary>
    public class SentryAppender : AppenderSkeleton
    {
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly EnvironmentInfo _environment = new EnvironmentInfo();
        private SentryClient _client;

        public string Dsn { get; set; }

        public void AddTag(string key, string value)
        {
            lock (_tags)
                _tags[key] = value;
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (string.IsNullOrEmpty(Dsn))
                return;

            if (_client == null)
                _client = new SentryClient(new SentryOptions { Dsn = Dsn, AutoSessionTracking = false });

            var sentryEvent = new SentryEvent(loggingEvent.ExceptionObject)
            {
                Message = loggingEvent.RenderedMessage,
                Logger = loggingEvent.LoggerName,
                Level = ToSentryLevel(loggingEvent.Level)
            };
            lock (_tags)
                foreach (var tag in _tags)
                    sentryEvent.SetTag(tag.Key, tag.Value ?? string.Empty);
            sentryEvent.SetExtra("Environment", _environment);

            _client.CaptureEvent(sentryEvent);
        }

        protected override void OnClose()
        {
            _client?.Flush(TimeSpan.FromSeconds(2));
            base.OnClose();
        }

        private static SentryLevel ToSentryLevel(Level level)
        {
            if (level >= Level.Fatal)
                return SentryLevel.Fatal;
            if (level >= Level.Error)
                return SentryLevel.Error;
            if (level >= Level.Warn)
                return SentryLevel.Warning;
            return level >= Level.Info ? SentryLevel.Info : SentryLevel.Debug;
        }
    }
}
