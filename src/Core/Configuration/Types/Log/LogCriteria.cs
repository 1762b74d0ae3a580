namespace Kiwi.Client.Configuration.Types.Log
{
    public static class LogCriteria
    {
        /// <summary>
        /// Severity of a log record. The code spells the levels in several ways; each spelling
        /// names one of the five levels that the log devices write.
        /// </summary>
        public enum Type
        {
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            FATAL,

            Debug = DEBUG,
            Std = INFO,
            Info = INFO,
            Common = INFO,
            Notice = INFO,
            SYSTEM_INFO = INFO,
            StartupShutdownAction = INFO,
            Warning = WARNING,
            WARN = WARNING,
            Error = ERROR,
            Err = ERROR,
            DATA_ERROR = ERROR,
            DELIVERY_ERROR = ERROR,
            Fatal = FATAL,
            Critical = FATAL,
            CRITICAL = FATAL
        }
    }
}
