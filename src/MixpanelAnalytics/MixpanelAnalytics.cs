using System;

namespace Kiwi.Client.MixpanelAnalytics
{
    /// <summary>
    /// Keeps tracked plays and sends them to the analytics service on a schedule.
    /// </summary>
    public class MixpanelAnalytics
    {
        private readonly AnalyticsSettings _settings;

        public MixpanelAnalytics(AnalyticsSettings settings)
        {
            _settings = settings;
        }

        public void Start()
        {
            throw new NotImplementedException("Issue 13: analytics");
        }

        public void Stop()
        {
            throw new NotImplementedException("Issue 13: analytics");
        }

        public void TrackPlay(AnalyticsItem item)
        {
            throw new NotImplementedException("Issue 13: analytics");
        }
    }
}
