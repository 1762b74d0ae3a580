/*
 * Runs ClickOnce update checks on a Quartz schedule built from settings, and reports each finished
 * update as a bool through one shared subject. StartChecking replaces any scheduled work with a
 * single job and trigger. Each firing creates an UpdaterClickOnceTask, which runs UpdaterManager's
 * update, waits for its result and pushes it into the subject taken from the job's data map.
 * WaitForFinished subscribes to that subject to block a caller until a running update reports, and
 * StopChecking removes the trigger and shuts the scheduler down.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security;
using System.Threading.Tasks;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Controllers.Modern;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Controller;
using Kiwi.Client.Modules.Tasks.Tasks;

namespace Kiwi.Client.Client
{
	public class UpdaterClickOnceTask : Quartz.IJob
	{
		/// <summary>
		/// Quartz creates this type anew for each firing, so the subject arrives through the job
		/// data map instead of a field. Reading Result blocks this scheduler thread until the
		/// update task ends.
		/// </summary>
		public void Execute(Quartz.IJobExecutionContext context)
		{
			var task = UpdaterManager.Instance.ClickOnceUpdate();
			if(task != null)
			{
                var subj = (Subject<bool>)context.JobDetail.JobDataMap["UpdateFinishedSubj"];
                if(subj != null)
				{
                    subj.OnNext(task.Result);
				}
            }
        }
	}

	public class UpdaterClickOnce
	{
        /// <summary>
        /// The same instance serves every scheduled run and WaitForFinished, because StartChecking
        /// puts it into each job's data map.
        /// </summary>
        Subject<bool> UpdateFinishedSubj;

        public IObservable<bool> UpdateFinishedObs()
		{
            return UpdateFinishedSubj;
        }

		public UpdaterClickOnce()
		{
            UpdateFinishedSubj = new Subject<bool>();

        }

        public bool AnyUpdatesRunning{
			get{
				return UpdaterManager.Instance.ClickOnceUpdateRunning;
			}
		}

		Quartz.IScheduler _Scheduler;
		/// <summary>
		/// The scheduler is created and started with a two-thread pool on first access, then
		/// reused.
		/// </summary>
		Quartz.IScheduler Sched{
			get{
				if(_Scheduler == null)
				{
					Quartz.ISchedulerFactory schedFact = new Quartz.Impl.StdSchedulerFactory(
						new System.Collections.Specialized.NameValueCollection
						{
							{ "quartz.scheduler.instanceName", "ClickOnceUpdaterSchedService" },
							{ "quartz.threadPool.type", "Quartz.Simpl.SimpleThreadPool, Quartz" },
							{ "quartz.threadPool.threadCount", "2" }
						});
                    _Scheduler = schedFact.GetScheduler();
					_Scheduler.Start();
                }
                return this._Scheduler;
			}
		}

		Quartz.JobKey jobKey;
		Quartz.TriggerKey triggerKey;

		public Task StartChecking(Kiwi.Client.Configuration.Types.Settings.UpdaterClickOnceSettings settings){
			return Task.Factory.StartNew(()=>{

				if(Sched != null && settings != null)
				{
					// Clear removes all jobs and triggers, so calling StartChecking again replaces
					// the earlier schedule instead of adding a second job under the same keys.
					Sched.Clear();

					jobKey = new Quartz.JobKey("ClickOnceUpdater_job", "ClickOnceUpdaterTask_group");
					triggerKey = new Quartz.TriggerKey("ClickOnceUpdater_trigger", "ClickOnceUpdaterTask_group");

					if(settings.Timing != null)
					{
                        // A RepeatCount of zero or less schedules nothing.
                        if (settings.Timing.RepeatCount == null || (long)settings.Timing.RepeatCount > 0)
						{
							
							var job = Quartz.JobBuilder.Create().OfType(typeof(UpdaterClickOnceTask)).WithIdentity(jobKey).Build();
							job.JobDataMap.Add("UpdateFinishedSubj", UpdateFinishedSubj);

							Quartz.IScheduleBuilder scheduleBuilder = Quartz.SimpleScheduleBuilder.Create();

							if(settings.Timing.Interval != null)
							{
                                scheduleBuilder = ((Quartz.SimpleScheduleBuilder)scheduleBuilder).WithInterval((TimeSpan)settings.Timing.Interval);

								// Quartz counts repeats after the first firing, so a RepeatCount
								// of 3 becomes 2, giving three runs. A missing count becomes -1,
								// which makes the job repeat until the end time or until it is
								// stopped.
								if(settings.Timing.RepeatCount != null)
									scheduleBuilder = ((Quartz.SimpleScheduleBuilder)scheduleBuilder).WithRepeatCount((int)(long)settings.Timing.RepeatCount - 1);
								else
                                    scheduleBuilder = ((Quartz.SimpleScheduleBuilder)scheduleBuilder).WithRepeatCount(-1);
							}
							else
							{
								// Without an interval, the job fires exactly once.
								scheduleBuilder = ((Quartz.SimpleScheduleBuilder)scheduleBuilder).WithInterval(new TimeSpan(0));
								scheduleBuilder = ((Quartz.SimpleScheduleBuilder)scheduleBuilder).WithRepeatCount(0);
							}

                            var trigger = Quartz.TriggerBuilder.Create()
                                .WithIdentity(triggerKey)
                                .WithSchedule(scheduleBuilder);

							// DateOf rebuilds the time from its parts down to seconds, so any
							// fraction of a second is dropped.
							if (settings.Timing.Start != null)
								trigger = trigger.StartAt(Quartz.DateBuilder.DateOf(((DateTime)settings.Timing.Start).Hour, ((DateTime)settings.Timing.Start).Minute, ((DateTime)settings.Timing.Start).Second, ((DateTime)settings.Timing.Start).Day, ((DateTime)settings.Timing.Start).Month, ((DateTime)settings.Timing.Start).Year));

							if (settings.Timing.End != null)
								trigger = trigger.EndAt(Quartz.DateBuilder.DateOf(((DateTime)settings.Timing.End).Hour, ((DateTime)settings.Timing.End).Minute, ((DateTime)settings.Timing.End).Second, ((DateTime)settings.Timing.End).Day, ((DateTime)settings.Timing.End).Month, ((DateTime)settings.Timing.End).Year));

							var triggerBuilt = trigger.Build();

							Sched.ScheduleJob(job, triggerBuilt);
						}
						
					}
				}
			});
        }

		public void StopChecking()
		{
            if (Sched != null && triggerKey != null && !string.IsNullOrEmpty(triggerKey.Name))
				Sched.UnscheduleJob(triggerKey);

            // Passing true makes the shutdown wait for running jobs to finish before it returns.
            Sched?.Shutdown(true);
        }
		public void WaitForFinished()
		{
			if (AnyUpdatesRunning)
			{
                var subj = new Subject<Unit>();
				var disp = UpdateFinishedObs().Subscribe(_ => { subj.OnCompleted(); });

				// Running is checked again after subscribing, so an update that ended before the
				// subscription existed doesn't leave the wait blocked forever.
				if (AnyUpdatesRunning)
				{
					try
					{
						// Wait throws on an empty sequence. DefaultIfEmpty yields a default value
						// when the subject completes without items, so completion simply ends the
						// wait.
						subj.DefaultIfEmpty().Wait();
					}
					catch (Exception e)
					{
						LoggerManager.Instance.Logger?.Error(this, e);
					}
				}

				disp.Dispose();

			}
		}

    }
}
