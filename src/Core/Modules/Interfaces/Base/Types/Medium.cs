using System;
using Kiwi.Client.Configuration.Types.Settings;

namespace Kiwi.Client.Modules.Interfaces.Base.Types
{
    /// <summary>
    /// A medium ready to be played: its settings and where its data lies.
    /// </summary>
    public class Medium
    {
        public string Id { get; }
        public string Name { get; }
        public Uri Location { get; }
        public string MimeType { get; }
        public string Hash { get; }
        public string Stretch { get; }
        public double? Transparency { get; }
        public double? Volume { get; }
        public TimeSpan? Defaultlength { get; }
        public SettingsParameters Parameters { get; }

        public Medium(string id, string name, Uri location, string mimeType, string hash, string stretch, double? transparency, double? volume, TimeSpan? defaultLength, SettingsParameters parameters)
        {
            Id = id;
            Name = name;
            Location = location;
            MimeType = mimeType;
            Hash = hash;
            Stretch = stretch;
            Transparency = transparency;
            Volume = volume;
            Defaultlength = defaultLength;
            Parameters = parameters;
        }
    }
}
