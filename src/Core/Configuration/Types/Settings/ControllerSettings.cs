using System.Collections.Generic;
using Kiwi.Client.Configuration.Interfaces;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// The visual controller: its own settings and which media modules each display shows.
    /// </summary>
    public class ControllerSettings : SettingsBase
    {
        public object InnerModuleSettings { get; }
        public Dictionary<DisplayInfo, IContentStructureSettings<MModuleSettings>> AppLayout { get; }
        public int Version { get; }

        public ControllerSettings(string type, string id, object innerModuleSettings, Dictionary<DisplayInfo, IContentStructureSettings<MModuleSettings>> appLayout, int version)
            : base(type, id)
        {
            InnerModuleSettings = innerModuleSettings;
            AppLayout = appLayout;
            Version = version;
        }
    }
}
