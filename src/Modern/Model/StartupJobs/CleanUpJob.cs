using System.Diagnostics;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class CleanUpJob : IStartupJob
    {
        public bool Startup()
        {
            // nothing to do
            return true;
        }

        public void Shutdown()
        {
            // Just to make sure - Kill all children if running, cause there can be left a lost cef processes. However,
            // processor is too busy, so we kill it as fast as possible :)
            var process = Process.GetCurrentProcess();
            process.KillChildren(LoggerManager.Instance.Logger);
            process.Kill();
        }
    }
}
