/*
 * Snapshots the machine name, CLR version, OS version and command-line arguments once, at
 * construction, and keeps them read-only afterwards. If GetCommandLineArgs throws
 * NotSupportedException, CommandLineArgs stays null.
 */
using System;

namespace Kiwi.Client.Loggers.Sentry
{
    public class EnvironmentInfo
    {
        public string MachineName { get; private set; }
        public string Version { get; private set; }
        public string OsVersion { get; private set; }
        public string[] CommandLineArgs { get; private set; }

        public EnvironmentInfo()
        {
            MachineName = Environment.MachineName;
            Version = Environment.Version.ToString();
            OsVersion = Environment.OSVersion.ToString();
            try
            {
                CommandLineArgs = Environment.GetCommandLineArgs();
            }
            catch (NotSupportedException) {}
        }
    }
}
