/*
 * Wraps one task module with its schedule, keeping for each RunDefinition the time and count of
 * its last run. Run and OutdatedRun update these under one lock, and SaveTaskRun writes them to an
 * XML file per module. The constructor reads that file back through LoadTaskRun, so after a
 * restart RunOutdatedTasks can compare the saved last runs with the schedule. It then replays
 * missed runs, either only the latest per definition or each one in turn. Stop unloads the module
 * and removes the task from the Scheduler.
 */
using Kiwi.Client.Configuration.Types;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Settings;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LogType = Kiwi.Client.Configuration.Types.Log.LogCriteria.Type;
using TaskSettings = Kiwi.Client.Configuration.Types.Settings.TaskSettings;

namespace Kiwi.Client.ClientTasks
{
    public class ClientTask
    {
        private ILogger Logger { get; set; }

        private IClientTaskModule TaskModule { get; set; }

        private TaskModuleSettings Settings { get; set; }

        /// <summary>
        /// The constructor replaces entries that have a negative Duration, and those same instances
        /// become the LastRun keys, so Run only accepts definitions found in LastRun.
        /// </summary>
        public List<RunDefinition> TimeTable { get; set; }

        public string ModuleName => TaskModule.ModuleId;

        public string ModuleType => TaskModule.ModuleType;

        /// <summary>
        /// Times and Counts of last runs by <see cref="RunDefinition"/>.
        /// </summary>
        private Dictionary<RunDefinition, Tuple<DateTime?, long>> LastRun { get; set; }

        /// <summary>
        /// Passed to the module as an array on every execution when non-empty; otherwise the module
        /// runs without extra arguments.
        /// </summary>
        public List<object> ExecutionArgs { get; set; }

        /// <summary>
        /// Serializes Run and OutdatedRun, so LastRun, RunsCount and the saved file are updated by
        /// one run at a time.
        /// </summary>
        private object _taskrunLock;

        /// <summary>
        /// Falls back to DoNothing when no settings are present, which makes RunOutdatedTasks do
        /// nothing.
        /// </summary>
        public TaskSettings.OutDatedRunCall OutdatedRunType => Settings?.OutdatedRun ?? TaskSettings.OutDatedRunCall.DoNothing;

        /// <summary>
        /// Counts runs made since construction; it starts at zero, is not restored from the saved
        /// file, and is compared with the total runs limit.
        /// </summary>
        public long RunsCount { get; private set; }

        /// <summary>
        /// Marks definitions whose last run was restored from the saved file, so each saved record
        /// binds to a different definition; OutdatedRun removes the mark once that run is replayed.
        /// </summary>
        private readonly Dictionary<RunDefinition, bool> loaded = new Dictionary<RunDefinition, bool>();

        private long? totalRunsLimit;

        public ClientTask(IClientTaskModule taskModule, TaskModuleSettings settings)
        {
            _taskrunLock = new object();
            TaskModule = taskModule;
            Settings = settings;
            Logger = settings.Logger;
            ExecutionArgs = new List<object>();
            RunsCount = 0;
            totalRunsLimit = settings.TotalRunsLimit;

            TimeTable = Settings.TimeTable;

            // A negative duration is rebuilt with its start moved seven days earlier and its
            // duration lengthened by seven days, so minus one hour becomes six days and
            // twenty-three hours; Start must have a value here.
            for (int i = 0; i < Settings.TimeTable.Count; i++)
            {
                if (TimeTable[i].Duration.HasValue)
                {
                    if (TimeTable[i].Duration.Value.TotalSeconds < 0)
                    {
                        var repeat = new RepeatDefinition(TimeTable[i].RepeatSettings.Start.Value.Subtract(TimeSpan.FromDays(7)), TimeTable[i].RepeatSettings.End, TimeTable[i].RepeatSettings.Interval, TimeTable[i].RepeatSettings.RepeatCount);
                        TimeTable[i] = new RunDefinition(repeat, TimeTable[i].Duration.Value.Add(TimeSpan.FromDays(7)));
                    }
                }
            }

            // Every definition starts with no last run and a count of zero, and LoadTaskRun then
            // overwrites these from the file, so this must come before that call.
            LastRun = TimeTable.ToDictionary(k => k, v => new Tuple<DateTime?, long>(null, 0));

            LoadTaskRun();
        }

