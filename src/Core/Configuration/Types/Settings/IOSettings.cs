namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// An IO module and its own settings.
    /// </summary>
    public class IOSettings : SettingsBase
    {
        public object Settings { get; }

        public IOSettings(string type, string id, object settings)
            : base(type, id)
        {
            Settings = settings;
        }
    }
}
