using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using Kiwi.Client.Common.Shared.Networking;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;

namespace Kiwi.Client.Modules.Interfaces.Communicators.Interfaces
{
    /// <summary>
    /// The client's connection to its server: settings, commands, module updates and media.
    /// </summary>
    public interface IClientCommunicationHighLevelModule : IClientModuleBase<CommunicationHighLevelModuleSettings>
    {
        IObservable<Unit> Connected { get; }
        IObservable<Unit> Disconnected { get; }
        IObservable<string> SettingsReceived { get; }
        IObservable<Unit> SettingsFailed { get; }
        IObservable<ClientCommand> CommandReceived { get; }

        Task ConnectAsync();
        Task Disconnect();
        Task<string> RequestSettingsAsync();
        Task SendCommandResponseAsync(ClientCommandResp resp);
        Task<List<ModuleUpdateDefinition>> CheckForUpdatesAsync(List<string> requiredModules, Dictionary<string, List<string>> availableVersions = null);
        DownloadResult<bool> DownloadModule(ModuleUpdateDefinition required, Uri savePath);
        DownloadResult<Medium> DownloadData(MediumSettings required, Uri savePath);
    }
}
