using System;

namespace Kiwi.Client.Configuration.Types.Settings
{
    public class SettingsInfo
    {
        public DateTime Created { get; set; }
        public string Source { get; set; }
        public string Version { get; set; }
    }
}
