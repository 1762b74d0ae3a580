using Kiwi.Client.Common.Shared.Reporter;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;

namespace Kiwi.Client.Modules.Events.Events
{
    public enum UpdateResult
    {
        UpdateSuccessfull,
        UpdateFailed,
        NoUpdatesAvailable,
        ErrorWhileCheckingForUpdates
    }

    public class AnalyticsLogEvent : BaseEvent
    {
        public string Id { get; }
        public string MimeType { get; }
        public double SecondsPlayed { get; }
        public string Filename { get; }

        public AnalyticsLogEvent(string id, string mimeType, double secondsPlayed, string filename)
        {
            Id = id;
            MimeType = mimeType;
            SecondsPlayed = secondsPlayed;
            Filename = filename;
        }
    }

    public class DynamicContentClickEvent : BaseEvent
    {
        public string MediumUri { get; }
        public PlayLength PlayLength { get; }
        public string MimeType { get; }
        public string Parameters { get; }
        public int Count { get; }
        public string TargetType { get; }
        public string Target { get; }

        public DynamicContentClickEvent(string mediumUri, PlayLength playLength, string mimeType, string parameters, int count, string targetType, string target)
        {
            MediumUri = mediumUri;
            PlayLength = playLength;
            MimeType = mimeType;
            Parameters = parameters;
            Count = count;
            TargetType = targetType;
            Target = target;
        }
    }

    public class GlobalVolumeEvent : BaseEvent
    {
        public double Volume { get; }

        public GlobalVolumeEvent(double volume)
        {
            Volume = volume;
        }
    }

    public class HideStatusEvent : BaseEvent
    {
    }

    public class IncomingClientCommandEvent : BaseEvent
    {
        public ClientCommand Command { get; }

        public IncomingClientCommandEvent(ClientCommand command)
        {
            Command = command;
        }
    }

    public class InvalidateImageCacheEvent : BaseEvent
    {
    }

    public class KiwiHwReportEvent : BaseEvent
    {
        public Report Report { get; }

        public KiwiHwReportEvent(Report report)
        {
            Report = report;
        }
    }

    public class LoadingInteruptedEvent : BaseEvent
    {
    }

    public class PlayerWindowReadyEvent : BaseEvent
    {
    }

    public class SettingsReceivedEvent : BaseEvent
    {
    }

    public class ShowKeyboardEvent : BaseEvent
    {
        public bool Show { get; }

        public ShowKeyboardEvent(bool show)
        {
            Show = show;
        }
    }

    public class ShowStatusEvent : BaseEvent
    {
        public string Text { get; }

        public ShowStatusEvent(string text)
        {
            Text = text;
        }
    }

    public class UpdatePlatformRequestEvent : BaseEvent
    {
    }

    public class UpdatePlatformResponseEvent : BaseEvent
    {
        public UpdateResult Result { get; }

        public UpdatePlatformResponseEvent(UpdateResult result)
        {
            Result = result;
        }
    }
}
