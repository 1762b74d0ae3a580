using System;
using System.IO;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration.Enums.Paths;

namespace Kiwi.Client.Configuration.Confman
{
    /// <summary>
    /// Where each known folder and file of the client lies. Every folder is built from one
    /// setting, the data root: the environment variable KIWI_DATA_ROOT where it is set, else
    /// C:\kiwi-platform.
    /// </summary>
    public static class PathDirectory
    {
        public const string DATA_ROOT_VARIABLE = "KIWI_DATA_ROOT";

        public static string DataRoot { get; set; } = Environment.GetEnvironmentVariable(DATA_ROOT_VARIABLE) ?? @"C:\kiwi-platform";

        public static FilePath GetFolderPath(KnownFolder folder)
        {
            switch (folder)
            {
                case KnownFolder.DataDirectory:
                    return DataRoot;
                case KnownFolder.ClientDataErrorPages:
                    return Path.Combine(DataRoot, "ClientData", "ErrorPages");
                case KnownFolder.ClientLogDirectory:
                    return Path.Combine(DataRoot, "Logs");
                case KnownFolder.Content:
                case KnownFolder.ApplicationLocal: // the subtitles and components that SolveSubtitles reads under Content
                    return Path.Combine(DataRoot, "Content");
                case KnownFolder.ClientTemp:
                    return Path.Combine(DataRoot, "Temp");
                case KnownFolder.CrashDumpDirectory:
                    return Path.Combine(DataRoot, "CrashDumps");
                default:
                    return Path.Combine(DataRoot, folder.ToString());
            }
        }

        public static FilePath GetFolderPath(KnownFolder folder, string subPath)
        {
            return Path.Combine(GetFolderPath(folder), subPath);
        }

        /// <summary>
        /// The files that ship with the program, in its own folder.
        /// </summary>
        public static FilePath GetFilePath(KnownFile file)
        {
            switch (file)
            {
                case KnownFile.UserScriptAnalyticsModern:
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "analytics.js");
                default:
                    throw new ArgumentOutOfRangeException(nameof(file), file, null);
            }
        }
    }
}
