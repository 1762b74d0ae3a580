/*
 * Sets up logging in two stages. Startup installs a logger over a memory-backed device so messages
 * can be logged before settings exist. Process, once basic settings arrive, creates the log
 * directory, initialises Log4Net there and attaches it to that device. Shutdown disposes the
 * device and unloads the logger.
 */
using System;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Loggers;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using System.IO;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class LoggerLiteJob : IBasicSettingsSensitiveStartupJob
    {
        public ILogger Logger => LoggerManager.Instance.Logger;

        private LogDeviceWithMemory _logDeviceWithMemory;
        private bool _isRunning;


        public bool Startup()
        {
            // A repeated Startup keeps the first device and logger instead of replacing them.
            if (_isRunning)
                return true;

            _isRunning = true;

            _logDeviceWithMemory = new LogDeviceWithMemory();

            Logger logger = new Logger(_logDeviceWithMemory);
            LoggerManager.Instance.SetLogger(logger);

            return true;
        }

        public void Shutdown()
        {
            _logDeviceWithMemory?.Dispose();
            LoggerManager.Instance.UnloadLogger();
        }

        public bool Process(SettingsBasic settings)
        {
            // If the directory cannot be created, Process returns false and no Log4Net device is
            // attached.
            if (!CreateLogDirectory(settings.LogDir))
                return false;

            LoggerSettings loggerSetting = new LoggerSettings(
                "Logger.Log4Net",
                "Log4NetLogger03",
                null,
                settings.LogDir,
                GlobalSettings.Instance.LogDebugMessages);

            Log4Net log4net = new Log4Net();
            log4net.Init(loggerSetting);

            // Requires Startup to have run first, because the memory device is created only there.
            _logDeviceWithMemory.SetLogDevice(log4net);

            return true;
        }

        private static bool CreateLogDirectory(string logDir)
        {
            try
            {
                // Any exception from the existence check or from creation, such as a bad path or
                // missing rights, turns into false.
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
