namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A module updater and when it checks for updates.
    /// </summary>
    public class UpdaterSettings
    {
        public string Id { get; set; }
        public RepeatDefinition Timing { get; set; }
    }
}
