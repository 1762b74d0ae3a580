using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A task module and its timetable.
    /// </summary>
    public class TaskSettings : SettingsBase
    {
        /// <summary>
        /// What a task does with the runs it missed while the client was off.
        /// </summary>
        public enum OutDatedRunCall
        {
            DoNothing,
            List,
            OnlyLast
        }

        public OutDatedRunCall OutdatedRun { get; set; }
        public long? TotalRunsLimit { get; set; }
        public List<RunDefinition> TimeTable { get; set; } = new List<RunDefinition>();

        public TaskSettings(string type, string id)
            : base(type, id)
        {
        }
    }
}