        /// <summary>
        /// Counts the run, records the current time and saves state before the module is
        /// initialized and executed, so the record is written even if execution throws.
        /// </summary>
        public void Run(RunDefinition timing)
        {
            lock (_taskrunLock)
            {
                if (TaskModule != null && timing != null)
                {
                    RunsCount++;
                    Logger.LogClientMsg(this, LogType.INFO, "Task spusten: " + TaskModule.ModuleType + " - " + TaskModule.ModuleId);

                    if (LastRun.ContainsKey(timing))
                    {
                        LastRun[timing] = new Tuple<DateTime?, long>(DateTime.Now, LastRun[timing].Item2 + 1);
                        SaveTaskRun();
                    }
                    else
                    {
                        Logger.LogClientMsg(this, LogType.ERROR, "Task: Nenalezen zaznam Timing v seznamu LastRun.");
                        throw new Exception("Task: chyba - tohle musi vzdy najit protoze je to z toho sestavene");
                    }

                    //inicializace tasku v pripade ze nebyla provedena
                    if (TaskModule.State == ModuleState.UNLOADED)
                    {
                        TaskModule.Init(Settings);
                    }

                    TimeSpan? duration = timing.Duration;
                    if (ExecutionArgs != null && ExecutionArgs.Count > 0)
                    {
                        TaskModule.Execute(duration, ExecutionArgs.ToArray());
                    }
                    else
                    {
                        TaskModule.Execute(duration);
                    }
                }
            }
        }

        /// <summary>
        /// Replays a missed run as if it started at outdatedRunTime: that past time is recorded as
        /// the last run, and the module gets only what remains of the duration window.
        /// </summary>
        private void OutdatedRun(RunDefinition timing, DateTime outdatedRunTime)
        {
            lock (_taskrunLock)
            {
                if (TaskModule != null && timing != null)
                {
                    RunsCount++;
                    Logger.LogClientMsg(this, LogType.INFO, "Task zpetne spusten: " + TaskModule.ModuleType + " - " + TaskModule.ModuleId);

                    if (LastRun.ContainsKey(timing))
                    {
                        LastRun[timing] = new Tuple<DateTime?, long>(outdatedRunTime, LastRun[timing].Item2 + 1);
                        // Dropping the mark makes later passes treat this definition as a normal
                        // missed run instead of a restored run still in progress, so it is not
                        // replayed again at the same time.
                        loaded.Remove(timing);
                        SaveTaskRun();
                    }
                    else
                    {
                        Logger.LogClientMsg(this, LogType.ERROR, "Task: Nenalezen zaznam Timing v seznamu LastRun.");
                        throw new Exception("Task: chyba - tohle musi vzdy najit protoze je to z toho sestavene");
                    }

                    //inicializace tasku v pripade ze nebyla provedena
                    if (TaskModule.State == ModuleState.UNLOADED)
                    {
                        TaskModule.Init(Settings);
                    }

                    //vypocteni o kolik ma byt zkracena doba behu v pripade pretoceni
                    TimeSpan? duration = timing.Duration;
                    // The duration shrinks by the time already elapsed: one hour with a start
                    // twenty minutes ago leaves 40 minutes, and a window that ended already gives
                    // zero. Without a duration, null passes through.
                    if (timing.Duration.HasValue)
                    {
                        if (outdatedRunTime + timing.Duration.Value >= DateTime.Now)
                        {
                            duration = timing.Duration.Value - (DateTime.Now - outdatedRunTime);
                        }
                        else
                        {
                            duration = TimeSpan.FromSeconds(0);
                        }
                    }

                    if (ExecutionArgs != null && ExecutionArgs.Count > 0)
                    {
                        TaskModule.ExecuteOutdated(duration, ExecutionArgs.ToArray());
                    }
                    else
                    {
                        TaskModule.ExecuteOutdated(duration);
                    }
                }
            }
        }

