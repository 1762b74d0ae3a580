using System;
using System.Threading.Tasks;

namespace Kiwi.Client.Common.Shared.Networking
{
    /// <summary>
    /// A running download: its task and its progress.
    /// </summary>
    public class DownloadResult<T>
    {
        public Task<T> Task { get; }
        public IObservable<DownloadState> State { get; }

        public DownloadResult(Task<T> task, IObservable<DownloadState> state)
        {
            Task = task;
            State = state;
        }
    }
}
