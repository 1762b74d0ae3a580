/*
 * Buffers log calls until a real log device is attached, then forwards them to it. Before
 * SetLogDevice, each LogMessage stores a deferred call in _memory. SetLogDevice installs the
 * device once, and Recall then replays the stored calls in arrival order, each with a "[delayed
 * time/thread] " prefix. After that, messages go straight to the device. Dispose drops anything
 * still buffered and disposes the device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Kiwi.Client.Common.Attributes;
using Kiwi.Client.Common.Attributes.Enums;
using Kiwi.Client.Configuration.Types.Log;

namespace Kiwi.Client.Loggers
{
    internal class LogDeviceWithMemory : ILogDevice
    {
        /// <summary>
        /// Date and time with five fractional-second digits, used only in the delayed prefix.
        /// </summary>
        private const string DELAYED_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss,fffff";

        private readonly object _lockObj = new object();
        private readonly List<Action> _memory = new List<Action>();

        private ILogDevice _logDevice;

        public void LogMessage(LogCriteria.Type type, Exception ex, string message)
        {
            lock (_lockObj)
            {
                if (!AnyLoggerReady())
                {
                    // The prefix is built now, so it shows the time and thread of the original call.
                    var timestamp = GenerateTimestamp();
                    Remember(() => _logDevice.LogMessage(type, ex, timestamp + message));
                    return;
                }

                _logDevice.LogMessage(type, ex, message);
            }
        }

        [ThreadSafety(SafetyKind.HighlyThreadSafe)]
        private static string GenerateTimestamp()
        {
            return string.Format("[delayed {0}/{1}] ", DateTime.Now.ToString(DELAYED_DATE_FORMAT), Thread.CurrentThread.ManagedThreadId);
        }

        public void SetLogDevice(ILogDevice logDevice)
        {
            // Once a non-null device is set, any further call throws.
            lock (_lockObj)
            {
                if(_logDevice != null)
                    throw new NotSupportedException("It is not actually good idea to change log device during application run.");

                _logDevice = logDevice;
                Recall();
            }
        }

        public void Dispose()
        {
            lock (_memory)
                _memory.Clear();

            _logDevice?.Dispose();
        }

        [ThreadSafety(SafetyKind.HighlyThreadSafe)]
        private bool AnyLoggerReady()
        {
            return _logDevice != null;
        }

        [ThreadSafety(SafetyKind.HighlyThreadSafe)]
        private void Remember(Action action)
        {
            lock (_memory)
                _memory.Add(action);
        }
        
        [ThreadSafety(SafetyKind.HighlyThreadSafe)]
        private void Recall()
        {
            if(_memory.Count == 0)
                return;

            Action[] backup;
            lock (_memory)
            {
                // The list is copied and cleared under the lock and the copy is invoked outside
                // it, so replayed calls never run while _memory is held.
                backup = _memory.ToArray();
                _memory.Clear();
            }

            foreach (Action action in backup)
                action.Invoke();
        }
    }
}