        /// <summary>
        /// Finds a past time each definition should have run at and replays it with OutdatedRun.
        /// </summary>
        public void RunOutdatedTasks()
        {
            if (OutdatedRunType != TaskSettings.OutDatedRunCall.DoNothing)
            {
                // Maps each definition to itself and its missed run time, or null when nothing is
                // due; this pass only reads state.
                var actualQueue = LastRun
                    .Select(times => {
                        var timing = times.Key;
                        var lastRun = times.Value.Item1;
                        var runsCount = times.Value.Item2;
                        DateTime? outdated = null;
                        // a saved run still in progress is run once more, with what is left of it
                        bool wholeMissing = timing.Duration != null
                                            && loaded.ContainsKey(timing)
                                            && lastRun != null
                                            && lastRun <= DateTime.Now
                                            && lastRun.Value + timing.Duration.Value >= DateTime.Now;

                        // Limits are ignored for a restored run still in progress; otherwise a
                        // definition is skipped once the overall total or its own RepeatCount is
                        // reached, using the restored count.
                        bool limitReached = !wholeMissing
                            && ((totalRunsLimit != null && RunsCount >= totalRunsLimit.Value)
                            || (timing.RepeatSettings.RepeatCount != null && runsCount >= timing.RepeatSettings.RepeatCount));

                        if (!limitReached)
                        {
                            // The next run is counted from the recorded last run, or, for a
                            // definition never run whose start has passed, from one interval
                            // before Start. With Start 08:00, Interval 1h, never run and now
                            // 10:30, this gives 07:00, so 08:00 is due.
                            DateTime? lastPlanedRun = null;
                            if (lastRun == null && (timing.RepeatSettings.Start == null || timing.RepeatSettings.Start < DateTime.Now))
                            {
                                lastPlanedRun = timing.RepeatSettings.Start != null ? timing.RepeatSettings.Start - timing.RepeatSettings.Interval : null;
                            }
                            if (lastRun != null)
                            {
                                lastPlanedRun = lastRun;
                            }

                            // A restored run still in progress is replayed at its recorded start,
                            // so OutdatedRun passes on only the remainder of its duration.
                            if (wholeMissing)
                            {
                                if (lastPlanedRun != null)
                                {
                                    outdated = lastPlanedRun;
                                }
                            }
                            else
                            {
                                // A repeating definition is due when the run after lastPlanedRun
                                // is not later than now and not past End; one such run is taken
                                // per pass.
                                if (lastPlanedRun != null && timing.RepeatSettings.Interval != null)
                                {
                                    DateTime potentialNextRun = lastPlanedRun.Value.Add(timing.RepeatSettings.Interval.Value);
                                    bool afterEnd = timing.RepeatSettings.End != null && potentialNextRun > timing.RepeatSettings.End;
                                    if (!afterEnd && potentialNextRun <= DateTime.Now)
                                    {
                                        outdated = potentialNextRun;
                                    }
                                }
                                else if (lastRun == null && timing.RepeatSettings.Interval == null && timing.RepeatSettings.Start != null
                                         && timing.RepeatSettings.Start <= DateTime.Now)
                                {
                                    // a one-off run whose start passed before it ran
                                    outdated = timing.RepeatSettings.Start;
                                }
                            }
                        }

                        // With OnlyLast, the found time jumps to the latest planned run, so runs
                        // in between are skipped: in the 08:00 example it becomes 10:00.
                        if (outdated != null && OutdatedRunType == TaskSettings.OutDatedRunCall.OnlyLast)
                        {
                            outdated = LatestPlannedRun(outdated.Value, timing.RepeatSettings);
                        }

                        return new Tuple<RunDefinition, DateTime?>(timing, outdated);
                    })
                    .ToList();

                // OnlyLast replays at most one run per definition. List replays the first due run,
                // then recurses so the queue is rebuilt from the updated LastRun, until nothing is
                // due.
                switch (OutdatedRunType)
                {
                    case TaskSettings.OutDatedRunCall.OnlyLast:
                        var lessThenNow = actualQueue.Where(o => o.Item2 != null).ToList();

                        for (int i = 0; i < lessThenNow.Count; i++)
                        {
                            OutdatedRun(lessThenNow[i].Item1, lessThenNow[i].Item2.Value);
                        }
                        break;

                    case TaskSettings.OutDatedRunCall.List:
                        var only = actualQueue.FirstOrDefault(times => times.Item2 != null);
                        if (only != null)
                        {
                            OutdatedRun(only.Item1, only.Item2.Value);
                            RunOutdatedTasks();
                        }
                        break;

                    default:
                        Logger.LogClientMsg(this, LogType.ERROR, "RunOutdatedTasks: Neznamy typ OutDatedRunCall: " + OutdatedRunType + ".");
                        break;
                }
            }
        }

