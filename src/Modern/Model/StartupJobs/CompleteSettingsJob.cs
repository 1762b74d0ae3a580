/*
 * Turns basic settings into complete settings and hands each complete-settings update to a set of
 * child jobs. Process passes basic settings to a CompleteSettingsLoader that is created on first
 * use. Startup subscribes to the SettingsManager complete-settings observable and then starts the
 * children through a StartupJobsRunner. Each update goes to the children in order, and the first
 * child that fails logs a critical message and shuts the application down with a dedicated exit
 * code. Shutdown stops the children in reverse start order before it drops the subscription.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Kiwi.Client.Client;
using static Kiwi.Client.Configuration.Types.Log.LogCriteria;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Applications;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.Model.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Type = Kiwi.Client.Configuration.Types.Log.LogCriteria.Type;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class CompleteSettingsJob : IBasicSettingsSensitiveStartupJob
    {
        public ICompleteSettingsSensitiveStartupJob[] Children { get; }
        private CompleteSettingsLoader _completeSettingsLoader;
        private IDisposable _onCompleteChangedDisp;
        private readonly StartupJobsRunner _startupJobsRunner;


        public CompleteSettingsJob()
        {
        }

        public CompleteSettingsJob(params ICompleteSettingsSensitiveStartupJob[] children)
        {
            Children = children;
            _startupJobsRunner = new StartupJobsRunner(children);
        }

        public bool Startup()
        {
            var settingsChangedObs = Client.SettingsManager.Instance.SettingsCompleteChangedObs();
            // ObserveOn(Scheduler.Default) runs OnCompleteSettingsChanged on a pool thread, not on
            // the thread that publishes. Because of that, ShutdownApplication has to marshal onto
            // the WPF dispatcher.
            _onCompleteChangedDisp = settingsChangedObs.ObserveOn(Scheduler.Default).Subscribe(OnCompleteSettingsChanged);

            // The result of Startup is whatever the runner reports, so it is false as soon as any
            // child fails to start.
            return _startupJobsRunner.Startup();
        }

        public void Shutdown()
        {
            // Children are stopped first and the subscription is disposed afterwards; the null
            // check covers a Shutdown that runs without a subscription.
            _startupJobsRunner.Shutdown();
            _onCompleteChangedDisp?.Dispose();
        }

        public bool Process(SettingsBasic settings)
        {
            return OnBasicSettingsChanged(settings);
        }

        private static void ShutdownApplication(int exitCode)
        {
            // When a WPF Application exists, Shutdown is invoked on its dispatcher thread, because
            // this is reached from a background thread. Without one, Environment.Exit ends the
            // process directly.
            if (System.Windows.Application.Current != null)
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { System.Windows.Application.Current.Shutdown(exitCode); }));
            else
                Environment.Exit(exitCode);
        }

        private bool OnBasicSettingsChanged(SettingsBasic basicSettings)
        {
            // The loader is created on the first basic-settings call and reused by every later
            // call.
            if (_completeSettingsLoader == null)
                _completeSettingsLoader = new CompleteSettingsLoader();

            return _completeSettingsLoader.Load(basicSettings);
        }


        private void OnCompleteSettingsChanged(SettingsComplete completeSett)
        {
            // Processing stops at the first child that returns false, so the children after it
            // never see these settings.
            foreach (var child in Children)
            {
                if (!child.Process(completeSett))
                {
                    Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.Critical, $"Startup job {child.GetType()} nedokazal zpracovat CompleteSettings. Prerusuji nacitani.");
                    ShutdownApplication(KiwiClientApplication.EXIT_COMPLETE_SETTINGS_PROCESSOR_ERROR);
                    return;
                }
            }
        }
    }
}
