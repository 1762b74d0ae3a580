using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    /// <summary>
    /// Trida startupJob, ktera spousti profiler a administrativni nastroje.
    /// </summary>
    internal class AdministrativeToolsJob : IStartupJob, IBasicSettingsSensitiveStartupJob
    {
        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
            AdministrativeToolsLoader.Instance.Unload();
        }

        public bool Process(SettingsBasic settings)
        {
            Shutdown();

            if (!settings.DisableAdministrativeTools)
            {
                AdministrativeToolsLoader.Instance.Load(settings.Profiler);
            }

            return true;
        }
    }
}
