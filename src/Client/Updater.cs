/*
 * Runs update checks on a Quartz schedule and hands each run's results to subscribers.
 * StartChecking rebuilds the schedule from UpdaterSettings on a background task, and the scheduled
 * UpdaterTask receives the shared subject through its job data and pushes result lists into it.
 * StopChecking unschedules by the trigger key stored during StartChecking. WaitForFinished blocks
 * until the next result list appears, but only while UpdaterManager reports an update in progress.
 */
namespace Kiwi.Client.Client
{
    using Kiwi.Client.Common.Interfaces;
    using Kiwi.Client.Configuration.Types.Settings;
    using Kiwi.Client.Types;
    using Quartz;
    using Quartz.Impl;
    using System;
    using System.Collections.Specialized;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    public class Updater
    {
        /// <summary>
        /// This one subject is placed in every job's data map, so each run of the job publishes
        /// into it; UpdateFinishedObs hands out this same subject.
        /// </summary>
        private Subject<System.Collections.Generic.List<UpdaterTaskResultItem>> UpdateFinishedSubj;
        private IScheduler _Scheduler;
        private JobKey jobKey;
        private TriggerKey triggerKey;
        public string Id { get; private set; }
        public System.IObservable<System.Collections.Generic.List<UpdaterTaskResultItem>> UpdateFinishedObs()
        {
            return UpdateFinishedSubj;
        }
        public bool AnyUpdatesRunning { get { return UpdaterManager.Instance.UpdateRunning; } }
        private IScheduler Sched
        {
            // The first access builds the scheduler with a two-thread pool and starts it; later
            // accesses reuse the stored instance.
            get
            {
                if (_Scheduler == null)
                {
                    NameValueCollection props = new NameValueCollection();
                    props["quartz.scheduler.instanceName"] = "UpdaterSchedService";
                    props["quartz.threadPool.type"] = "Quartz.Simpl.SimpleThreadPool, Quartz";
                    props["quartz.threadPool.threadCount"] = "2";
                    ISchedulerFactory sf = new StdSchedulerFactory(props);
                    this._Scheduler = sf.GetScheduler();
                    this._Scheduler.Start();

                }
                return this._Scheduler;
            }
        }
        public Updater()
        {
            this.Id = string.Empty;
            UpdateFinishedSubj = new Subject<System.Collections.Generic.List<UpdaterTaskResultItem>>();
        }
        public Task StartChecking(UpdaterSettings settings)
        {
            return Task.Factory.StartNew(() =>
            {
                // With null settings nothing happens, and any earlier schedule stays in place.
                if (this.Sched != null && settings != null)
                {
                    // Clearing happens before the Timing check, so settings with no Timing or a
                    // RepeatCount of 0 or less leave nothing scheduled at all.
                    this.Sched.Clear(); // Remove all existing jobs
                    this.Id = settings.Id;
                    // Both keys derive from settings.Id, and StopChecking later finds the trigger
                    // through triggerKey.
                    this.jobKey = new JobKey("Updater_" + this.Id + "_job", "UpdaterTask_group");
                    this.triggerKey = new TriggerKey("Updater_" + this.Id + "_trigger", "UpdaterTask_group");
                    // A missing RepeatCount means repeat forever; a count of zero or less
                    // schedules no job.
                    if (settings.Timing != null && (!settings.Timing.RepeatCount.HasValue || settings.Timing.RepeatCount.Value > 0))
                    {
                        IJobDetail job = JobBuilder.Create().OfType(typeof(UpdaterTask)).WithIdentity(this.jobKey).Build();
                        // The key must match the one UpdaterTask reads from the job data.
                        job.JobDataMap.Add("UpdateFinishedSubj", this.UpdateFinishedSubj);
                        IScheduleBuilder sb = SimpleScheduleBuilder.Create();
                        if (settings.Timing.Interval.HasValue)
                        {
                            sb = ((SimpleScheduleBuilder)sb).WithInterval(settings.Timing.Interval.Value);
                            if (settings.Timing.RepeatCount.HasValue)
                            {
                                // Quartz counts repeats after the first firing, so RepeatCount 3
                                // becomes WithRepeatCount(2), giving three runs in total.
                                sb = ((SimpleScheduleBuilder)sb).WithRepeatCount((int)settings.Timing.RepeatCount.Value - 1); //As first event is fired when scheduled
                            }
                            else
                            {
                                sb = ((SimpleScheduleBuilder)sb).WithRepeatCount(-1); //forever
                            }
                        }
                        else
                        {
                            // Without an interval, the job fires exactly once.
                            sb = ((SimpleScheduleBuilder)sb).WithInterval(new System.TimeSpan(0));
                            sb = ((SimpleScheduleBuilder)sb).WithRepeatCount(0);
                        }


                        TriggerBuilder tb = TriggerBuilder.Create().WithIdentity(this.triggerKey).WithSchedule(sb);
                        // When no Start is given, the trigger starts at the moment it is built.
                        if (settings.Timing.Start.HasValue)
                        {
                            System.DateTime dateTime = settings.Timing.Start.Value;
                            // The time is rebuilt from its hour-to-year parts, so any sub-second
                            // part of Start is dropped.
                            DateTimeOffset fireTime = DateBuilder.DateOf(dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Day, dateTime.Month, dateTime.Year);
                            tb = tb.StartAt(fireTime);
                        }
                        if (settings.Timing.End.HasValue)
                        {
                            System.DateTime dateTime = settings.Timing.End.Value;
                            DateTimeOffset fireTime = DateBuilder.DateOf(dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Day, dateTime.Month, dateTime.Year);
                            tb = tb.EndAt(fireTime);
                        }
                        ITrigger trigger = tb.Build();
                        this.Sched.ScheduleJob(job, trigger);
                    }
                }
            });
        }

        public void StopChecking()
        {
            // Before the first StartChecking with non-null settings, triggerKey is null, and this
            // call does nothing.
            if (this.Sched != null && this.triggerKey != null && !string.IsNullOrEmpty(this.triggerKey.Name))
            {
                this.Sched.UnscheduleJob(triggerKey);
            }
        }

        public void WaitForFinished()
        {
            if (this.AnyUpdatesRunning == true)
            {
                Subject<System.Reactive.Unit> waitSubj = new Subject<System.Reactive.Unit>();
                // The subscription is made before the second AnyUpdatesRunning check, so a result
                // published between the two checks is still caught.
                var subscr = this.UpdateFinishedObs()
                        .Subscribe((_) =>
                {
                    // Any published result list, from whichever run, ends the wait.
                    waitSubj.OnCompleted();
                });

                // If the update finished in the meantime, the method skips blocking.
                if (this.AnyUpdatesRunning == true)
                {
                    try
                    {
                        // DefaultIfEmpty makes Wait return once the subject completes without
                        // elements, instead of throwing for an empty sequence.
                        waitSubj.DefaultIfEmpty().Wait();
                    }
                    catch (Exception ex)
                    {
                        LoggerManager.Instance.Logger?.Error(this, ex);
                    }
                }
                // The subscription is released after the wait ends or an error is logged.
                subscr.Dispose();
            }
        }
    }
}
