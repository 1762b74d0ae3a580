/*
 * Loads the application's basic settings at startup and keeps a set of child jobs in step with
 * them. Startup first merges any ClickOnce launch parameters, except version keys, into the basic
 * settings file. It then subscribes to basic-settings changes, starts the children through a
 * StartupJobsRunner, and returns the loader's result. Each later change is passed to the children
 * in array order, and the application is shut down as soon as one of them rejects it. Shutdown
 * stops the children and then drops the subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Kiwi.Client.Client;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Applications;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.Model.Settings;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    /// <summary>
    /// Start job pro aplikační nastavení
    /// </summary>
    internal class BasicSettingsJob : IStartupJob
    {
        private readonly BasicSettingsLoader _basicSettingsLoader;
        private readonly StartupJobsRunner _startupJobsRunner;

        /// <summary>
        /// The same array drives both the runner and OnBasicSettingsChanged, so its order is the
        /// order in which children start and receive settings.
        /// </summary>
        public IBasicSettingsSensitiveStartupJob[] Children { get; }

        public BasicSettingsJob(params IBasicSettingsSensitiveStartupJob[] children)
        {
            Children = children;
            _basicSettingsLoader = new BasicSettingsLoader();
            _startupJobsRunner = new StartupJobsRunner(children);
        }

        public bool Startup()
        {
            var startupParameters = UpdaterManager.Instance.GetClickOnceParameters();
            // The null-conditional makes a missing collection compare as false, so a plain launch
            // with no URL parameters skips the merge.
            if (startupParameters?.Count > 0)
            {
                SaveExtraClientSettingsParameters(ToDictionary(startupParameters), LoggerManager.Instance.Logger);
            }

            // The subscription is made before the children start and before the loader runs.
            // ObserveOn moves every notification to the default scheduler, so the children's
            // Process calls run on pool threads rather than on the caller's thread.
            _basicChangedDisp = SettingsManager.Instance.SettingsBasicChangedObs()
                .ObserveOn(Scheduler.Default)
                .Subscribe(OnBasicSettingsChanged);

            _startupJobsRunner.Startup();

            try
            {
                // The loader's result becomes Startup's result. A throwing load is logged as
                // DATA_ERROR and reported as false instead of being propagated.
                return _basicSettingsLoader.Load();
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger?.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.DATA_ERROR, e);
                return false;
            }
        }


        public void Shutdown()
        {
            _startupJobsRunner.Shutdown();
            // The null-conditional covers a Shutdown that arrives without a prior Startup, when
            // the subscription was never created.
            _basicChangedDisp?.Dispose();
        }

        private static void SaveExtraClientSettingsParameters(Dictionary<string, string> originalParams,
            INiceLogger logger)
        {
            try
            {
                // Keys are compared in lower case, so "Version", "V" and "v" are all dropped. For
                // example, {v=3, screen=2} becomes {screen="2"}. Values are boxed to object for
                // UpdateBasicSettings.
                var paramsForSettings = originalParams
                    ?.Where(kvp => kvp.Key.ToLowerInvariant() != "version" && kvp.Key.ToLowerInvariant() != "v")
                    ?.ToDictionary(pair => pair.Key, pair => (object) pair.Value);
                if (paramsForSettings == null || paramsForSettings.Count == 0)
                {
                    return;
                }

                // The update needs an existing file to merge into, so a default file is created
                // first. If that fails, the parameters are discarded without a log entry.
                if (!File.Exists(BasicSettingsLoader.BasicSettingsFilePath))
                {
                    if (!BasicSettingsLoader.TryCreateDefault())
                    {
                        return;
                    }
                }

                var result = SettingsManager.Instance.UpdateBasicSettings(
                    File.ReadAllText(BasicSettingsLoader.BasicSettingsFilePath),
                    BasicSettingsLoader.BasicSettingsFilePath, paramsForSettings);

                if (!result.OK && result.Errors != null)
                {
                    // Every reported error is logged as its own warning. Startup carries on either
                    // way.
                    result.Errors.ForEach(li =>
                        logger?.Warning(typeof(BasicSettingsJob), li,
                            "Nepodarilo se nastavit klienta podle parametru z ClickOnce URL"));
                }
                else
                {
                    logger?.Info(typeof(BasicSettingsJob), "Uspesne nastaveny parametry z ClickOnce URL");
                }
            }
            catch (Exception e)
            {
                // Any exception while merging is only logged, so a bad launch parameter never
                // stops startup.
                logger?.Warning(typeof(BasicSettingsJob), e,
                    "Nepodarilo se nastavit klienta podle parametru z ClickOnce URL");
            }
        }

        private static Dictionary<string, string> ToDictionary(NameValueCollection parameters)
        {
            // A null collection yields a null dictionary, which SaveExtraClientSettingsParameters
            // treats as nothing to save.
            return parameters?.AllKeys.ToDictionary(key => key, key => parameters[key]);
        }

        /// <summary>
        /// With a WPF application, Shutdown is marshalled to its dispatcher so that it runs on the
        /// UI thread with the given exit code. Without one, the process exits directly.
        /// </summary>
        private static void ShutdownApplication(int exitCode)
        {
            // on main thread
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { System.Windows.Application.Current.Shutdown(exitCode); }));
            }
            else
            {
                // on any thread
                Environment.Exit(exitCode);
            }
        }

        private IDisposable _basicChangedDisp;

        /// <summary>
        /// The children are processed in order and processing stops at the first one that returns
        /// false. Any later children never see these settings, and the application is shut down
        /// with EXIT_BASIC_SETTINGS_PROCESSOR_ERROR.
        /// </summary>
        protected void OnBasicSettingsChanged(SettingsBasic basicSettings)
        {
            foreach (var child in Children)
            {
                var ok = child.Process(basicSettings);
                if (!ok)
                {
                    LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.DELIVERY_ERROR,
                        $"Startup job {child.GetType()} nedokazal zpracovat BasicSettings. Prerusuji nacitani.");
                    ShutdownApplication(KiwiClientApplication.EXIT_BASIC_SETTINGS_PROCESSOR_ERROR);
                    return;
                }
            }
        }
    }
}
