using Kiwi.Client.Cef.Engine;
using Kiwi.Client.Common.Interfaces;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;

namespace Kiwi.Client.Cef
{
    /// <summary>
    /// Runs the browser engine's dedicated process, and knows where its cache lies.
    /// </summary>
    public static class XiliumProcessHelper
    {
        private const string CACHE_FOLDER_NAME = "cef_cache";

        /// <summary>
        /// Hands the arguments to the browser engine's process and returns its exit code.
        /// </summary>
        public static int StartXiliumDedicated(string[] args, INiceLogger logger)
        {
            var exitCode = CefEngine.ExecuteProcess(args);
            logger?.Debug(typeof(XiliumProcessHelper), "CEF proces skoncil s kodem " + exitCode + ".");
            return exitCode;
        }

        /// <summary>
        /// The browser's cache folder, a subfolder of the Profiles folder.
        /// </summary>
        public static FilePath GetCachePath(INiceLogger logger)
        {
            return PathDirectory.GetFolderPath(KnownFolder.Profiles, CACHE_FOLDER_NAME);
        }
    }
}
