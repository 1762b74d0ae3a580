using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// The complete settings that the server sends: what the client runs and shows.
    /// </summary>
    public class SettingsComplete
    {
        public SettingsInfo Info { get; set; }
        public SettingsBasic BasicSettings { get; set; }
        public CommunicationHighLevelSettings CommunicatorHighLevel { get; set; }
        public List<CommunicationLowLevelSettings> CommunicationsLowLevel { get; set; } = new List<CommunicationLowLevelSettings>();
        public List<IOSettings> IOs { get; set; } = new List<IOSettings>();
        public List<LogicSettings> Logics { get; set; } = new List<LogicSettings>();
        public List<MModuleSettings> Media { get; set; } = new List<MModuleSettings>();
        public List<MediumSettings> MediaList { get; set; } = new List<MediumSettings>();
        public List<TaskSettings> Tasks { get; set; } = new List<TaskSettings>();
        public List<UpdaterSettings> Updaters { get; set; } = new List<UpdaterSettings>();
        public ControllerSettings VisualController { get; set; }
        public LogParamsSettings LogParams { get; set; }
        public object ContentTasks { get; set; }
        public object ContentTasksComplete { get; set; }
        public object Behavior { get; set; }
    }
}
