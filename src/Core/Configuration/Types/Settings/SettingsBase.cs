namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A settings entry that names a module: its type and its id.
    /// </summary>
    public abstract class SettingsBase
    {
        public string Type { get; set; }
        public string Id { get; set; }

        protected SettingsBase()
        {
        }

        protected SettingsBase(string type, string id)
        {
            Type = type;
            Id = id;
        }
    }
}
