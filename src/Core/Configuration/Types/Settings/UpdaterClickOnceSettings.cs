namespace Kiwi.Client.Configuration.Types.Settings
{
    public class UpdaterClickOnceSettings
    {
        public RepeatDefinition Timing { get; set; }
    }
}
