using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Kiwi.Client.Configuration.Types;
using Quartz;
using Quartz.Impl;

namespace Kiwi.Client.ClientTasks
{
    /// <summary>
    /// Runs the client tasks on their timetables through Quartz: a QuartzTask job for each run
    /// definition of a task.
    /// </summary>
    public class Scheduler : IDisposable
    {
        private const string JOB_GROUP = "ClientTask_group";

        private static readonly object INSTANCE_LOCK = new object();
        private static Scheduler _instance;

        public static Scheduler Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new Scheduler()); } }
        }

        private readonly object _lock = new object();
        private readonly Dictionary<ClientTask, List<JobKey>> _jobs = new Dictionary<ClientTask, List<JobKey>>();
        private IScheduler _scheduler;
        private int _jobCounter;

        private Scheduler()
        {
        }

        private IScheduler Sched
        {
            get
            {
                if (_scheduler == null)
                {
                    var props = new NameValueCollection
                    {
                        ["quartz.scheduler.instanceName"] = "ClientTaskSchedService",
                        ["quartz.threadPool.type"] = "Quartz.Simpl.SimpleThreadPool, Quartz",
                        ["quartz.threadPool.threadCount"] = "2"
                    };
                    _scheduler = new StdSchedulerFactory(props).GetScheduler();
                    _scheduler.Start();
                }
                return _scheduler;
            }
        }

        /// <summary>
        /// Schedules each run definition of the task's timetable.
        /// </summary>
        public void AddTask(ClientTask task)
        {
            lock (_lock)
            {
                if (!_jobs.ContainsKey(task))
                    _jobs[task] = new List<JobKey>();

                foreach (var run in task.TimeTable)
                {
                    if (run?.RepeatSettings == null || (run.RepeatSettings.RepeatCount.HasValue && run.RepeatSettings.RepeatCount.Value <= 0))
                        continue;

                    var jobKey = new JobKey("ClientTask_" + task.ModuleName + "_" + (++_jobCounter), JOB_GROUP);
                    var job = JobBuilder.Create().OfType(typeof(QuartzTask)).WithIdentity(jobKey).Build();
                    job.JobDataMap.Add("Task", task);
                    job.JobDataMap.Add("RunDefinition", run);

                    Sched.ScheduleJob(job, CreateTrigger(run.RepeatSettings));
                    _jobs[task].Add(jobKey);
                }
            }
        }

        /// <summary>
        /// Unschedules every job of the task.
        /// </summary>
        public void RemoveTask(ClientTask task)
        {
            lock (_lock)
            {
                if (!_jobs.TryGetValue(task, out var keys))
                    return;

                _jobs.Remove(task);
                if (_scheduler != null)
                    _scheduler.DeleteJobs(keys);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _jobs.Clear();
                _scheduler?.Shutdown(false);
                _scheduler = null;
            }
        }

        /// <summary>
        /// A trigger from the timing, as Updater builds its own: every Interval, RepeatCount times
        /// in all (forever without it), once without an interval; from Start to End.
        /// </summary>
        private static ITrigger CreateTrigger(RepeatDefinition timing)
        {
            var sb = SimpleScheduleBuilder.Create();
            if (timing.Interval.HasValue)
            {
                sb = sb.WithInterval(timing.Interval.Value)
                    .WithRepeatCount(timing.RepeatCount.HasValue ? (int)timing.RepeatCount.Value - 1 : -1);
            }
            else
            {
                sb = sb.WithInterval(TimeSpan.Zero).WithRepeatCount(0);
            }
            // missed runs are RunOutdatedTasks' alone: a late trigger skips them
            sb = sb.WithMisfireHandlingInstructionNextWithRemainingCount();

            var tb = TriggerBuilder.Create().WithSchedule(sb);
            if (timing.Start.HasValue)
            {
                var start = timing.Start.Value;
                tb = tb.StartAt(DateBuilder.DateOf(start.Hour, start.Minute, start.Second, start.Day, start.Month, start.Year));
            }
            if (timing.End.HasValue)
            {
                var end = timing.End.Value;
                tb = tb.EndAt(DateBuilder.DateOf(end.Hour, end.Minute, end.Second, end.Day, end.Month, end.Year));
            }
            return tb.Build();
        }
    }
}
