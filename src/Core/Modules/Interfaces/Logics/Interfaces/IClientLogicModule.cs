using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.Modules.Interfaces.Logics.Interfaces
{
    public interface IClientLogicModule : IClientModuleBase
    {
    }
}
