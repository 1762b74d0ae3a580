/*
 * Quartz job that runs one full update cycle: it checks for updates, downloads them, and then
 * publishes one result item per checked definition into the subject stored in the job's data map.
 * Each step blocks the scheduler thread until its task completes.
 */
namespace Kiwi.Client.Client
{
    using System.Linq;
    using System.Collections.Generic;
    using System.Reactive.Subjects;
    using Quartz;
    using Kiwi.Client.Modules.Interfaces.Communicators.Types;
    using Kiwi.Client.Types;

    public class UpdaterTask : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            var checkTask = UpdaterManager.Instance.CheckForUpdates();
            if (checkTask != null)
            {
                // Reading checkTask.Result waits for the check to finish before any download
                // starts.
                var dTask = UpdaterManager.Instance.DownloadUpdates(checkTask.Result);
                if (dTask != null)
                {
                    Subject<List<UpdaterTaskResultItem>> subj = (Subject<List<UpdaterTaskResultItem>>)context.JobDetail.JobDataMap["UpdateFinishedSubj"];
                    // Nothing is published if the subject, the check result or the download result
                    // is null.
                    if (subj != null && checkTask.Result != null && dTask.Result != null)
                    {
                        subj.OnNext(checkTask.Result.Select((ModuleUpdateDefinition u) =>
                        {
                            // Each definition from the check is used as the key into the download
                            // result, pairing its module type and state with its download outcome.
                            return new UpdaterTaskResultItem(u.ModuleType, u.UpdateState, dTask.Result[u]);
                        }).ToList());
                    }
                }
            }

        }

    }
}
