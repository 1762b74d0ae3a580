using System;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Configuration.Types.Log;

namespace Kiwi.Client.Modules.Interfaces.Base.Interfaces
{
    public interface ILogger : INiceLogger
    {
        void LogClientMsg(object source, LogCriteria.Type msgType, string msg);
        void LogClientMsg(object source, LogCriteria.Type msgType, Exception ex);
        void LogClientMsg(object source, LogCriteria.Type msgType, Exception ex, string msg);
        void LogClientMsg(Type staticSource, LogCriteria.Type msgType, string msg);
        void LogClientMsg(Type staticSource, LogCriteria.Type msgType, Exception ex);
        void LogClientMsg(Type staticSource, LogCriteria.Type msgType, Exception ex, string msg);
        void LogModuleMsg(IClientModuleBase module, LogCriteria.Type msgType, string msg);
        void LogModuleMsg(IClientModuleBase module, LogCriteria.Type msgType, Exception ex);
        void LogModuleMsg(IClientModuleBase module, LogCriteria.Type msgType, Exception ex, string msg);
    }
}
