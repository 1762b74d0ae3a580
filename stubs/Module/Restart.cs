// Stand-in for the built-in task module Task.Restart, which is not part of this repository: it
// would restart the computer; here Execute logs that, with the duration and arguments it got.
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.Module
{
    [ClientModuleExport(typeof(IClientTaskModule), TYPE, VERSION, typeof(Restart))]
    public class Restart : StandInTaskModule
    {
        internal const string TYPE = "Task.Restart";
        internal const string VERSION = "1.0.0";

        public Restart()
            : base(TYPE, VERSION)
        {
        }

        protected override string DescribeAction(object[] args)
        {
            return "restartoval bych pocitac";
        }
    }
}
