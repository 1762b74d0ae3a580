using System;
using Kiwi.Client.Configuration.Types.Log;

namespace Kiwi.Client.Loggers
{
    /// <summary>
    /// Where Logger writes its messages.
    /// </summary>
    public interface ILogDevice : IDisposable
    {
        void LogMessage(LogCriteria.Type type, Exception ex, string message);
    }
}
