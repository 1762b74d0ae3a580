using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Loggers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiwi.Client.Tests
{
    /// <summary>
    /// A log device that keeps every message, for the tests to read.
    /// </summary>
    internal class MemoryLogDevice : ILogDevice
    {
        private readonly List<string> _messages = new List<string>();

        public List<string> Messages
        {
            get { lock (_messages) return _messages.ToList(); }
        }

        public void LogMessage(LogCriteria.Type type, Exception ex, string message)
        {
            lock (_messages)
                _messages.Add(message + (ex == null ? "" : " | " + ex.Message));
        }

        public bool Contains(string part) => Messages.Any(m => m.Contains(part));

        public void Dispose()
        {
        }
    }

    internal static class TestSupport
    {
        /// <summary>
        /// Sets a Logger over a fresh MemoryLogDevice into LoggerManager, as LoggerLiteJob does.
        /// </summary>
        public static MemoryLogDevice UseMemoryLogger()
        {
            var device = new MemoryLogDevice();
            LoggerManager.Instance.SetLogger(new Logger(device));
            return device;
        }

        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "kiwi-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Waits until the condition holds, at most the given seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
