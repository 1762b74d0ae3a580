using System;
using System.Linq;
using Kiwi.Client.Cef;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Shared.Subprocesses;
using Kiwi.Client.Common.Shared.Subprocesses.Ipc;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modern.Model.StartupJobs;

namespace Kiwi.Client.Modern.Model.Applications
{
    public class GlobalHooksApplication : SubprocessApplicationBase
    {
        protected override string ApplicationName { get; } = "GlobalHooksApplication";

        private const int EXIT_OK = 0;
        private const int EXIT_ERROR_GENERAL = -1;
        private const int EXIT_NO_PIPE = -5;
        private SubprocessPipeClient _pipe;

        public void SendMessage(string message)
        {
            _pipe.SendMessage(message);
        }

        protected override int EntryPoint()
        {
            try
            {
                var pipeName = Arguments.Where(arg => arg.StartsWith("--pipe=")).Select(arg => arg.Substring("--pipe=".Length)).FirstOrDefault();
                if (pipeName == null)
                {
                    return EXIT_NO_PIPE;
                }

                _pipe = new SubprocessPipeClient(pipeName);

                var settings = new SettingsParameters();
                settings.Add("Type", "GlobalHooks");
                AdministrativeToolsLoader.Instance.Load(settings);

                _pipe.Join();
                _pipe.Dispose();

                AdministrativeToolsLoader.Instance.Unload();

                return EXIT_OK;
            }
            catch
            {
                return EXIT_ERROR_GENERAL;
            }
        }
    }


    public class XiliumDedicatedApplication : SubprocessApplicationBase
    {
        protected override string ApplicationName { get; } = "XiliumDedicatedApplication";

        protected override int EntryPoint()
        {
            return XiliumProcessHelper.StartXiliumDedicated(Arguments, Logger);
        }
    }

    public abstract class SubprocessApplicationBase : SubprocessApplicationCommonBase
    {
        #region [Error codes]

        protected const int EXIT_EOK = 0;
        protected const int EXIT_STARTUP_FAILED = -3;

        #endregion

        private const int HOW_LONG_TO_WAIT_BEFORE_TERMINATION_AFTER_PARENT_EXITED = 10000;
        private const int EXIT_CODE_LEFT_WITHOUT_DIED = -15;

        private const int HOW_LONG_TO_WAIT_FOR_BASIC_SETTINGS = 30000;

        private readonly LoggerLiteJob _loggerJob;
        private readonly BasicSettingsProcessedJob _basicSettingsProcessedJob = new BasicSettingsProcessedJob();

        protected readonly System.Collections.Generic.List<IStartupJob> _shutdownJobs = new System.Collections.Generic.List<IStartupJob>();
        protected readonly IStartupJob[] _startupJobs;

        protected abstract int EntryPoint();

        protected SubprocessApplicationBase()
        {
            _loggerJob = new LoggerLiteJob();
            _startupJobs = new IStartupJob[]
            {
                _loggerJob,
                new ModuleProviderJob(),
                new BasicSettingsJob(_loggerJob, _basicSettingsProcessedJob)
            };
        }

        public int Run(string[] args)
        {
            Arguments = args;

            if (!OnStartup())
            {
                OnExit(EXIT_STARTUP_FAILED);
                return EXIT_STARTUP_FAILED;
            }

            // The basic settings reach the logger on another thread: a helper ending before that
            // would lose its log lines, and under Mono its exit code to that thread's abort.
            _basicSettingsProcessedJob.Processed.WaitOne(HOW_LONG_TO_WAIT_FOR_BASIC_SETTINGS);

            Logger = (INiceLogger)LoggerManager.Instance.Logger;

            Logger?.Info(this, ApplicationName + " starting.");
            Logger?.Info(this, ApplicationName + " args: " + string.Join(" ", args));

            ObserveParent();

            var exitCode = EntryPoint();

            OnExit(exitCode);

            return exitCode;
        }

        private void ObserveParent()
        {
            var myProcess = System.Diagnostics.Process.GetCurrentProcess();
            var parentProcess = myProcess.GetParent();

            if (parentProcess == null)
            {
                Logger?.Warning(this, "Unable to find parent process. Disabling parent observation.");
                return;
            }

            Logger?.Debug(this, $"My parent's PID is {parentProcess.Id}.");

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                Logger?.Debug(this, "Observing parent's exit.");

                parentProcess.EnableRaisingEvents = true;

                // Mono returns from WaitForExit at once for a process it did not start; HasExited holds.
                while (!parentProcess.HasExited)
                    System.Threading.Thread.Sleep(1000);

                Logger?.Warning(this, "Parent process has died.");

                System.Threading.Thread.Sleep(HOW_LONG_TO_WAIT_BEFORE_TERMINATION_AFTER_PARENT_EXITED);

                Logger?.Warning(this, "Parent process has died, leaving me here. Dying as well.");

                System.Environment.Exit(EXIT_CODE_LEFT_WITHOUT_DIED);
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The last child of BasicSettingsJob: tells when the basic settings have been processed.
        /// </summary>
        private class BasicSettingsProcessedJob : IBasicSettingsSensitiveStartupJob
        {
            public System.Threading.ManualResetEvent Processed { get; } = new System.Threading.ManualResetEvent(false);

            public bool Startup() => true;

            public void Shutdown()
            {
            }

            public bool Process(SettingsBasic settings)
            {
                Processed.Set();
                return true;
            }
        }

        protected bool OnStartup()
        {
            if (!StartupInitialization())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zde se project kompletne konfiguruje a uvadi do provozuschopneho stavu.
        /// </summary>
        protected bool StartupInitialization()
        {
            if (!RunStartupJobs())
            {
                return false;
            }

            return true;
        }

        protected bool RunStartupJobs()
        {
            foreach (var job in _startupJobs)
            {
                Logger?.Info(this, "Spoustim startup job: " + job);
                if (!job.Startup())
                {
                    Logger?.Info(this, "Startup job '" + job + "' selhal. Aplikace se nespusti.");
                    return false;
                }
                _shutdownJobs.Insert(0, job); // Insert at 0 to ensure that shutdown is called in reverse order
            }

            return true;
        }

        protected void OnExit(int exitCode)
        {
            Logger?.Info(this, $"{ApplicationName} exiting with exit code = {exitCode}.");
            ExitDestruction();
            Logger?.Info(this, ApplicationName + " exited.");
        }

        /// <summary>
        /// Zde se zblbodi klient free pro dalsi pouziti
        /// </summary>
        protected void ExitDestruction()
        {
            RunShutdownJobs();
        }

        protected void RunShutdownJobs()
        {
            foreach (var job in _shutdownJobs)
            {
                Logger?.Info(this, "Spoustim shutdown job: " + job);
                job.Shutdown();
            }
        }
    }
}
