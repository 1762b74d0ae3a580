/*
 * Loads the administrative tools IO module on demand and keeps at most one loaded. Load builds
 * IOSettings for the module and asks ModuleSupplier for it under a lock, then calls Init outside
 * the lock. Later Load calls return early until Unload clears the module. Load(profiler) wraps the
 * profiler value in a "params" settings node.
 */
using System.Collections.Generic;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base;
using IOModuleSettings = Kiwi.Client.Modules.Interfaces.IO.Settings.IOModuleSettings;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;


namespace Kiwi.Client.Client
{
    internal class AdministrativeToolsLoader
    {
        private static readonly object INSTANCE_LOCK = new object();

        private static AdministrativeToolsLoader _instance;

        internal static AdministrativeToolsLoader Instance
        {
            get
            {
                // Creates the shared instance lazily. The lock keeps concurrent first calls from
                // creating two instances.
                lock (INSTANCE_LOCK)
                    return _instance ?? (_instance = new AdministrativeToolsLoader());
            }
        }

        private readonly object _administrativeToolsModuleLock = new object();
        private IClientIOModule _administrativeToolsModule;
        private readonly ILogger _logger;

        public AdministrativeToolsLoader()
        {
            // The logger is fetched once, when the loader is built, and is passed on to the
            // module's settings.
            _logger = LoggerManager.Instance.Logger;
        }
        
        public void Unload()
        {
            _administrativeToolsModule?.Unload();
            _administrativeToolsModule = null;
        }
        internal void Load(string profiler)
        {
            Load(new SettingsNode("params", new List<SettingsNode>()
            {
                new SettingsNode("profiler", profiler)
            }));
        }

        internal void Load(object settings = null)
        {
            IOModuleSettings moduleSettings;
            lock (_administrativeToolsModuleLock)
            {
                // Only the first Load after construction or Unload gets past this check, and its
                // settings argument is the one used.
                if (_administrativeToolsModule != null)
                    return;

                IOSettings iOSettings = new IOSettings("AdministrativeTools", "KiwiClient_AdministrativeTools", settings);
                moduleSettings = new IOModuleSettings(iOSettings, _logger);
                _administrativeToolsModule = ModuleSupplier.Instance.GetModule<IClientIOModule>(iOSettings);
            }
            // If the supplier returned null, nothing is initialised and a later Load tries again.
            _administrativeToolsModule?.Init(moduleSettings);
        }
    }
}
