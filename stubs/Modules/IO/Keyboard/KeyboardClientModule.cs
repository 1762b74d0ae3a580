// Stand-in for the built-in IO module KeyboardClientModule (the on-screen keyboard), which is not
// part of this repository: it logs Init with the settings it got, and Unload.
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.StandIns;

namespace Kiwi.Client.Modules.IO.Keyboard
{
    [ClientModuleExport(typeof(IClientIOModule), TYPE, VERSION, typeof(KeyboardClientModule))]
    public class KeyboardClientModule : StandInIOModule
    {
        internal const string TYPE = "KeyboardClientModule";
        internal const string VERSION = "1.0.0";

        public KeyboardClientModule()
            : base(TYPE, VERSION)
        {
        }
    }
}
