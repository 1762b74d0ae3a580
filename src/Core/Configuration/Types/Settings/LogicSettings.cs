namespace Kiwi.Client.Configuration.Types.Settings
{
    public class LogicSettings : SettingsBase
    {
    }
}
