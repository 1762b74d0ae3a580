namespace Kiwi.Client.Configuration.Types.Settings
{
    public class CommunicationLowLevelSettings : SettingsBase
    {
    }
}
