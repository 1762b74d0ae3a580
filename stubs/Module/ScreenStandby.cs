// Stand-in for the built-in task module Task.ScreenStandby, which is not part of this repository:
// it would switch the screens to standby; here Execute logs that, with the duration and arguments
// it got.
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.Module
{
    [ClientModuleExport(typeof(IClientTaskModule), TYPE, VERSION, typeof(ScreenStandby))]
    public class ScreenStandby : StandInTaskModule
    {
        internal const string TYPE = "Task.ScreenStandby";
        internal const string VERSION = "1.0.0";

        public ScreenStandby()
            : base(TYPE, VERSION)
        {
        }

        protected override string DescribeAction(object[] args)
        {
            return "prepnul bych obrazovky do standby";
        }
    }
}
