/*
 * Startup does nothing and succeeds; Shutdown disposes the shared ClientTasks Scheduler singleton.
 */
using Kiwi.Client.ClientTasks;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class SchedulerJob : IStartupJob
    {
        public bool Startup() => true;

        public void Shutdown()
        {
            Scheduler.Instance.Dispose();
        }
    }
}
