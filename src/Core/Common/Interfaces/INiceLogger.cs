using System;

namespace Kiwi.Client.Common.Interfaces
{
    /// <summary>
    /// Level-named logging calls, as Logger offers them.
    /// </summary>
    public interface INiceLogger
    {
        void Fatal(object source, string message);
        void Fatal(object source, Exception exception);
        void Fatal(object source, Exception exception, string message);
        void Fatal(Type source, string message);
        void Fatal(Type source, Exception exception);
        void Fatal(Type source, Exception exception, string message);

        void Error(object source, string message);
        void Error(object source, Exception exception);
        void Error(object source, Exception exception, string message);
        void Error(Type source, string message);
        void Error(Type source, Exception exception);
        void Error(Type source, Exception exception, string message);

        void Warning(object source, string message);
        void Warning(object source, Exception exception);
        void Warning(object source, Exception exception, string message);
        void Warning(Type source, string message);
        void Warning(Type source, Exception exception);
        void Warning(Type source, Exception exception, string message);

        void Info(object source, string message);
        void Info(object source, Exception exception);
        void Info(object source, Exception exception, string message);
        void Info(Type source, string message);
        void Info(Type source, Exception exception);
        void Info(Type source, Exception exception, string message);

        void Debug(object source, string message);
        void Debug(object source, Exception exception);
        void Debug(object source, Exception exception, string message);
        void Debug(Type source, string message);
        void Debug(Type source, Exception exception);
        void Debug(Type source, Exception exception, string message);
    }
}
