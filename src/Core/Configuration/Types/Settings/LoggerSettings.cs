using System;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A log device: the folder it writes to and whether debug messages are written.
    /// </summary>
    public class LoggerSettings : SettingsBase
    {
        public SettingsNode Settings { get; }
        public Uri Target { get; }
        public bool LogDebugMessages { get; }

        public LoggerSettings(string type, string id, SettingsNode settings, string target, bool logDebugMessages)
            : base(type, id)
        {
            Settings = settings;
            Target = target == null ? null : new Uri(target);
            LogDebugMessages = logDebugMessages;
        }
    }
}
