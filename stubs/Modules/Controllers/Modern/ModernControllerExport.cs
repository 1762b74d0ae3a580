// Stand-in for the MEF export of the built-in visual controller module ModernController, which is
// not part of this repository: it carries ModernController's module metadata (type string,
// version and RuntimeType = ModernController, the class the program creates). The export sits on
// this class and not on ModernController, so that MEF, which reflects on every exported class,
// never touches a WPF signature: under Mono that would fail the whole assembly catalog.
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Controller.Interfaces;

namespace Kiwi.Client.Modules.Controllers.Modern
{
    [ClientModuleExport(typeof(IClientControllerModule), ModernController.TYPE, ModernController.VERSION, typeof(ModernController))]
    public class ModernControllerExport
    {
    }
}
