using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Kiwi.Client.Common.Shared.Subprocesses.Ipc
{
    /// <summary>
    /// The helper program's end of the named pipe that its parent serves. Each message goes as one
    /// UTF-8 line.
    /// </summary>
    public class SubprocessPipeClient : IDisposable
    {
        private const int CONNECT_TIMEOUT_MS = 10000;

        private readonly NamedPipeClientStream _pipe;
        private readonly StreamWriter _writer;
        private readonly object _writeLock = new object();

        public SubprocessPipeClient(string pipeName)
        {
            // Asynchronous, so that Join's waiting read does not hold up SendMessage's writes.
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            _pipe.Connect(CONNECT_TIMEOUT_MS);
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void SendMessage(string message)
        {
            lock (_writeLock)
                _writer.WriteLine(message);
        }

        /// <summary>
        /// Blocks until the other side closes the pipe.
        /// </summary>
        public void Join()
        {
            var buffer = new byte[256];
            try
            {
                while (_pipe.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (IOException)
            {
            }
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
