/*
 * Connects the module and data supplier singletons to this client. Startup registers a handler
 * that resolves module requests through ModuleManager, and routes data requests to a new
 * DataDownloadProvider. Shutdown stops that provider and sets a flag, after which module requests
 * get null; the handlers themselves stay registered.
 */
using System;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Common.Shared.Networking;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class ModuleProviderJob : IStartupJob
    {
        private DataDownloadProvider _dataDownloadProvider;
        private bool _isShutdown;


        public bool Startup()
        {
            _dataDownloadProvider = new DataDownloadProvider();

            // The supplier takes the logger that is current at this moment.
            ModuleSupplier.Instance.Logger = Client.LoggerManager.Instance.Logger;
            ModuleSupplier.Instance.ClientModuleRequestHandler = OnClientModuleRequest;
            DataSupplier.Instance.ClientDataRequestHandler = _dataDownloadProvider.OnClientDataRequest;

            return true;
        }

        public void Shutdown()
        {
            _dataDownloadProvider.Shutdown();
            _isShutdown = true;
        }

        private IClientModuleBase OnClientModuleRequest(Type mType, string type, string name)
        {
            // After Shutdown, requests are answered with null without querying ModuleManager.
            if (_isShutdown)
                return null;

            var m = ModuleManager.Instance.GetModule(mType, type, name);
            if (m != null)
                return m;

            // On a miss the same lookup runs once more, and its result is returned as is, null
            // included.
            m = ModuleManager.Instance.GetModule(mType, type, name);
            return m;
        }
    }
}