        /// <summary>
        /// The latest of the runs planned from <paramref name="first"/> every Interval until now (and End),
        /// no later than the RepeatCount-th run from Start.
        /// </summary>
        private static DateTime LatestPlannedRun(DateTime first, RepeatDefinition repeat)
        {
            // The bound is the earlier of now and End, lowered to the last run RepeatCount allows,
            // Start plus Interval times (RepeatCount minus one).
            var until = repeat.End != null && repeat.End < DateTime.Now ? repeat.End.Value : DateTime.Now;
            if (repeat.Start != null && repeat.Interval != null && repeat.RepeatCount != null
                && repeat.Start.Value.AddTicks(repeat.Interval.Value.Ticks * (repeat.RepeatCount.Value - 1)) < until)
            {
                until = repeat.Start.Value.AddTicks(repeat.Interval.Value.Ticks * (repeat.RepeatCount.Value - 1));
            }
            // Without a positive interval, or when the bound is not after first, first is returned
            // unchanged.
            if (repeat.Interval == null || repeat.Interval.Value.Ticks <= 0 || until <= first)
            {
                return first;
            }
            // Rounds down to whole intervals after first: 08:00, 1h and now 10:30 give 10:00. With
            // RepeatCount 2 and Start 08:00 the bound is 09:00, giving 09:00.
            return first.AddTicks((until - first).Ticks / repeat.Interval.Value.Ticks * repeat.Interval.Value.Ticks);
        }

        public bool OutdatedExecutionCondition(params object[] args)
        {
            return TaskModule.OutdatedExecutionCondition(args);
        }

        /// <summary>
        /// Stops and unload task. Remove it from Scheduler(if exists).
        /// </summary>
        public void Stop()
        {
            TaskModule.Unload();

            Scheduler.Instance.RemoveTask(this);
        }

        //////////////////////////////////////////////////////////////
        // Automatic runs must continue where it stopped.           //
        //////////////////////////////////////////////////////////////

