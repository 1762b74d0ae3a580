/*
 * Coordinates all updating of the client. Module updates are checked and downloaded through
 * DownloadManager, using the module lists from ModuleManager and the directories from
 * SettingsManager, and the application itself is updated through ClickOnce. The single shared
 * instance keeps two busy flags: one guarded by _lockObject for module downloads and one guarded
 * by _lockCOObject for ClickOnce updates. Only one job of each kind runs at a time, and a second
 * request returns an empty or false result. Each job that really starts is remembered as a task,
 * so FinishAllUpdates can clear AllowUpdating to block new jobs and then wait for the remembered
 * ones before shutdown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Deployment.Application;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Common.Shared.Networking;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
using Config = Kiwi.Client.Configuration.Types;

namespace Kiwi.Client.Client
{
    public class UpdaterManager
    {
        #region Singleton
        private static UpdaterManager instance;

        /// <summary>
        /// Created on first access; the constructor is private, so this property is the only way to
        /// obtain the manager.
        /// </summary>
        public static UpdaterManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new UpdaterManager();

                return instance;
            }
        }
        #endregion

        /// <summary>
        /// When false, every download and ClickOnceUpdate call returns its empty default without
        /// starting work; it starts true, FinishAllUpdates sets it false, and nothing in this class
        /// sets it back.
        /// </summary>
        public bool AllowUpdating { get; set; }

        #region Private properties

        /// <summary>
        /// Shared by both DownloadUpdate overloads and DownloadUpdates, so any module download
        /// excludes every other one.
        /// </summary>
        private bool _UpdateRunning { get; set; }
        /// <summary>
        /// True only during the install step of ClickOnceUpdate, not during the version check that
        /// precedes it.
        /// </summary>
        private bool _ClickOnceUpdateRunning { get; set; }

        /// <summary>
        /// Serializes module downloads, while _lockCOObject serializes ClickOnce updates, so a
        /// module download and an application update can run at the same time.
        /// </summary>
        private object _lockObject;
        private object _lockCOObject;

        /// <summary>
        /// The last tasks that passed the busy check, kept only so FinishAllUpdates can wait on
        /// them; they are replaced by later jobs and never reset to null.
        /// </summary>
        private Task<bool> _CurrentUpdate { get; set; }
        private Task<Dictionary<ModuleUpdateDefinition, bool>> _CurrentUpdates { get; set; }
        private Task<bool> _CurrentClickOnceUpdate { get; set; }
        #endregion

        #region Public properties

        public bool UpdateRunning
        {
            get { return _UpdateRunning; }
        }

        public bool ClickOnceUpdateRunning
        {
            get { return _ClickOnceUpdateRunning; }
        }


        #endregion

        #region Constructor
        private UpdaterManager()
        {
            _lockObject = new object();
            _lockCOObject = new object();

            _UpdateRunning = false;
            _ClickOnceUpdateRunning = false;

            _CurrentUpdate = null;
            _CurrentUpdates = null;
            _CurrentClickOnceUpdate = null;

            AllowUpdating = true; 
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Asks DownloadManager which required modules have newer versions than those listed in
        /// AvailableModuleVersions; it takes no lock and downloads nothing.
        /// </summary>
        public Task<List<ModuleUpdateDefinition>> CheckForUpdates()
        {
            return DownloadManager.Instance.CheckForModuleUpdates(ModuleManager.Instance.RequiredModules.ToList(), ModuleManager.Instance.AvailableModuleVersions);
        }

        /// <summary>
        /// Downloads and installs a list of module updates on a worker thread and returns, per
        /// definition, whether it succeeded. The busy flag is tested once without the lock as a
        /// cheap early exit and again inside the lock, so two callers racing past the first test
        /// cannot both start. The loser logs an error and gets an empty dictionary, as does any
        /// call made while AllowUpdating is false.
        /// </summary>
        public Task<Dictionary<ModuleUpdateDefinition, bool>> DownloadUpdates(List<ModuleUpdateDefinition> download)
        {
            Task<Dictionary<ModuleUpdateDefinition, bool>> task = null;
            task = new Task<Dictionary<ModuleUpdateDefinition, bool>>(() =>
            {
                Dictionary<ModuleUpdateDefinition, bool> result = new Dictionary<ModuleUpdateDefinition, bool>();

                //only one update at the time
                if (AllowUpdating && !_UpdateRunning)
                {
                    lock (_lockObject)
                    {
                        if (AllowUpdating)
                        {
                            if (!_UpdateRunning)
                            {
                                // Only a task that got past the busy check is stored, so a
                                // rejected call does not overwrite the task of the running one.
                                _CurrentUpdates = task;
                                _UpdateRunning = true;

                                try
                                {
                                    // DownloadModule returns a completion task plus per-module
                                    // progress streams; only the task is used, and blocking on Result
                                    // keeps the lock held and the flag set until the whole download
                                    // ends.
                                    Tuple<Task<Dictionary<ModuleUpdateDefinition, bool>>, Dictionary<ModuleUpdateDefinition, IObservable<DownloadState>>> downloadResult = DownloadManager.Instance.DownloadModule(
                                        download,
                                        SettingsManager.Instance.Settings.Basic.DynamicModulesDirectoryPath,
                                        SettingsManager.Instance.Settings.Basic.DynamicModulesUpdateDirectoryPath);


                                    if (downloadResult != null && downloadResult.Item1 != null)
                                    {
                                        result = downloadResult.Item1.Result;
                                    }
                                }
                                finally
                                {
                                    // Cleared only after Result returns or throws, so later callers
                                    // see the manager busy for the entire download.
                                    _UpdateRunning = false;
                                }
                            }
                            else LoggerManager.Instance.Logger.LogClientMsg(typeof (Updater), Config.Log.LogCriteria.Type.Error,
                                "Snaha provest update zatimco uz jiny update bezi - selhani Lock.");
                        }
                    }
                }

                return result;
            });

            task.Start();

            return task;
        }

        /// <summary>
        /// Single-module form of DownloadUpdates with the same double-checked flag; returns false
        /// when busy, when updating is disallowed, or when DownloadModule yields no task.
        /// </summary>
        public Task<bool> DownloadUpdate(ModuleUpdateDefinition download)
        {
            Task<bool> task = null;
            task = new Task<bool>(() =>
            {
                bool result = false;

                //only one update at the time
                if (AllowUpdating && !_UpdateRunning)
                {
                    lock (_lockObject)
                    {
                        if (AllowUpdating)
                        {
                            if (!_UpdateRunning)
                            {
                                _CurrentUpdate = task;
                                _UpdateRunning = true;

                                try
                                {
                                    Tuple<Task<bool>, IObservable<DownloadState>> downloadResult = DownloadManager.Instance.DownloadModule(
                                        download,
                                        SettingsManager.Instance.Settings.Basic.DynamicModulesDirectoryPath,
                                        SettingsManager.Instance.Settings.Basic.DynamicModulesUpdateDirectoryPath);

                                    if (downloadResult != null && downloadResult.Item1 != null)
                                    {
                                        result = downloadResult.Item1.Result;
                                    }
                                }
                                finally
                                {
                                    _UpdateRunning = false;
                                }
                            }
                            else LoggerManager.Instance.Logger.LogClientMsg(typeof(Updater), Config.Log.LogCriteria.Type.Error,
                                "Snaha provest update zatimco uz jiny update bezi - selhani Lock.");
                        }
                    }
                }

                return result;
            });

            task.Start();

            return task;
        }

        /// <summary>
        /// Resolves a module type to its update definition by asking the server, then delegates to
        /// DownloadUpdate(definition). If no communicator exists yet, First() blocks this worker
        /// until ServerCommunicatorChangedObs publishes one.
        /// </summary>
        public Task<bool> DownloadUpdate(string moduleType)
        {
            return Task.Factory.StartNew(() =>
            {
                var commService = ModuleManager.Instance.ServerCommunicator != null ? ModuleManager.Instance.ServerCommunicator : ModuleManager.Instance.ServerCommunicatorChangedObs().First();
                
                bool result = false;

                var checkTask = commService.CheckForUpdatesAsync(new List<string>() { moduleType });
                // Proceeds only when the server answers with exactly one definition of the
                // requested type. For example, asking for "printer" and getting one "printer"
                // entry downloads it; no answer, two entries or another type gives false.
                if (checkTask != null && checkTask.Result != null && checkTask.Result.Count == 1 && checkTask.Result[0].ModuleType == moduleType)
                {
                    // The nested call runs as its own task and is waited on here, so that
                    // overload's busy check and AllowUpdating test still apply.
                    result = DownloadUpdate(checkTask.Result.First()).Result;
                }
                else
                {
                    result = false;
                }

                return result;
            });
        }

        /// <summary>
        /// Reports only whether a newer ClickOnce version exists; it installs nothing and does not
        /// take _lockCOObject.
        /// </summary>
        public Task<bool> ClickOnceCheck()
        {
            return Task.Factory.StartNew(() =>
            {
                bool result = false;

                var ad = ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment : null;
                var updateCheck = ClickOnceCheckForUpdates(ad);

                if (updateCheck != null)
                {
                    result = updateCheck.UpdateAvailable;
                }

                return result;
            });
        }

        /// <summary>
        /// Returns null when the application was not installed through ClickOnce or when the check
        /// throws. A download exception, meaning the update server could not be reached, is logged
        /// as info; anything else is logged as an error.
        /// </summary>
        private UpdateCheckInfo ClickOnceCheckForUpdates(ApplicationDeployment ad)
        {
            UpdateCheckInfo uci = null;
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                try
                {
                    // Passing false tells ClickOnce not to persist the result of this check.
                    uci = ad.CheckForDetailedUpdate(false);
                }
                catch (DeploymentDownloadException dde)
                {
                    LoggerManager.Instance.Logger.LogClientMsg(this, Config.Log.LogCriteria.Type.Info, "Nepodařilo se připojit k update serveru");
                }
                catch (Exception e)
                {
                    LoggerManager.Instance.Logger.LogClientMsg(this, Config.Log.LogCriteria.Type.Error, e, "Chyba pri zjistovani informaci o nove verzi KiwiClient");
                }
            }

            return uci;
        }

        /// <summary>
        /// Checks for update and automatically updates KiwiClient
        /// </summary>
        /// <returns>False on error or no update</returns>
        public Task<bool> ClickOnceUpdate()
        {
            // Same pattern as the module downloads, but under _lockCOObject, and the inner check
            // repeats both AllowUpdating and the running flag.
            Task<bool> task = null;
            task = new Task<bool>(() =>
            {
                bool result = false;

                //only one click once update at the time
                if (AllowUpdating && !_ClickOnceUpdateRunning)
                {
                    lock (_lockCOObject)
                    {
                        // A task that loses the race returns false silently, without sending any
                        // UpdatePlatformResponseEvent.
                        if (AllowUpdating && !_ClickOnceUpdateRunning)
                        {
                            _CurrentClickOnceUpdate = task;
                            UpdateCheckInfo uci = null;
                            if (ApplicationDeployment.IsNetworkDeployed)
                            {
                                ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;

                                uci = ClickOnceCheckForUpdates(ad);
                                if (uci != null && uci.UpdateAvailable && ad != null)
                                {
                                    try
                                    {
                                        // Set inside the try so the finally below always clears it
                                        // and always hides the status message shown next.
                                        _ClickOnceUpdateRunning = true;
                                        EventBus.Instance.SendEvent<ShowStatusEvent>(this.GetType().ToString(), "UpdateManager",
                                            "1.0.0.0",
                                            new ShowStatusEvent("Aktualizuji aplikaci na verzi " + uci.AvailableVersion + "..."));

                                        LoggerManager.Instance.Logger.LogClientMsg(this, Config.Log.LogCriteria.Type.Debug, string.Format("Nalezena nova verze ({0}), stahuji...", uci.AvailableVersion));
                                        // Downloads and installs the new version synchronously;
                                        // result is the value Update reports, and any exception
                                        // turns into UpdateFailed below.
                                        result = ad.Update();
                                        LoggerManager.Instance.Logger.LogClientMsg(this, Config.Log.LogCriteria.Type.Debug, "Uspesne aktualizovano na verzi " + uci.AvailableVersion);
                                        EventBus.Instance.SendEvent<UpdatePlatformResponseEvent>("UpdateManager", "UpdateManager", "-", new UpdatePlatformResponseEvent(UpdateResult.UpdateSuccessfull));
                                    }
                                    catch (Exception e)
                                    {
                                        LoggerManager.Instance.Logger.LogClientMsg(this, Config.Log.LogCriteria.Type.Error, e, "Chyba pri updatovani KiwiClient na verzi " + uci.AvailableVersion);
                                        EventBus.Instance.SendEvent<UpdatePlatformResponseEvent>("UpdateManager", "UpdateManager", "-", new UpdatePlatformResponseEvent(UpdateResult.UpdateFailed));
                                        result = false;
                                    }
                                    finally
                                    {
                                        _ClickOnceUpdateRunning = false;
                                        EventBus.Instance.SendEvent<HideStatusEvent>(this.GetType().ToString(), "UpdateManager",
                                            "1.0.0.0",
                                            new HideStatusEvent());
                                    }
                                }
                                else
                                {
                                    // Both "no newer version" and a failed check (uci null) are
                                    // reported as NoUpdatesAvailable; ErrorWhileCheckingForUpdates
                                    // is sent only when the application is not network deployed.
                                    EventBus.Instance.SendEvent<UpdatePlatformResponseEvent>("UpdateManager", "UpdateManager", "-", new UpdatePlatformResponseEvent(UpdateResult.NoUpdatesAvailable));
                                }
                            }
                            else
                            {
                                EventBus.Instance.SendEvent<UpdatePlatformResponseEvent>("UpdateManager", "UpdateManager", "-", new UpdatePlatformResponseEvent(UpdateResult.ErrorWhileCheckingForUpdates));
                            }
                        }
                    }
                }
                return result;
            });

            task.Start();


            return task;
        }

        /// <summary>
        /// Clears AllowUpdating first so no new job passes its checks, then waits in turn for the
        /// recorded single-module, module-list and ClickOnce tasks. Waiting on a task that has
        /// already finished returns at once.
        /// </summary>
        public Task FinishAllUpdates()
        {
            return Task.Factory.StartNew(() =>
                {
                    AllowUpdating = false;

                    if (_CurrentUpdate != null)
                    {
                        _CurrentUpdate.Wait();
                    }

                    if (_CurrentUpdates != null)
                    {
                        _CurrentUpdates.Wait();
                    }

                    if (_CurrentClickOnceUpdate != null)
                    {
                        _CurrentClickOnceUpdate.Wait();
                    }
                });
        }

        /// <summary>
        /// Parses the query string of the URL the ClickOnce application was activated with; for
        /// example, ?a=1&amp;b=2 yields a=1 and b=2. Returns null when not network deployed or when
        /// there is no activation URL.
        /// </summary>
        public NameValueCollection GetClickOnceParameters()
        {
            NameValueCollection result = null;
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                if (ApplicationDeployment.CurrentDeployment.ActivationUri != null)
                {
                    result = System.Web.HttpUtility.ParseQueryString(ApplicationDeployment.CurrentDeployment.ActivationUri.Query);
                }
            }

           return result;
        }
        #endregion

    }
}
