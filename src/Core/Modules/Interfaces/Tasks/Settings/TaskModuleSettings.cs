using System.Collections.Generic;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;

namespace Kiwi.Client.Modules.Interfaces.Tasks.Settings
{
    /// <summary>
    /// What a task module gets at Init: its timetable and how it treats missed runs.
    /// </summary>
    public class TaskModuleSettings : ModuleSettingsBase
    {
        public TaskSettings.OutDatedRunCall OutdatedRun { get; }
        public long? TotalRunsLimit { get; }
        public List<RunDefinition> TimeTable { get; }

        public TaskModuleSettings(TaskSettings settings, ILogger logger)
            : base(settings.Type, settings.Id, logger)
        {
            OutdatedRun = settings.OutdatedRun;
            TotalRunsLimit = settings.TotalRunsLimit;
            TimeTable = settings.TimeTable;
        }
    }
}
