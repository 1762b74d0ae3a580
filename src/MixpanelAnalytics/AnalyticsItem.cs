namespace Kiwi.Client.MixpanelAnalytics
{
    /// <summary>
    /// One tracked play of a medium.
    /// </summary>
    public class AnalyticsItem
    {
        public string Id { get; }
        public string MimeType { get; }
        public double SecondsPlayed { get; }
        public string Filename { get; }

        public AnalyticsItem(string id, string mimeType, double secondsPlayed, string filename)
        {
            Id = id;
            MimeType = mimeType;
            SecondsPlayed = secondsPlayed;
            Filename = filename;
        }
    }
}
