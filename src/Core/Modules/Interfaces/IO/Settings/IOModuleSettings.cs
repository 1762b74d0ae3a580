using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;

namespace Kiwi.Client.Modules.Interfaces.IO.Settings
{
    public class IOModuleSettings : ModuleSettingsBase
    {
        public IOSettings Settings { get; }

        public IOModuleSettings(IOSettings settings, ILogger logger)
            : base(settings.Type, settings.Id, logger)
        {
            Settings = settings;
        }
    }
}
