using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using Kiwi.Client.Common.Shared.Networking;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
// ReSharper disable CheckNamespace

namespace Kiwi.Client.Client
{
    public class ServerCommunicator : IClientCommunicationHighLevelModule
    {
        private IClientCommunicationHighLevelModule Module { get; set; }
        public string ModuleType => Module.ModuleType;
        public string ModuleVersion => Module.ModuleVersion;
        public string ModuleId => Module.ModuleId;
        public ModuleState State => Module.State;
        public IObservable<StateChange> StateChangedObs => Module.StateChangedObs;

        public ServerCommunicator(IClientCommunicationHighLevelModule module)
        {
            Module = module;
        }

        public IObservable<Unit> Connected => Module.Connected;
        public IObservable<Unit> Disconnected => Module.Disconnected;
        public IObservable<string> SettingsReceived => Module.SettingsReceived;
        public IObservable<Unit> SettingsFailed => Module.SettingsFailed;
        public IObservable<ClientCommand> CommandReceived => Module.CommandReceived;

        public InitResult Init(CommunicationHighLevelModuleSettings settings)
        {
            return Module.Init(settings);
        }

        public void Unload()
        {
            Module.Unload();
        }

        public Task ConnectAsync()
        {
            return Module.ConnectAsync();
        }

        public Task Disconnect()
        {
            return Module.Disconnect();
        }

        public Task<string> RequestSettingsAsync()
        {
            return Module.RequestSettingsAsync();
        }

        public Task SendCommandResponseAsync(ClientCommandResp resp)
        {
            return Module.SendCommandResponseAsync(resp);
        }

        public Task<List<ModuleUpdateDefinition>> CheckForUpdatesAsync(List<string> requiredModules, Dictionary<string, List<string>> availableVersions)
        {
            return Module.CheckForUpdatesAsync(requiredModules, availableVersions);
        }

        public DownloadResult<bool> DownloadModule(ModuleUpdateDefinition required, Uri savePath)
        {
            return Module.DownloadModule(required, savePath);
        }


        public DownloadResult<Medium> DownloadData(MediumSettings required, Uri savePath)
        {
            return Module.DownloadData(required, savePath);
        }

        public void Set(IClientCommunicationHighLevelModule module)
        {
            Module = module;
        }

        public InitResult ApplyNewSettings(CommunicationHighLevelModuleSettings settings)
        {
            return Module.ApplyNewSettings(settings);
        }
    }
}
