// Stand-in for the built-in task module Task.Shutdown, which is not part of this repository: it
// would put the computer to sleep (first argument "S3") or switch it off ("S5" or none); here
// Execute logs that, with the duration and arguments it got.
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.Modules.Tasks.Tasks.Shutdown
{
    [ClientModuleExport(typeof(IClientTaskModule), TYPE, VERSION, typeof(ModernShutdown))]
    public class ModernShutdown : StandInTaskModule
    {
        internal const string TYPE = "Task.Shutdown";
        internal const string VERSION = "1.0.0";

        public ModernShutdown()
            : base(TYPE, VERSION)
        {
        }

        protected override string DescribeAction(object[] args)
        {
            switch (FirstArg(args))
            {
                case "S3":
                    return "uspal bych pocitac (S3)";
                case "S5":
                    return "vypnul bych pocitac (S5)";
                default:
                    return "vypnul bych pocitac";
            }
        }
    }
}
