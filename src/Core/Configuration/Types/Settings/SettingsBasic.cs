using System;
using System.Collections.Generic;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// The basic settings of client_settings.xml in the install folder.
    /// </summary>
    public class SettingsBasic
    {
        public string SoftwareID { get; set; }
        public string ClientVersion { get; set; }
        public string LogDir { get; set; }
        public Uri ConfigLocation { get; set; }
        public Uri DefaultConfigLocation { get; set; }
        public Uri DynamicModulesDirectoryPath { get; set; }
        public Uri DynamicModulesUpdateDirectoryPath { get; set; }
        public Uri DynamicModulesDeletedPath { get; set; }
        public CommunicationHighLevelSettings DefaultServerCommunicator { get; set; }
        public List<CommunicationLowLevelSettings> ServerCommunicatorLowLevelModules { get; set; } = new List<CommunicationLowLevelSettings>();
        public UpdaterClickOnceSettings ClickOnceUpdater { get; set; }
        public bool DisableAdministrativeTools { get; set; }
        public string Profiler { get; set; }
        public bool AlwaysOnTop { get; set; }
        public int DisplaysInUse { get; set; }
    }
}
