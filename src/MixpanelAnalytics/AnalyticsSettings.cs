using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.MixpanelAnalytics
{
    /// <summary>
    /// How play analytics are kept and sent.
    /// </summary>
    public class AnalyticsSettings
    {
        public enum AnalyticsServer
        {
            Off,
            On
        }

        public ILogger Logger { get; }
        public string ApiKey { get; }
        public string SoftwareId { get; }
        public string Cron { get; }
        public AnalyticsServer Mode { get; }

        public AnalyticsSettings(ILogger logger, string apiKey, string softwareId, string cron, AnalyticsServer mode)
        {
            Logger = logger;
            ApiKey = apiKey;
            SoftwareId = softwareId;
            Cron = cron;
            Mode = mode;
        }
    }
}
