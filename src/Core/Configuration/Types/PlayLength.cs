using System;

namespace Kiwi.Client.Configuration.Types
{
    /// <summary>
    /// How long a content plays.
    /// </summary>
    public class PlayLength
    {
        public enum ContentEndedType
        {
            AfterPeriod
        }

        public ContentEndedType Type { get; }
        public TimeSpan Length { get; }

        public PlayLength(ContentEndedType type, TimeSpan length)
        {
            Type = type;
            Length = length;
        }
    }
}
