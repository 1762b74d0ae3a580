using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Client
{
    /// <summary>
    /// The settings the client runs on now.
    /// </summary>
    public class ClientSettings
    {
        public SettingsBasic Basic { get; internal set; }
    }
}
