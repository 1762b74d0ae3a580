using System;
using System.Collections.Generic;
using log4net.Appender;
using log4net.Core;

namespace Kiwi.Client.Loggers.Sentry
{
    /// <summary>
    /// A log4net appender that sends each event, with its tags, to the bug tracker.
    /// </summary>
    public class SentryAppender : AppenderSkeleton
    {
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public void AddTag(string key, string value)
        {
            lock (_tags)
                _tags[key] = value;
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            throw new NotImplementedException("Issue 3: logging");
        }
    }
}
