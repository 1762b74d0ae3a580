/*
 * Turns logging calls from client objects, static types and modules into one message string and
 * passes it to the injected ILogDevice. Every level-named helper and every LogClientMsg or
 * LogModuleMsg overload ends in LogClientMessage or LogModuleMessage, which prefix the text with
 * its source. Overloads without a message pass string.Empty, and those without an exception pass
 * null, so the device decides how to write either case.
 */
using System;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Interfaces;

namespace Kiwi.Client.Loggers
{
    public class Logger : ILogger, INiceLogger
    {
        /// <summary>
        /// Receives every formatted message and is never replaced after construction.
        /// </summary>
        private readonly ILogDevice _logDevice;

        public Logger(ILogDevice logDevice)
        {
            _logDevice = logDevice;
        }

        public void LogClientMsg(object source, LogCriteria.Type msgType, string msg)
        {
            LogClientMessage(source, msgType, null, msg);
        }

        /// <summary>
        /// An exception-only call passes string.Empty rather than null, so the device sees an empty
        /// message together with the exception.
        /// </summary>
        public void LogClientMsg(object source, LogCriteria.Type msgType, Exception ex)
        {
            LogClientMessage(source, msgType, ex, string.Empty);
        }

        public void LogClientMsg(object source, LogCriteria.Type msgType, Exception ex, string msg)
        {
            LogClientMessage(source, msgType, ex, msg);
        }

        /// <summary>
        /// Overloads taking a Type serve static code that has no instance, and the type's Name
        /// becomes the prefix.
        /// </summary>
        public void LogClientMsg(Type staticSource, LogCriteria.Type msgType, string msg)
        {
            LogClientMessage(staticSource, msgType, null, msg);
        }

        public void LogClientMsg(Type staticSource, LogCriteria.Type msgType, Exception ex)
        {
            LogClientMessage(staticSource, msgType, ex, string.Empty);
        }

        public void LogClientMsg(Type staticSource, LogCriteria.Type msgType, Exception ex, string msg)
        {
            LogClientMessage(staticSource, msgType, ex, msg);
        }

        /// <summary>
        /// Module overloads prefix with the module's identity rather than a class name, so modules
        /// of one class with different ids produce different prefixes.
        /// </summary>
        public void LogModuleMsg(IClientModuleBase module, LogCriteria.Type msgType, string msg)
        {
            LogModuleMessage(module, msgType, null, msg);
        }

        public void LogModuleMsg(IClientModuleBase module, LogCriteria.Type msgType, Exception ex)
        {
            LogModuleMessage(module, msgType, ex, string.Empty);
        }

        public void LogModuleMsg(IClientModuleBase module, LogCriteria.Type msgType, Exception ex, string msg)
        {
            LogModuleMessage(module, msgType, ex, msg);
        }

        /// <summary>
        /// Each level helper below only fixes the LogCriteria.Type and forwards to the matching
        /// LogClientMsg overload. An object source gets the instance prefix, and a Type source gets
        /// the "Type - " prefix.
        /// </summary>
        public void Fatal(object source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.FATAL, message);
        }

        public void Fatal(object source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.FATAL, exception);
        }

        public void Fatal(object source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.FATAL, exception, message);
        }

        public void Fatal(Type source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.FATAL, message);
        }

        public void Fatal(Type source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.FATAL, exception);
        }

        public void Fatal(Type source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.FATAL, exception, message);
        }

        public void Error(object source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.ERROR, message);
        }

        public void Error(object source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.ERROR, exception);
        }

        public void Error(object source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.ERROR, exception, message);
        }

        public void Error(Type source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.ERROR, message);
        }

        public void Error(Type source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.ERROR, exception);
        }

        public void Error(Type source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.ERROR, exception, message);
        }

        public void Warning(object source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.WARNING, message);
        }

        public void Warning(object source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.WARNING, exception);
        }

        public void Warning(object source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.WARNING, exception, message);
        }

        public void Warning(Type source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.WARNING, message);
        }

        public void Warning(Type source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.WARNING, exception);
        }

        public void Warning(Type source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.WARNING, exception, message);
        }

        public void Info(object source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.INFO, message);
        }

        public void Info(object source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.INFO, exception);
        }

        public void Info(object source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.INFO, exception, message);
        }

        public void Info(Type source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.INFO, message);
        }

        public void Info(Type source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.INFO, exception);
        }

        public void Info(Type source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.INFO, exception, message);
        }

        public void Debug(object source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.DEBUG, message);
        }

        public void Debug(object source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.DEBUG, exception);
        }

        public void Debug(object source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.DEBUG, exception, message);
        }

        public void Debug(Type source, string message)
        {
            LogClientMsg(source, LogCriteria.Type.DEBUG, message);
        }

        public void Debug(Type source, Exception exception)
        {
            LogClientMsg(source, LogCriteria.Type.DEBUG, exception);
        }

        public void Debug(Type source, Exception exception, string message)
        {
            LogClientMsg(source, LogCriteria.Type.DEBUG, exception, message);
        }

        /// <summary>
        /// Prefixes the message with the module's type, id and version. For example, type Printer,
        /// id 2, version 1.4 and message "ready" give "Printer.2 (v 1.4): ready". A null module
        /// leaves the message unchanged.
        /// </summary>
        public void LogModuleMessage(IClientModuleBase module, LogCriteria.Type type, Exception ex, string message)
        {
            if (module != null)
                message = module.ModuleType + "." + module.ModuleId + " (v " + module.ModuleVersion + "): " + message;
            _logDevice.LogMessage(type, ex, message);
        }

        /// <summary>
        /// Uses the runtime class name of source, so an instance of a subclass logs under the
        /// subclass name.
        /// </summary>
        public void LogClientMessage(object source, LogCriteria.Type type, Exception ex, string message)
        {
            if (source != null)
            {
                // The hash only tells instances of one class apart. At most its first three
                // characters are shown, and only when debug messages are enabled.
                string hash = source.GetHashCode().ToString();
                // Example: a Foo instance with hash code 123456789 and debug logging on gives
                // "Foo(123): msg", and with debug off gives "Foo: msg". A hash of -7 has length 2,
                // so Math.Min keeps "-7" whole instead of letting Substring run past the end.
                message = source.GetType().Name + (GlobalSettings.Instance.LogDebugMessages ? "(" + hash.Substring(0, Math.Min(3, hash.Length)) + ")" : "") + ": " + message;
            }
            _logDevice.LogMessage(type, ex, message);
        }

        public void LogClientMessage(Type staticSource, LogCriteria.Type type, Exception ex, string message)
        {
            // A Type source named Foo turns "msg" into "Type - Foo: msg", and a null type leaves
            // the message unprefixed.
            if(staticSource != null)
                message = "Type - " + staticSource.Name + ": " + message;
            _logDevice.LogMessage(type, ex, message);
        }
    }
}
