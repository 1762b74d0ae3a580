using System;

namespace Kiwi.Client.Common.Shared.Networking
{
    public class DownloadState
    {
        public bool IsFinished { get; }
        public double? PercentDone { get; }
        public TimeSpan? PredictedRemainingTime { get; }

        public DownloadState(bool isFinished, double? percentDone, TimeSpan? predictedRemainingTime)
        {
            IsFinished = isFinished;
            PercentDone = percentDone;
            PredictedRemainingTime = predictedRemainingTime;
        }
    }
}
