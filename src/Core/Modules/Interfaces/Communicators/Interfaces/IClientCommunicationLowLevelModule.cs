using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.Modules.Interfaces.Communicators.Interfaces
{
    public interface IClientCommunicationLowLevelModule : IClientModuleBase
    {
    }
}
