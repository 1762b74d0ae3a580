using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Kiwi.Client.ClientTasks;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;

namespace Kiwi.Client.Client
{
    /// <summary>
    /// Holds the client tasks of the current complete settings.
    /// </summary>
    public class TaskManager
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static TaskManager _instance;

        public static TaskManager Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new TaskManager()); } }
        }

        public List<ClientTask> Tasks { get; } = new List<ClientTask>();

        private TaskManager()
        {
        }

        /// <summary>
        /// For each task settings: gets its task module and initialises it (ClientTask reads the
        /// module's saved runs under its id), runs its outdated runs and schedules its timetable.
        /// </summary>
        public void SetTasks(List<TaskModuleSettings> tasks)
        {
            foreach (var settings in tasks)
            {
                try
                {
                    var module = ModuleSupplier.Instance.GetModule<IClientTaskModule>(new TaskSettings(settings.Type, settings.Id));
                    if (module == null)
                    {
                        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, "Nenalezen task modul: " + settings.Type);
                        continue;
                    }

                    if (module.Init(settings) != InitResult.OK)
                    {
                        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, "Task modul se nepodarilo inicializovat: " + settings.Type);
                        continue;
                    }

                    var task = new ClientTask(module, settings);
                    lock (Tasks)
                        Tasks.Add(task);
                    task.RunOutdatedTasks();
                    Scheduler.Instance.AddTask(task);
                }
                catch (Exception e)
                {
                    LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.Error, e, "Chyba pri nastavovani tasku: " + settings.Type);
                }
            }
        }

        /// <summary>
        /// Stops every task: unloads its module and unschedules it.
        /// </summary>
        public Task UnloadTasks()
        {
            return Task.Run(() =>
            {
                List<ClientTask> tasks;
                lock (Tasks)
                {
                    tasks = new List<ClientTask>(Tasks);
                    Tasks.Clear();
                }
                tasks.ForEach(t => t.Stop());
            });
        }
    }
}
