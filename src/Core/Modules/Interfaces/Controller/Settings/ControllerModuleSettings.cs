using System.Collections.Generic;
using Kiwi.Client.Common.Shared.SystemInfo;
using Kiwi.Client.Configuration.Interfaces;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;

namespace Kiwi.Client.Modules.Interfaces.Controller.Settings
{
    /// <summary>
    /// What the visual controller gets at Init: its settings, the media modules of each screen
    /// and the content it plays.
    /// </summary>
    public class ControllerModuleSettings : ModuleSettingsBase
    {
        public ControllerSettings Settings { get; }
        public Dictionary<ScreenInfo, IContentStructureSettings<MModuleSettings>> Layout { get; }
        public List<MModuleSettings> Media { get; }
        public bool AlwaysOnTop { get; }
        public int DisplaysInUse { get; }
        public List<MediumSettings> MediaList { get; }
        public object ContentTasks { get; }
        public object ContentTasksComplete { get; }
        public object Behavior { get; }

        public ControllerModuleSettings(ControllerSettings settings, ILogger logger, Dictionary<ScreenInfo, IContentStructureSettings<MModuleSettings>> layout, List<MModuleSettings> media, bool alwaysOnTop, int displaysInUse, List<MediumSettings> mediaList, object contentTasks, object contentTasksComplete, object behavior)
            : base(settings.Type, settings.Id, logger)
        {
            Settings = settings;
            Layout = layout;
            Media = media;
            AlwaysOnTop = alwaysOnTop;
            DisplaysInUse = displaysInUse;
            MediaList = mediaList;
            ContentTasks = contentTasks;
            ContentTasksComplete = contentTasksComplete;
            Behavior = behavior;
        }
    }
}
