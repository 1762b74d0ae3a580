/*
 * Starts a fixed list of jobs in array order and shuts down only those that started, in reverse
 * order. Each job that succeeds is put at the front of a shutdown list. The first failure logs a
 * critical message and stops the run, so the failed job and all jobs after it are never started or
 * shut down.
 */
using System.Collections.Generic;
using Kiwi.Client.Client;
using static Kiwi.Client.Configuration.Types.Log.LogCriteria;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class StartupJobsRunner : IStartupJob
    {
        private readonly List<IStartupJob> _shutdownJobs = new List<IStartupJob>();
        internal IStartupJob[] Jobs { get; }

        public StartupJobsRunner(params IStartupJob[] jobs)
        {
            Jobs = jobs;
        }

        public bool Startup()
        {
            return RunStartupJobs();
        }

        public void Shutdown()
        {
            RunShutdownJobs();
        }

        private bool RunStartupJobs()
        {
            foreach (var job in Jobs)
            {
                Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.StartupShutdownAction , "Spoustim startup job: " + job.GetType().Name);

                if (!job.Startup())
                {
                    Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.Critical,
                        "Startup job '" + job.GetType().Name + "' selhal. Aplikace se nespusti.");

                    // Jobs started before the failure remain in the shutdown list and are stopped
                    // by a later Shutdown.
                    return false;
                }

                // Inserting at index 0 reverses the order: starting A, B, C leaves the list as C,
                // B, A.
                _shutdownJobs.Insert(0, job);
            }

            return true;
        }

        private void RunShutdownJobs()
        {
            // Walks the list built during startup, so a Shutdown before Startup does nothing.
            foreach (var job in _shutdownJobs)
            {
                Client.LoggerManager.Instance.Logger?.LogClientMsg(this, Type.StartupShutdownAction, "Spoustim shutdown job: " + job.GetType().Name);
                job.Shutdown();
            }
        }
    }
}
