using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;

namespace Kiwi.Client.Modules.Interfaces.Communicators
{
    /// <summary>
    /// What the server communicator gets at Init: its settings, its low-level modules and who
    /// this client is.
    /// </summary>
    public class CommunicationHighLevelModuleSettings : ModuleSettingsBase
    {
        public CommunicationHighLevelSettings Settings { get; }
        public CommunicationLowLevelSettings SettingsDownloader { get; }
        public CommunicationLowLevelSettings UpdatesChecker { get; }
        public CommunicationLowLevelSettings MessageReporter { get; }
        public string SoftwareId { get; }
        public string ClientVersion { get; }

        public CommunicationHighLevelModuleSettings(CommunicationHighLevelSettings settings, CommunicationLowLevelSettings settingsDownloader, CommunicationLowLevelSettings updatesChecker, CommunicationLowLevelSettings messageReporter, ILogger logger, string softwareId, string clientVersion)
            : base(settings.Type, settings.Id, logger)
        {
            Settings = settings;
            SettingsDownloader = settingsDownloader;
            UpdatesChecker = updatesChecker;
            MessageReporter = messageReporter;
            SoftwareId = softwareId;
            ClientVersion = clientVersion;
        }
    }
}
