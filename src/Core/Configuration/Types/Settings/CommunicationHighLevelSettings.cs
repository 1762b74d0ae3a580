using System;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// The server communicator: its server's address and the low-level modules it works through.
    /// </summary>
    public class CommunicationHighLevelSettings : SettingsBase
    {
        public Uri Address { get; set; }
        public string SettingsDownloaderLowLevelModuleName { get; set; }
        public string CheckForUpdatesLowLevelModuleName { get; set; }
        public string MessageReporterLowLevelModuleName { get; set; }
    }
}
