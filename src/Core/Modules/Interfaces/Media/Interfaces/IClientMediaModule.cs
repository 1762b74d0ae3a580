using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Media.Settings;

namespace Kiwi.Client.Modules.Interfaces.Media.Interfaces
{
    public interface IClientMediaModule : IClientModuleBase<MediaModuleSettings>
    {
        IMediaContent Content { get; }
    }
}
