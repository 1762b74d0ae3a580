/*
 * Quartz job that reads the ClientTask and RunDefinition from its job data map and runs them,
 * doing nothing without a "Task" entry.
 */
using Kiwi.Client.Configuration.Types;
using Quartz;

namespace Kiwi.Client.ClientTasks
{
    public class QuartzTask : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            if (context.JobDetail.JobDataMap.ContainsKey("Task"))
            {
                var task = (ClientTask) context.JobDetail.JobDataMap["Task"];

                var timing = (RunDefinition) context.JobDetail.JobDataMap["RunDefinition"];

                task.Run(timing);
            }
        }
    }
}
