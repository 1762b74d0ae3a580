using System;
using System.Windows.Threading;

namespace Kiwi.Client.Common.Shared.Ui
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action on the dispatcher's thread: at once when called there, else through
        /// Invoke.
        /// </summary>
        public static void CheckedInvoke(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }
    }
}
