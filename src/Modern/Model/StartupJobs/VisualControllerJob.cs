/*
 * Builds and starts the visual controller module from complete settings and keeps it as
 * CurrentController across settings reloads. Process resolves the controller: it reuses the
 * current one when the module ids match, otherwise asks ModuleManager, with a "ModernController"
 * fallback. It then maps display entries to physical screens and initializes the controller: the
 * same instance just receives the new settings, while a different one replaces and unloads the
 * old. Finally it rebinds the global volume event, starts the controller synchronously and signals
 * ControllerInitialized. Shutdown disposes the volume subscription and unloads the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Windows;
using Kiwi.Client.Client;
using Kiwi.Client.Client.Modules;
using Kiwi.Client.Common.Attributes;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Shared.SystemInfo;
using Kiwi.Client.Configuration.Interfaces;
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Controller.Interfaces;
using Kiwi.Client.Modules.Interfaces.Controller.Settings;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    class VisualControllerJob : ICompleteSettingsSensitiveStartupJob
    {
        //Controller
        private readonly Subject<Unit> _controllerInitialized = new Subject<Unit>();

        internal IClientControllerModule CurrentController { get; private set; }

        /// <summary>
        /// Backed by a plain Subject, so subscribers see only starts that happen after they
        /// subscribe; each successful Process call emits once.
        /// </summary>
        internal IObservable<Unit> ControllerInitialized => this._controllerInitialized; 
        private IDisposable _globalVolumeEventDisp;

        #region ICompleteSettingsSensitiveStartupJob interface implementation
        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
            _globalVolumeEventDisp?.Dispose();
            CurrentController?.Unload();
        }

        public bool Process(SettingsComplete completeSettings)
        {
            ControllerSettings visualControllerSett;
            // visualControllerSett may come back as the fallback settings rather than
            // completeSettings.VisualController, and it is this value that the module receives.
            var controller = this.LoadController(completeSettings, out visualControllerSett);
            if (controller == null)
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, "Nenalezen controller modul");
                return false;
            }

            var scrLayout = CreateScreenLayout(completeSettings.VisualController.AppLayout);

            ControllerModuleSettings controllerModuleSettings = new ControllerModuleSettings(
                visualControllerSett,
                LoggerManager.Instance.Logger,
                scrLayout,
                completeSettings.Media,
                completeSettings.BasicSettings.AlwaysOnTop,
                completeSettings.BasicSettings.DisplaysInUse,
                completeSettings.MediaList,
                completeSettings.ContentTasks,
                completeSettings.ContentTasksComplete,
                completeSettings.Behavior);

            var result = this.InitializeController(controller, controllerModuleSettings);
            if (result != InitResult.OK)
            {
                LoggerManager.Instance.Logger.LogModuleMsg(controller, LogCriteria.Type.Critical,
                    "Nepodarilo se inicializovat controller modul. " + result);
                return false;
            }

            // Replacing the subscription keeps one volume handler, bound to the controller
            // resolved in this call.
            this._globalVolumeEventDisp?.Dispose();
            this._globalVolumeEventDisp =
                EventBus.Instance.SubscribeToEvent<GlobalVolumeEvent>(SubscribingModules.All,
                    gvolEvent => { controller.GlobalVolume = gvolEvent.Volume; });

            try
            {
                // Blocks until the controller has started. The signal is raised only if StartAsync
                // completes without throwing; a failure is logged and Process returns false.
                controller.StartAsync().Wait();
                _controllerInitialized.OnNext(new Unit());
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, ex, "Nastala chyba ve VisualControllerModule.Run");
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Resolves each display entry to a screen from General.Instance.Screens. Primary true maps
        /// to the primary screen. Primary false maps to the first non-primary screen, or to the
        /// primary one when there is none. With Primary unset, an Id of "DISPLAY2" maps to the
        /// first non-primary screen or is dropped, and any other Id maps to the primary screen.
        /// </summary>
        private static Dictionary<ScreenInfo, IContentStructureSettings<MModuleSettings>> CreateScreenLayout(
            Dictionary<DisplayInfo, IContentStructureSettings<MModuleSettings>> controllerLayout)
        {
            var layout = new Dictionary<ScreenInfo, IContentStructureSettings<MModuleSettings>>();
            foreach (var layoutPart in controllerLayout)
            {
                // first display is primary display
                if (layoutPart.Key.Primary != null)
                {
                    if (!layoutPart.Key.Primary.Value && General.Instance.Screens.Any(s => !s.Primary))
                    {
                        layout.Add(General.Instance.Screens.First(s => !s.Primary), layoutPart.Value);
                    }
                    else if (General.Instance.Screens.Any(s => s.Primary))
                    {
                        // Dictionary.Add throws ArgumentException if two entries resolve to the
                        // same screen, for example a secondary entry plus a primary entry on a
                        // single-monitor machine.
                        layout.Add(General.Instance.Screens.First(s => s.Primary), layoutPart.Value);
                    }
                }
                else
                {
                    // ToUpper makes the match case-insensitive, so "display2" and "Display2" also
                    // count.
                    if (layoutPart.Key.Id.ToUpper().Equals("DISPLAY2"))
                    {
                        if (General.Instance.Screens.Any(s => !s.Primary))
                        {
                            layout.Add(General.Instance.Screens.First(s => !s.Primary), layoutPart.Value);
                        }
                    }
                    else if (General.Instance.Screens.Any(s => s.Primary))
                    {
                        layout.Add(General.Instance.Screens.First(s => s.Primary), layoutPart.Value);
                    }
                }
            }

            // An empty layout is only warned about; the controller still receives it.
            if (layout.Count == 0)
            {
                LoggerManager.Instance.Logger?.Warning(typeof(VisualControllerJob), "Nenalezena zadna obrazovka.");
            }

            return layout;
        }

        private IClientControllerModule LoadController(SettingsComplete completeSett, out ControllerSettings visualControllerSett)
        {
            IClientControllerModule controller = null;

            visualControllerSett = completeSett.VisualController;
            // Reuse happens only when the configured Id equals the loaded module's id, which lets
            // InitializeController apply settings in place instead of reloading.
            if (this.CurrentController != null && this.CurrentController.ModuleId == completeSett.VisualController.Id)
            {
                controller = this.CurrentController;
            }
            else
            {
                controller = ModuleManager.Instance.GetModule<IClientControllerModule>(completeSett.VisualController);
                if (controller != null)
                {
                    // Early return leaves visualControllerSett as the configured settings.
                    return controller;
                }

                LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Warning, "Nenalezen Controller modul, nacitam ModernController.");

                // Declared dynamic, so the inner settings are passed on without a compile-time
                // type.
                dynamic innerSettings = completeSett.VisualController.InnerModuleSettings;

                ControllerSettings moderControllerSettings = new ControllerSettings("ModernController",
                    completeSett.VisualController.Id,
                    innerSettings,
                    completeSett.VisualController.AppLayout,
                    1);

                // get instance of controller module for ControllerSettings 
                controller = ModuleManager.Instance.GetModule<IClientControllerModule>(moderControllerSettings);
                // The out value switches to the fallback settings so the module is initialized
                // with the settings it was created from; the controller here may still be null,
                // which Process reports.
                visualControllerSett = moderControllerSettings;
            }
            return controller;
        }


        private InitResult InitializeController(IClientControllerModule controller, ControllerModuleSettings cms)
        {
            // pokud je to stejny controller, nechceme jej ukoncovat, pouze se inicializuje se zmenenymi settings
            if (this.CurrentController == controller)
            {
                // Same instance: the new settings are applied in place, without unloading.
                InitResult result = controller.ApplyNewSettings(cms);
                if (result == InitResult.OK)
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // Checked again inside the dispatcher call, because the application may
                        // shut down between the outer check and the invoke.
                        if (Application.Current == null)
                        {
                            return;
                        }

                        Application.Current.MainWindow = controller.MainWindow;
                            
                    });

                }
                return result;
            }

            //odstranime z paměti aktuální controller pokud je načten
            if (this.CurrentController != null && this.CurrentController.State != ModuleState.Unloaded)
            {
                // A module already in the Unloaded state is not unloaded a second time.
                this.CurrentController.Unload();
            }
            // Assigned before Init, so even if Init fails the new module becomes current, and a
            // later Process with the same id takes the ApplyNewSettings path.
            this.CurrentController = controller;
                
            InitResult res = controller.Init(cms);
            if (res == InitResult.OK)
            {
                // Dispatcher.Invoke runs synchronously on the UI thread, where MainWindow has to
                // be set.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.MainWindow = controller.MainWindow;
                });
            }
            return res;
        }
    }
}
