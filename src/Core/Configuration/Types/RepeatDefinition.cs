using System;

namespace Kiwi.Client.Configuration.Types
{
    /// <summary>
    /// When something runs: from Start to End, every Interval, at most RepeatCount more times.
    /// </summary>
    public class RepeatDefinition
    {
        public DateTime? Start { get; }
        public DateTime? End { get; }
        public TimeSpan? Interval { get; }
        public long? RepeatCount { get; }

        public RepeatDefinition(DateTime? start, DateTime? end, TimeSpan? interval, long? repeatCount)
        {
            Start = start;
            End = end;
            Interval = interval;
            RepeatCount = repeatCount;
        }
    }
}