        private void SaveTaskRun()
        {
            // Writes an XML file named after the module, without invalid file-name characters,
            // into a Tasks folder under the base directory. The folder is created if missing and
            // the file is overwritten. Failures are logged and not thrown, so a run continues when
            // saving fails.
            try
            {
                var tasksDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks");

                if (!Directory.Exists(tasksDir))
                {
                    Directory.CreateDirectory(tasksDir);
                }

                string fileName = ModuleName + ".txt";

                string cleanFileName = CleanFileName(fileName);

                string path = Path.Combine(tasksDir, cleanFileName);

                XDocument xdoc = new XDocument(new XDeclaration("1.0", "utf-8", ""),
                            new XElement("Task",
                                    new XAttribute("Type", ModuleType),
                                                new XAttribute("Name", ModuleName)));

                var root = xdoc.Element("Task");

                foreach (var timing in LastRun.Keys)
                {
                    var lastRun = LastRun[timing].Item1;
                    var count = LastRun[timing].Item2;

                    // Dates use the invariant "G" format and nulls become empty text, which
                    // LoadTaskRun reads back the same way; the interval is written in seconds and
                    // the duration in milliseconds.
                    var tag = new XElement("Timing",
                                    new XElement("StartTime",
                                        timing.RepeatSettings.Start.HasValue ? timing.RepeatSettings.Start.Value.ToString("G", CultureInfo.InvariantCulture) : ""),
                                new XElement("EndTime",
                                    timing.RepeatSettings.End.HasValue ? timing.RepeatSettings.End.Value.ToString("G", CultureInfo.InvariantCulture) : ""),
                                new XElement("Interval",
                                    timing.RepeatSettings.Interval.HasValue ? timing.RepeatSettings.Interval.Value.TotalSeconds.ToString() : ""),
                                new XElement("RepeatCount",
                                    timing.RepeatSettings.RepeatCount.HasValue ? timing.RepeatSettings.RepeatCount.Value.ToString() : ""),
                                new XElement("Duration",
                                    timing.Duration.HasValue ? timing.Duration.Value.TotalMilliseconds.ToString() : ""),
                                new XElement("LastRun", lastRun != null ? lastRun.Value.ToString("G", CultureInfo.InvariantCulture) : ""),
                                new XElement("RunsCount", count.ToString()));

                    root.Add(tag);
                }

                File.WriteAllText(path, xdoc.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogClientMsg(this, LogType.ERROR, ex, "Chyba pri ukladani posledniho stavu tasku pro nacteni po vypnuti/zapnuti.");
            }
        }

        /// <summary>
        /// Applies saved records only when the Type and Name attributes match this module. A
        /// missing file leaves the defaults, and a parse error is logged, keeping the records
        /// applied before it.
        /// </summary>
        private void LoadTaskRun()
        {
            try
            {
                var tasksDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks");

                string fileName = ModuleName + ".txt";

                string cleanFileName = CleanFileName(fileName);

                string path = Path.Combine(tasksDir, cleanFileName);

                if (File.Exists(path))
                {
                    XDocument xdoc = XDocument.Parse(File.ReadAllText(path));
                    string type = xdoc.Element("Task").Attribute("Type").Value;
                    string name = xdoc.Element("Task").Attribute("Name").Value;

                    if (type == ModuleType && name == ModuleName)
                    {
                        foreach (XElement el in xdoc.Element("Task").Elements("Timing").ToList())
                        {
                            DateTime? startTime = string.IsNullOrEmpty(el.Element("StartTime").Value) ? (DateTime?)null : DateTime.ParseExact(el.Element("StartTime").Value, "G", CultureInfo.InvariantCulture);
                            DateTime? endTime = string.IsNullOrEmpty(el.Element("EndTime").Value) ? (DateTime?)null : DateTime.ParseExact(el.Element("EndTime").Value, "G", CultureInfo.InvariantCulture);
                            TimeSpan? interval = string.IsNullOrEmpty(el.Element("Interval").Value) ? (TimeSpan?)null : TimeSpan.FromSeconds(int.Parse(el.Element("Interval").Value));
                            long? repeatCount = string.IsNullOrEmpty(el.Element("RepeatCount").Value) ? (long?)null : long.Parse(el.Element("RepeatCount").Value);
                            TimeSpan? duration = string.IsNullOrEmpty(el.Element("Duration").Value) ? (TimeSpan?)null : TimeSpan.FromMilliseconds(long.Parse(el.Element("Duration").Value));
                            var lastRun = string.IsNullOrEmpty(el.Element("LastRun").Value) ? (DateTime?)null : DateTime.ParseExact(el.Element("LastRun").Value, "G", CultureInfo.InvariantCulture);
                            long runsCount = !string.IsNullOrEmpty(el.Element("RunsCount").Value) ? long.Parse(el.Element("RunsCount").Value) : 0;

                            // A record matches a definition with equal End, Interval, RepeatCount
                            // and Duration whose Start equals the saved start or lies one or two
                            // days after it; a null saved start matches only a null Start.
                            var possible = LastRun.Keys
                                .Where(k => k.RepeatSettings.Start == startTime || k.RepeatSettings.Start == startTime?.AddDays(1) || k.RepeatSettings.Start == startTime?.AddDays(2))
                                .Where(k => k.RepeatSettings.End == endTime)
                                .Where(k => k.RepeatSettings.Interval == interval)
                                .Where(k => k.RepeatSettings.RepeatCount == repeatCount)
                                .Where(k => k.Duration == duration)
                                .ToList();

                            if (possible.Count > 0)
                            {
                                int p = 0;
                                // Skips candidates already bound to an earlier record, so
                                // identical definitions take saved records in file order; when
                                // none is free the record is dropped.
                                for (; p < possible.Count && (loaded.ContainsKey(possible[p]) && loaded[possible[p]]); p++) ;
                                var related = p < possible.Count ? possible[p] : null;

                                if (related != null)
                                {
                                    if (!loaded.ContainsKey(related) || !loaded[related])
                                    {
                                        //pokud neexistuje zaznam v tabulce puvodnich casu spusteni tak ho vytvori
                                        if (!LastRun.ContainsKey(related))
                                        {
                                            LastRun.Add(related, new Tuple<DateTime?, long>(lastRun, runsCount));
                                        }
                                        else
                                        {
                                            LastRun[related] = new Tuple<DateTime?, long>(lastRun, runsCount);
                                        }
                                        if (!loaded.ContainsKey(related))
                                        {
                                            loaded.Add(related, true);
                                        }
                                        else
                                        {
                                            loaded[related] = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.LogClientMsg(this, LogType.ERROR, "Pri pokusu o nacteni hodnot naposledy spustenych tasku se nepodarilo rozeznat typ, name.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogClientMsg(this, LogType.ERROR, ex, "Chyba pri nacitani posledniho stavu tasku po vypnuti/zapnuti.");
            }
        }

        /// <summary>
        /// Removes every character not allowed in a file name, so "a/b.txt" becomes "ab.txt".
        /// </summary>
        private string CleanFileName(string fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }
    }
}
