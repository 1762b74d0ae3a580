using System;

namespace Kiwi.Client.Configuration.Types
{
    /// <summary>
    /// One entry of a task's timetable: when it runs and for how long.
    /// </summary>
    public class RunDefinition
    {
        public RepeatDefinition RepeatSettings { get; }
        public TimeSpan? Duration { get; }

        public RunDefinition(RepeatDefinition repeatSettings, TimeSpan? duration)
        {
            RepeatSettings = repeatSettings;
            Duration = duration;
        }
    }
}
