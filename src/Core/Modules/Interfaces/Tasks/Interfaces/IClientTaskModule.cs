using System;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;

namespace Kiwi.Client.Modules.Interfaces.Tasks.Interfaces
{
    /// <summary>
    /// A task module: something the client does at a set time, or when a command asks for it.
    /// </summary>
    public interface IClientTaskModule : IClientModuleBase<TaskModuleSettings>
    {
        void Execute(TimeSpan? duration, params object[] args);
        void ExecuteOutdated(TimeSpan? duration, params object[] args);
        bool OutdatedExecutionCondition(params object[] args);
    }
}
