// Stand-in for what the built-in task modules (Task.Restart, Task.Shutdown, Task.ScreenStandby),
// which are not part of this repository, share: each stands for an action of the operating
// system. Here the action is not taken; Execute and ExecuteOutdated log through the module's
// logger what it would be, with the duration and the arguments they got.
using System;
using System.Linq;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;

namespace Kiwi.Client.StandIns
{
    public abstract class StandInTaskModule : StandInModule<TaskModuleSettings>, IClientTaskModule
    {
        protected StandInTaskModule(string moduleType, string moduleVersion)
            : base(moduleType, moduleVersion)
        {
        }

        /// <summary>
        /// What the operating system would be asked to do, e.g. "restartoval bych pocitac".
        /// </summary>
        protected abstract string DescribeAction(object[] args);

        public void Execute(TimeSpan? duration, params object[] args)
        {
            Log(LogCriteria.Type.Info, ModuleType + ": " + DescribeAction(args) + " (duration=" + Describe(duration) + ", args=" + Describe(args) + ")");
        }

        public void ExecuteOutdated(TimeSpan? duration, params object[] args)
        {
            Log(LogCriteria.Type.Info, ModuleType + ": zpetne spusteni - " + DescribeAction(args) + " (duration=" + Describe(duration) + ", args=" + Describe(args) + ")");
        }

        public bool OutdatedExecutionCondition(params object[] args)
        {
            return true;
        }

        protected static string FirstArg(object[] args)
        {
            return args != null && args.Length > 0 ? args[0]?.ToString() : null;
        }

        private static string Describe(TimeSpan? duration)
        {
            return duration.HasValue ? duration.Value.ToString() : "null";
        }

        private static string Describe(object[] args)
        {
            if (args == null)
                return "null";
            return "[" + string.Join(", ", args.Select(a => a?.ToString() ?? "null")) + "]";
        }
    }
}
