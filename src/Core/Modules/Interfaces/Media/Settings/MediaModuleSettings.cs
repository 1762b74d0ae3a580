using System.Windows;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;

namespace Kiwi.Client.Modules.Interfaces.Media.Settings
{
    public class MediaModuleSettings : ModuleSettingsBase
    {
        public MModuleSettings Settings { get; }
        public Size ContentSize { get; }

        public MediaModuleSettings(MModuleSettings settings, ILogger logger, Size contentSize)
            : base(settings.Type, settings.Id, logger)
        {
            Settings = settings;
            ContentSize = contentSize;
        }
    }
}
