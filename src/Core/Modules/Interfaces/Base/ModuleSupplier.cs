using System;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.Modules.Interfaces.Base
{
    /// <summary>
    /// Hands each module request to the handler that the client sets (ModuleProviderJob).
    /// </summary>
    public class ModuleSupplier
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static ModuleSupplier _instance;

        public static ModuleSupplier Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new ModuleSupplier()); } }
        }

        public ILogger Logger { get; set; }

        public Func<Type, string, string, IClientModuleBase> ClientModuleRequestHandler { get; set; }

        private ModuleSupplier()
        {
        }

        /// <summary>
        /// A new instance of the module that the settings name (type and id), or default when no
        /// handler is set or the handler has no such module.
        /// </summary>
        public T GetModule<T>(SettingsBase settings) where T : IClientModuleBase
        {
            var handler = ClientModuleRequestHandler;
            if (handler == null || settings == null)
                return default(T);

            return handler(typeof(T), settings.Type, settings.Id) is T module ? module : default(T);
        }
    }
}
