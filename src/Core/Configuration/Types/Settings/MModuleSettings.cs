using Kiwi.Client.Configuration.Interfaces;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A media module and the media it shows.
    /// </summary>
    public class MModuleSettings : SettingsBase
    {
        public IContentStructureSettings<MediumSettings> Content { get; set; }
    }
}
