using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Settings;

namespace Kiwi.Client.Modules.Interfaces.IO.Interfaces
{
    public interface IClientIOModule : IClientModuleBase<IOModuleSettings>
    {
    }
}
