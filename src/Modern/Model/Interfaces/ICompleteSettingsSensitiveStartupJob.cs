using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Modern.Model.Interfaces
{
    /// <summary>
    /// A startup job that processes each complete settings loaded.
    /// </summary>
    public interface ICompleteSettingsSensitiveStartupJob : IStartupJob
    {
        bool Process(SettingsComplete settings);
    }
}
