/*
 * Keeps one process-wide registry of client modules. On first access the singleton passes a fixed
 * set of assemblies and three folder paths from settings to a ModuleLoading instance. Later
 * requests look up its folder-loaded modules by type string, preferring a requested version, and
 * create a new instance. Requests run under one lock, and failures are logged and come back as
 * null or default. The manager also records which module type names the settings require, and it
 * owns the active high-level server communicator, replacing it and announcing each successful
 * replacement through an observable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Kiwi.Client.Configuration;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Communicators;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.Controller.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.Modules.Interfaces.Logics.Interfaces;
using Kiwi.Client.Modules.Interfaces.Media.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using System.Reflection;
using Kiwi.Client.Modules.IO.Keyboard;

namespace Kiwi.Client.Client.Modules
{
    internal class ModuleManager
    {
        /// <summary>
        /// Held for the whole lookup and instance creation in GetModule&lt;T&gt;, so modules are
        /// never created by two callers at once. It does not guard the required-modules list or
        /// ServerCommunicator.
        /// </summary>
        private readonly object _getModuleLock = new object();

        /// <summary>
        /// Module type names collected from settings. RequiredModules returns a copy, so callers
        /// cannot change this list through it.
        /// </summary>
        private readonly List<string> _requiredModules = new List<string>();
        /// <summary>
        /// A plain Rx Subject keeps no last value, so subscribers receive only communicators set
        /// after they subscribe.
        /// </summary>
        private readonly Subject<IClientCommunicationHighLevelModule> _serverCommunicatorChangedSubj = new Subject<IClientCommunicationHighLevelModule>();

        /// <summary>
        /// Holds the modules loaded from the assemblies and folders. Every lookup and the version
        /// listing read its FolderLoadedModules.
        /// </summary>
        private readonly ModuleLoading _loading = new ModuleLoading();

        /// <summary>
        /// Each type here is used only to reach its assembly. The array goes to FirstLoadModules
        /// together with the folder paths when the singleton is built.
        /// </summary>
        private static Assembly[] ModuleAssemblies { get; } =
        {
            typeof(Kiwi.Client.Module.BasicController).Assembly,
            typeof(Kiwi.Client.Modules.Interfaces.Media.BasicDisplayerModule.BasicDisplayer).Assembly,
            typeof(Kiwi.Client.Module.Restart).Assembly,
            typeof(Kiwi.Client.Modules.Tasks.Tasks.Shutdown.ModernShutdown).Assembly,
            typeof(Kiwi.Client.Module.DiscCleanup).Assembly,
            typeof(Kiwi.Client.Module.ScreenStandby).Assembly,
            typeof(Kiwi.Client.Module.Download).Assembly,
            typeof(Kiwi.Client.Module.KiwiPlayerMini).Assembly,
            typeof(Kiwi.Client.Module.KiwiPlayer).Assembly,
            typeof(Kiwi.Client.Module.KiwiKiosk).Assembly,
            typeof(Kiwi.Client.Module.WebSocket).Assembly,
            typeof(Kiwi.Client.Module.RabbitMQSource_temp).Assembly,
            typeof(Kiwi.Client.Module.NamedPipeCommunicator).Assembly,
            typeof(Kiwi.Client.Module.HighLevelCommunicator).Assembly,
            typeof(Kiwi.Client.Module.SystemIdleChecker).Assembly,
            typeof(Kiwi.Client.Module.VolumeTask).Assembly,
            typeof(AdministrativeTools.AdministrativeTools).Assembly,
            typeof(KeyboardClientModule).Assembly,
            typeof(Kiwi.Client.Modules.Controllers.Modern.ModernController).Assembly
        };

        public string[] RequiredModules { get => _requiredModules.ToArray(); }

        /// <summary>
        /// Recomputed on every read, so each access walks the loaded modules again and returns a
        /// new dictionary.
        /// </summary>
        public Dictionary<string, List<string>> AvailableModuleVersions { get => GetAvailableModuleVersions(); }
        /// <summary>
        /// Null until SetServerCommunicator succeeds, and set back to null at the start of every
        /// later call to it.
        /// </summary>
        public IClientCommunicationHighLevelModule ServerCommunicator { get; private set; }
        private static readonly object INSTANCE_LOCK = new object();
        private static volatile ModuleManager _instance;

        public static ModuleManager Instance
        {
            get
            {
                // The constructor runs inside this lock, so concurrent first readers share one
                // instance and the initial load happens once. The constructor reads the dynamic
                // module paths, so SettingsManager must already hold settings before the first
                // access.
                lock (INSTANCE_LOCK)
                {
                    return _instance ?? (_instance = new ModuleManager());
                }
            }
        }



        /// <summary>
        /// These three paths are read from the current settings on each access, not cached.
        /// </summary>
        private static Uri DeletedModulesDestination => SettingsManager.Instance.Settings.Basic.DynamicModulesDeletedPath;
        private static Uri ModuleUpdatesDirPath => SettingsManager.Instance.Settings.Basic.DynamicModulesUpdateDirectoryPath;
        private static Uri ModulesDirPath => SettingsManager.Instance.Settings.Basic.DynamicModulesDirectoryPath;

        private ModuleManager()
        {
            // Loading runs synchronously, so the first Instance read blocks until FirstLoadModules
            // returns.
            _loading.FirstLoadModules(ModuleAssemblies, ModulesDirPath, ModuleUpdatesDirPath, DeletedModulesDestination);
        }



        /// <summary>
        /// Vrati pozadovany modul
        /// </summary>
        /// <param name="type">Hledany modul</param>
        /// <param name="name">name - Id modulu</param>
        public IClientModuleBase GetModule(Type mType, string type, string name)
        {
            // Maps a runtime interface type onto the matching generic call, because T must be
            // known at compile time. For example, typeof(IClientTaskModule) runs
            // GetModule<IClientTaskModule>(type, name).
            IClientModuleBase ret = null;

            if (mType == typeof(IClientCommunicationHighLevelModule))
            {
                ret = GetModule<IClientCommunicationHighLevelModule>(type, name);
            }
            else if (mType == typeof(IClientCommunicationLowLevelModule))
            {
                ret = GetModule<IClientCommunicationLowLevelModule>(type, name);
            }
            else if (mType == typeof(IClientControllerModule))
            {
                ret = GetModule<IClientControllerModule>(type, name);
            }
            else if (mType == typeof(IClientIOModule))
            {
                ret = GetModule<IClientIOModule>(type, name);
            }
            else if (mType == typeof(IClientLogicModule))
            {
                ret = GetModule<IClientLogicModule>(type, name);
            }
            else if (mType == typeof(IClientMediaModule))
            {
                ret = GetModule<IClientMediaModule>(type, name);
            }
            else if (mType == typeof(IClientTaskModule))
            {
                ret = GetModule<IClientTaskModule>(type, name);
            }
            else
            {
                // Any other interface ends here, and the caller receives null, just as when no
                // module is found.
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error,
                    "Pri pokusu o nacteni modulu pozadavek neodpovidal zadnemu typu. Chybejici typ v ModuleManager.GetModule()");
            }

            return ret;
        }

        public T GetModule<T>(SettingsBase settings) where T : IClientModuleBase
        {
            // Settings Type becomes the module type and Id the name. No version is requested, so
            // the first loaded module of that type is used.
            return GetModule<T>(settings.Type, settings.Id);
        }
        public T GetModule<T>(Kiwi.Client.Modules.Interfaces.Base.Settings.ModuleSettingsBase settings) where T : IClientModuleBase
        {
            return GetModule<T>(settings.Type, settings.Id);
        }
        public T GetModule<T>(string type, string name, string version = null) where T : IClientModuleBase
        {
            // The lock covers both the lookup and CreateInstance, so a slow module constructor
            // delays every other GetModule<T> call.
            lock (_getModuleLock)
            {
                try
                {

                    // The cast through object lets the base interface convert to T. If the created
                    // module does not implement T, an InvalidCastException is thrown, logged
                    // below, and default(T) is returned. A missing module casts to null without an
                    // exception.
                    return (T)(object)GetFolderLoadedModule(type, name, version);

                }
                catch (Exception e)
                {
                    LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, e, "Chyba při získávání modulu.");
                    return default(T);
                }
            }
        }

        public void RequiredModulesAdd(string module)
        {
            // The check uses string equality, so adding "X" twice leaves a single entry.
            if (!_requiredModules.Contains(module))
                _requiredModules.Add(module);
        }

        public void RequiredModulesAdd(List<string> modules)
        {
            if (modules != null)
                _requiredModules.AddRange(modules.Where(m => !RequiredModules.Contains(m)));
        }

        public void RequiredModulesAdd(SettingsBasic settings)
        {
            // Only type names are recorded and Ids are dropped, so two low-level modules of the
            // same type count once.
            if (settings.ServerCommunicatorLowLevelModules != null)
                RequiredModulesAdd(settings.ServerCommunicatorLowLevelModules.Select(m => m.Type).ToList());

            if (settings.DefaultServerCommunicator != null)
                RequiredModulesAdd(settings.DefaultServerCommunicator.Type);
        }

        public void RequiredModulesAdd(SettingsComplete settings)
        {
            // Each category that is present adds its type names. Null categories are skipped, so
            // partial settings are accepted.
            if (settings.CommunicationsLowLevel != null)
                RequiredModulesAdd(settings.CommunicationsLowLevel.Select(m => m.Type).ToList());

            if (settings.CommunicatorHighLevel != null)
                RequiredModulesAdd(settings.CommunicatorHighLevel.Type);

            if (settings.IOs != null)
                RequiredModulesAdd(settings.IOs.Select(m => m.Type).ToList());

            if (settings.Logics != null)
                RequiredModulesAdd(settings.Logics.Select(m => m.Type).ToList());

            if (settings.Media != null)
                RequiredModulesAdd(settings.Media.Select(m => m.Type).ToList());

            if (settings.Tasks != null)
                RequiredModulesAdd(settings.Tasks.Select(m => m.Type).ToList());

            if (settings.VisualController != null)
                RequiredModulesAdd(settings.VisualController.Type);
        }

        public void SetServerCommunicator(CommunicationHighLevelModuleSettings settings)
        {
            // The old communicator is disconnected and unloaded first, so a null or failed
            // replacement leaves no communicator active.
            ServerCommunicator?.Disconnect();
            ServerCommunicator?.Unload();
            ServerCommunicator = null;

            if (settings == null)
                return;

            var module = GetModule<IClientCommunicationHighLevelModule>(settings.Type, settings.Id);
            if (module != null)
            {
                // The module is kept only when Init returns Success and its state is not Unloaded
                // afterwards. Otherwise it is not stored and ServerCommunicator stays null.
                if (module.Init(settings) == Kiwi.Client.Modules.Interfaces.Base.Types.InitResult.Success && module.State != Kiwi.Client.Modules.Interfaces.Base.Types.ModuleState.Unloaded)
                {
                    ServerCommunicator = module;
                    // OnNext runs before ConnectAsync is called, so subscribers receive the module
                    // before connecting starts.
                    _serverCommunicatorChangedSubj.OnNext(module);
                    module.ConnectAsync();
                }
                else
                    LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, "Nepodarilo se inicializovat modul high level modul - ServerCommunicator: " + settings.Type);
            }
            else
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, "Nepodarilo se nacist modul high level modul - ServerCommunicator: " + settings.Type);
        }

        public IObservable<IClientCommunicationHighLevelModule> ServerCommunicatorChangedObs()
        {
            // Returned as IObservable, so callers can subscribe but cannot push values into the
            // subject.
            return _serverCommunicatorChangedSubj;
        }

        Dictionary<string, List<string>> GetAvailableModuleVersions()
        {
            // ToArray takes a snapshot first. For example, loaded (A,"1"), (A,"2"), (A,"1") and
            // (B,null) give {A:["1","2"]}, and B is skipped because its version is null.
            var loadedModules = _loading.FolderLoadedModules.ToArray();

            Dictionary<string, List<string>> ret = new Dictionary<string, List<string>>();
            foreach (var module in loadedModules)
            {
                if (module.Type == null || module.Version == null)
                    continue;

                if (!ret.ContainsKey(module.Type))
                    ret.Add(module.Type, new List<string> { });

                if (!ret[module.Type].Contains(module.Version))
                    ret[module.Type].Add(module.Version);
            }
            return ret;
        }

        /// <summary>
        /// Vrati nactene externi moduly.
        /// Pokud neexistuji, vraci null.
        /// </summary>
        IClientModuleBase GetFolderLoadedModule(string type, string name, string version = null)
        {
            ILoadedModule module = null;

            // A requested version is tried first. If no loaded module of that type has it, the
            // lookup falls back to the first module of the type, whatever its version. Asking for
            // type X version "2" when only X "1" is loaded returns an X "1" instance.
            if (version != null)
                module = _loading.FolderLoadedModules.FirstOrDefault(m => m.Type == type && m.Version == version);

            if (module == null)
                module = _loading.FolderLoadedModules.FirstOrDefault(m => m.Type == type);

            if (module == null)
                return null;

            // A new instance is created on every call. The manager keeps it only when it becomes
            // ServerCommunicator.
            return module.CreateInstance();
        }
    }

    /// <summary>
    /// Groups Lazy module entries with their IClientModuleData by category. A module object is
    /// created only when its Lazy Value is read.
    /// </summary>
    internal class Modules
    {
        public IEnumerable<Lazy<IClientMediaModule, IClientModuleData>> MediaModules { get; private set; }
        public IEnumerable<Lazy<IClientCommunicationLowLevelModule, IClientModuleData>> CommunicationLowLevelModules { get; private set; }
        public IEnumerable<Lazy<IClientCommunicationHighLevelModule, IClientModuleData>> CommunicationHighLevelModules { get; private set; }
        public IEnumerable<Lazy<IClientIOModule, IClientModuleData>> IoModules { get; private set; }
        public IEnumerable<Lazy<IClientLogicModule, IClientModuleData>> LogicModules { get; private set; }
        public IEnumerable<Lazy<IClientControllerModule, IClientModuleData>> VisualControllerModules { get; private set; }
        public IEnumerable<Lazy<IClientTaskModule, IClientModuleData>> TaskModules { get; private set; }

        public int TotalCount
        {
            get
            {
                // Count walks the sequences without reading Value, so counting creates no module.
                // Each read enumerates every Concat chain again.
                return 0
                        + MediaModules.Count()
                        + CommunicationLowLevelModules.Count()
                        + CommunicationHighLevelModules.Count()
                        + IoModules.Count()
                        + LogicModules.Count()
                        + VisualControllerModules.Count()
                        + TaskModules.Count();
            }
        }

        public Modules()
        {
            // Every category starts as an empty list, so Concat and Count in the other members
            // never meet null.
            MediaModules = new List<Lazy<IClientMediaModule, IClientModuleData>>();
            CommunicationLowLevelModules = new List<Lazy<IClientCommunicationLowLevelModule, IClientModuleData>>();
            CommunicationHighLevelModules = new List<Lazy<IClientCommunicationHighLevelModule, IClientModuleData>>();
            IoModules = new List<Lazy<IClientIOModule, IClientModuleData>>();
            LogicModules = new List<Lazy<IClientLogicModule, IClientModuleData>>();
            VisualControllerModules = new List<Lazy<IClientControllerModule, IClientModuleData>>();
            TaskModules = new List<Lazy<IClientTaskModule, IClientModuleData>>();
        }

        public void AddModules(ModuleLoader.Modules modules)
        {
            // Concat builds a deferred sequence instead of copying. Later changes to the source
            // collections therefore show through, and each call wraps one more layer around the
            // existing sequence.
            MediaModules = MediaModules.Concat(modules.MediaModules);
            CommunicationLowLevelModules = CommunicationLowLevelModules.Concat(modules.CommunicationLowLevelModules);
            CommunicationHighLevelModules = CommunicationHighLevelModules.Concat(modules.CommunicationHighLevelModules);
            IoModules = IoModules.Concat(modules.IoModules);
            LogicModules = LogicModules.Concat(modules.LogicModules);
            VisualControllerModules = VisualControllerModules.Concat(modules.VisualControllerModules);
            TaskModules = TaskModules.Concat(modules.TaskModules);
        }

        public void AddModules(Modules modules)
        {
            // The argument's sequences are read before assignment. Merging a Modules instance into
            // itself therefore doubles every category.
            MediaModules = MediaModules.Concat(modules.MediaModules);
            CommunicationLowLevelModules = CommunicationLowLevelModules.Concat(modules.CommunicationLowLevelModules);
            CommunicationHighLevelModules = CommunicationHighLevelModules.Concat(modules.CommunicationHighLevelModules);
            IoModules = IoModules.Concat(modules.IoModules);
            LogicModules = LogicModules.Concat(modules.LogicModules);
            VisualControllerModules = VisualControllerModules.Concat(modules.VisualControllerModules);
            TaskModules = TaskModules.Concat(modules.TaskModules);
        }
    }
}
