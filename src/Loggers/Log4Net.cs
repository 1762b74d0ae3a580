/*
 * Writes messages through log4net to a date-named text file and, on deployed installs with bug
 * tracing enabled, to a Sentry logger. Init loads the log4net configuration embedded in the
 * assembly, points every file appender at today's file under settings.Target.LocalPath, and
 * collects the named loggers into _loggers. LogMessage filters debug messages, reconfigures
 * everything when the day changes, and then sends the message to each collected logger at the
 * matching level. Dispose shuts down log4net as a whole, and ApplyNewSettings is Dispose followed
 * by Init.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Loggers.Sentry;
using Kiwi.Client.Modules.Interfaces.Base.Types;

namespace Kiwi.Client.Loggers
{
    public class Log4Net : ILogDevice
    {
        /// <summary>
        /// Manifest resource name of the embedded log4net XML configuration.
        /// </summary>
        private const string LOGGER_CONFIG_PATH = "Kiwi.Client.Loggers.log4net.xml";

        private readonly object _fileRollingLock = new object();
        /// <summary>
        /// Time of the last written record. LogMessage compares its day with the current day to
        /// decide when to switch to a new file.
        /// </summary>
        private DateTime _lastRecordDateTime = DateTime.Now;
        private readonly List<ILog> _loggers = new List<ILog>();
        /// <summary>
        /// Loggers looked up by name after configuration. The second is added only on
        /// network-deployed installs with bug tracing on.
        /// </summary>
        private static readonly string[] LOGGER_NAMES = { "FileLogger", "SentryLogger" };
        private LoggerSettings _currentSettings;

        /// <summary>
        /// A null settings object returns FAIL without configuring anything or changing
        /// _currentSettings.
        /// </summary>
        public InitResult Init(LoggerSettings settings)
        {
            if (settings == null)
            {
                return InitResult.FAIL;
            }

            ConfigureLoggerFromXml();
            SetAppenders(settings);
            _currentSettings = settings;

            return InitResult.SUCCESS;
        }

        public void LogMessage(LogCriteria.Type type, Exception ex, string message)
        {
            // Debug records are dropped here, before any lock is taken, when the current settings
            // turn them off.
            if (type == LogCriteria.Type.DEBUG && !_currentSettings.LogDebugMessages)
            {
                return;
            }

            lock (_fileRollingLock)
            {
                // Only the day of the month is compared, so the first record after midnight
                // triggers a full re-Init, which reopens the file appenders under the new date's
                // file name.
                if (DateTime.Now.Day != _lastRecordDateTime.Day)
                {
                    // _loggers is held, so no other thread writes through the appenders being reopened.
                    lock (_loggers)
                        ApplyNewSettings(_currentSettings);
                }

                _lastRecordDateTime = DateTime.Now;
            }

            // _loggers is locked because SetAppenders clears and refills it during re-Init.
            lock (_loggers)
            {
                foreach (ILog iLog in _loggers)
                {
                    switch (type)
                    {
                        case LogCriteria.Type.DEBUG:
                            // Every level handles three cases: message only, exception only
                            // (written with an empty message), or both. A call with an empty
                            // message and no exception writes nothing.
                            if (!string.IsNullOrEmpty(message) && ex == null)
                                iLog.Debug(message);
                            else if (string.IsNullOrEmpty(message) && ex != null)
                                iLog.Debug(string.Empty, ex);
                            else if (!string.IsNullOrEmpty(message) && ex != null)
                                iLog.Debug(message, ex);
                            break;
                        case LogCriteria.Type.ERROR:
                            if (!string.IsNullOrEmpty(message) && ex == null)
                                iLog?.Error(message);
                            else if (string.IsNullOrEmpty(message) && ex != null)
                                iLog?.Error(string.Empty, ex);
                            else if (!string.IsNullOrEmpty(message) && ex != null)
                                iLog?.Error(message, ex);
                            break;
                        case LogCriteria.Type.FATAL:
                            if (!string.IsNullOrEmpty(message) && ex == null)
                                iLog.Fatal(message);
                            else if (string.IsNullOrEmpty(message) && ex != null)
                                iLog.Fatal(string.Empty, ex);
                            else if (!string.IsNullOrEmpty(message) && ex != null)
                                iLog.Fatal(message, ex);
                            break;
                        case LogCriteria.Type.INFO:
                            if (!string.IsNullOrEmpty(message) && ex == null)
                                iLog.Info(message);
                            else if (string.IsNullOrEmpty(message) && ex != null)
                                iLog.Info(string.Empty, ex);
                            else if (!string.IsNullOrEmpty(message) && ex != null)
                                iLog.Info(message, ex);
                            break;
                        case LogCriteria.Type.WARNING:
                            if (!string.IsNullOrEmpty(message) && ex == null)
                                iLog.Warn(message);
                            else if (string.IsNullOrEmpty(message) && ex != null)
                                iLog.Warn(string.Empty, ex);
                            else if (!string.IsNullOrEmpty(message) && ex != null)
                                iLog.Warn(message, ex);
                            break;
                    }
                }
            }
        }

        public void Dispose()
        {
            // Shuts down the whole log4net repository, not just this device's loggers.
            LogManager.Shutdown();
        }

        public InitResult ApplyNewSettings(LoggerSettings settings)
        {
            Dispose();
            return Init(settings);
        }

        private static void ConfigureLoggerFromXml()
        {
            // If the resource is missing, the XML configuration is skipped, but the global
            // properties below are still set.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LOGGER_CONFIG_PATH))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        XmlConfigurator.Configure(reader.BaseStream);
                    }
                }
            }

            // Global properties are available to every layout and appender, for example through
            // %property{pid}. "version" is the ClickOnce deployment version, or "local" when the
            // app is not network deployed.
            log4net.GlobalContext.Properties["app"] = "kiwi-platform";
            log4net.GlobalContext.Properties["device"] = GlobalSettings.Instance.SoftwareId;
            log4net.GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            log4net.GlobalContext.Properties["version"] = ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString() : "local";
        }

        private void SetAppenders(LoggerSettings settings)
        {
            foreach (log4net.Appender.IAppender appender in LogManager.GetRepository().GetAppenders())
            {
                // Throws on any RollingFileAppender. Per-day file switching is done here instead,
                // by the re-Init in LogMessage.
                if(appender is RollingFileAppender)
                    throw new Exception("Never use RollingFileAppender in multi-process environment!");

                FileAppender fileAppender = appender as FileAppender;
                if (fileAppender != null)
                {
                    DateTime now = DateTime.Now;
                    // Builds a yyyy-MM-dd.txt name from today's date, so all records of one day
                    // share a file.
                    string dateFile = $"{ now:yyyy}-{ now:MM}-{ now:dd}.txt";
                    fileAppender.File = Path.Combine(settings.Target.LocalPath, dateFile);
                    // ActivateOptions makes the new File path take effect.
                    fileAppender.ActivateOptions();
                }

                SentryAppender sentryAppender = appender as SentryAppender;
                if (sentryAppender != null)
                {
                    sentryAppender.AddTag("software_id", GlobalSettings.Instance.SoftwareId);
                    sentryAppender.ActivateOptions();
                }
            }
            
            lock (_loggers)
            {
                _loggers.Clear();
                foreach (string loggerName in LOGGER_NAMES)
                {
                    // The Sentry logger is skipped unless bug tracing is enabled and the app is
                    // network deployed, so local runs never report to the tracker.
                    if (loggerName == "SentryLogger" && (GlobalSettings.Instance.BugTracingEnabled == false || ApplicationDeployment.IsNetworkDeployed == false))
                        continue;

                    ILog iLog = LogManager.GetLogger(loggerName);
                    if (iLog != null)
                    {
                        _loggers.Add(iLog);
                    }
                }
            }
        }
    }
}
