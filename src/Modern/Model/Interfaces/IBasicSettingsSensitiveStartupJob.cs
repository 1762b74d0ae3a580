using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Modern.Model.Interfaces
{
    /// <summary>
    /// A startup job that processes each basic settings loaded.
    /// </summary>
    public interface IBasicSettingsSensitiveStartupJob : IStartupJob
    {
        bool Process(SettingsBasic settings);
    }
}
