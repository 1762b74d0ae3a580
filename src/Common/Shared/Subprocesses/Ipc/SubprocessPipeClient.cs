using System;

namespace Kiwi.Client.Common.Shared.Subprocesses.Ipc
{
    /// <summary>
    /// The helper program's end of the named pipe that its parent serves.
    /// </summary>
    public class SubprocessPipeClient : IDisposable
    {
        public SubprocessPipeClient(string pipeName)
        {
            throw new NotImplementedException("Issue 5: helper programs");
        }

        public void SendMessage(string message)
        {
            throw new NotImplementedException("Issue 5: helper programs");
        }

        public void Join()
        {
            throw new NotImplementedException("Issue 5: helper programs");
        }

        public void Dispose()
        {
        }
    }
}
