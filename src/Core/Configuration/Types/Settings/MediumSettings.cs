using System;

namespace Kiwi.Client.Configuration.Types.Settings
{
    /// <summary>
    /// A medium of the complete settings: where it comes from and how it plays.
    /// </summary>
    public class MediumSettings
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public Uri UriPath { get; set; }
        public string MimeType { get; set; }
        public string Hash { get; set; }
        public string Md5 { get; set; }
        public string Stretch { get; set; }
        public double? Transparency { get; set; }
        public double? Volume { get; set; }
        public TimeSpan? DefaultLength { get; set; }
        public SettingsParameters Parameters { get; set; } = new SettingsParameters();
    }
}
