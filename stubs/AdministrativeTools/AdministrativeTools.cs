// Stand-in for the built-in IO module AdministrativeTools, which is not part of this repository:
// it logs Init with the settings it got (e.g. the profiler parameter), and Unload.
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.AdministrativeTools
{
    [ClientModuleExport(typeof(IClientIOModule), TYPE, VERSION, typeof(AdministrativeTools))]
    public class AdministrativeTools : StandInIOModule
    {
        internal const string TYPE = "AdministrativeTools";
        internal const string VERSION = "1.0.0";

        public AdministrativeTools()
            : base(TYPE, VERSION)
        {
        }
    }
}
