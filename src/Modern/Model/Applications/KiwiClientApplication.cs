using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Windows;
using Kiwi.Client.Client;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.Model.StartupJobs;
using Subscription = System.Reactive.Disposables.SerialDisposable;
using ShutdownMode = System.Windows.ShutdownMode;

namespace Kiwi.Client.Modern.Model.Applications
{
    public class KiwiClientApplication : Application
    {
        #region [Error codes]

        internal const int EXIT_EOK = 0;
        internal const int EXIT_CLICK_ONCE_UPDATE = -2;
        private const int EXIT_STARTUP_FAILED = -3;
        internal const int EXIT_COMPLETE_SETTINGS_PROCESSOR_ERROR = -4;
        internal const int EXIT_BASIC_SETTINGS_PROCESSOR_ERROR = -5;
        internal const int EXIT_VISUAL_CONTROLLER_SETUP_ERROR = -6;
        internal const int EXIT_XILIUM_SHUTDOWN_FAILED = -7;
        internal const int EXIT_UNKNOWN_TYPE = -8;

        #endregion
        
        #region [Fields]
        
        internal IObservable<Unit> StartupFinishedObs => _startupFinishedSubj;
        private readonly Subject<Unit> _startupFinishedSubj = new Subject<Unit>();

        private IDisposable _controllerInitializedDisp = null;
        
        private readonly VisualControllerJob _visualControllerJob = new VisualControllerJob();
        private readonly StartupJobsRunner _startupJobsRunner;
        
        #endregion

        public KiwiClientApplication()
        {
            var loggerJob = new LoggerLiteJob();
            _startupJobsRunner = new StartupJobsRunner(
                new CleanUpJob(),
                loggerJob,
                new XiliumProcessJob(),
                new StartupDependenciesJob(),
                new HwKeyCheckJob(),
                new MigrationsJob(),
                new ModuleProviderJob(),
                new BasicSettingsJob(                    
                    new GeneralBasicSettingsProcessorJob(),
                    loggerJob,
                    new CompleteSettingsJob(
                        new ComputerTimeCheckJob(),
                        new GeneralCompleteSettingsJob(),
                        _visualControllerJob,
                        new KeyboardJob()),
                    new AdministrativeToolsJob(),
                    new ClickOnceUpdaterJob(),
                    new UsbDiscJob(),
                    new BarcodeReaderJob()),
                    new SystemHookJob(),
                    new TasksJob(),
                    new SchedulerJob(),
                    new MixpanelAnalyticsJob(),
                    new HardwareReportJob(),
                    new OldFilesCleanUpJob());

            // klient konci jen pres Shutdown(kod), ne zavrenim posledniho okna
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Exit += OnExit;

            if (!StartupInitialization())
            {
                Shutdown(EXIT_STARTUP_FAILED);
            }
        }

        /// <summary>
        /// Zde se project kompletne konfiguruje a uvadi do provozuschopneho stavu.
        /// </summary>
        private bool StartupInitialization()
        {
            _controllerInitializedDisp = _visualControllerJob.ControllerInitialized.Subscribe(_ =>
            {
                _controllerInitializedDisp?.Dispose();
                _controllerInitializedDisp = null;
                _startupFinishedSubj.OnNext(Unit.Default);
            });
            if (!_startupJobsRunner.Startup())
            {
                return false;
            }

            return true;
        }

        private void OnExit(object sender, ExitEventArgs exitEventArgs)
        {
            Exit -= OnExit;
            LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Info, "OnExit()");
            ExitDestruction();
        }

        /// <summary>
        /// Zde se zblbodi klient free pro dalsi pouziti
        /// </summary>
        private void ExitDestruction()
        {
            _controllerInitializedDisp?.Dispose();
            _startupJobsRunner.Shutdown();
        }
    }
}
