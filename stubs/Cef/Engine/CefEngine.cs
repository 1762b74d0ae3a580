// Stand-in for the browser engine (CEF) that XiliumProcessHelper hands the dedicated browser
// process to: the engine is a native renderer, not served here. ExecuteProcess takes the engine's
// sub-process entry: with a --type=NAME argument it runs that sub-process, which here does nothing
// and ends with exit code 0; without one it returns -1, as the engine does when the process is not
// one of its sub-processes.
using System;

namespace Kiwi.Client.Cef.Engine
{
    public static class CefEngine
    {
        private const string TYPE_ARGUMENT = "--type=";

        public static int ExecuteProcess(string[] args)
        {
            var type = SubprocessType(args);
            return string.IsNullOrEmpty(type) ? -1 : 0;
        }

        private static string SubprocessType(string[] args)
        {
            if (args == null)
                return null;

            foreach (var arg in args)
            {
                if (arg != null && arg.StartsWith(TYPE_ARGUMENT, StringComparison.Ordinal))
                    return arg.Substring(TYPE_ARGUMENT.Length);
            }
            return null;
        }
    }
}
