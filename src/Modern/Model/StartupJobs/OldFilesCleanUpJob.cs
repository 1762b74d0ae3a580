/*
 * Starts background cleanup of old logs, crash dumps, temp folders and content as soon as Startup
 * runs. Each cleanup runs as its own cancellable task. Startup may run only once, and a second
 * call throws. Shutdown first gives the client temp folder a time-limited extra pass. It then
 * cancels each task in list order, waits for it and disposes its token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class OldFilesCleanUpJob : IStartupJob
    {
        /// <summary>
        /// These are age limits in months, passed to DeleteOlderThanAsync and judged by file
        /// creation time: six months for client logs and one month for crash dumps.
        /// </summary>
        private const int LOG_RETAIN_MONTHS = 6;
        private const int DUMP_RETAIN_MONTHS = 1;
        private List<CancellableTask> _tasks;

        public bool Startup()
        {
            // _tasks is set only by the first Startup, so it doubles as the "already started"
            // flag.
            if (_tasks != null)
            {
                throw new Exception("Cannot activate twice!");
            }

            // Each CancellableTask constructor calls its delegate immediately, so all six cleanups
            // start here. Startup does not wait for them. The content folder is trimmed by
            // GlobalSettings' percent and month values instead of a fixed age.
            _tasks = new List<CancellableTask>
                     {
                             new CancellableTask(token =>
                                                 OldFilesHelper.DeleteOlderThanAsync(Configuration.Confman.PathDirectory.GetFolderPath(Configuration.Enums.Paths.KnownFolder.ClientLogDirectory), LOG_RETAIN_MONTHS,
                                                                                     OldFilesHelper.Strategy.CreationTime, token)),
                             new CancellableTask(token =>
                                                 OldFilesHelper.DeleteOlderThanAsync(Configuration.Confman.PathDirectory.GetFolderPath(Configuration.Enums.Paths.KnownFolder.CrashDumpDirectory), DUMP_RETAIN_MONTHS,
                                                                                     OldFilesHelper.Strategy.CreationTime, token)),
                             new CancellableTask(token =>
                                                 OldFilesHelper.CleanupFolderAsync(Configuration.Confman.PathDirectory.GetFolderPath(Configuration.Enums.Paths.KnownFolder.CrashDumpDirectory), "*.tmp", token)),
                             new CancellableTask(token => CleanTemp(token)),
                             new CancellableTask(token =>
                                                 OldFilesHelper.DeleteOldUnlessEnoughSpaceAsync(Configuration.Confman.PathDirectory.GetFolderPath(Configuration.Enums.Paths.KnownFolder.ContentDirectory),
                                                                                                GlobalSettings.Instance.DeleteOldContentInPercent, GlobalSettings.Instance.DeleteOldContentInMonths, token)),
                             new CancellableTask(token => OldFilesHelper.DeleteContentAsync(PPTVIEW_TEMPS, token)),
                     };

            return true;
        }

        /// <summary>
        /// Pairs a started task with the token source handed to it, so that Shutdown can cancel and
        /// then wait for that exact task.
        /// </summary>
        internal class CancellableTask
        {
            internal Task Task { get; }

            internal CancellationTokenSource TokenSource { get; } = new CancellationTokenSource();

            internal CancellableTask(Func<CancellationToken, Task> f)
            {
                // The property initializer has already created TokenSource when this line runs, so
                // the delegate receives a live token.
                Task = f(TokenSource.Token);
            }
        }

        public void Shutdown()
        {
            // A fresh, uncancellable pass over the client temp folder. Wait returns after at most
            // seven seconds even if the pass is still running, and its result is ignored.
            CleanTemp(CancellationToken.None).Wait(MAX_CLEAN_TEMP_SHUTDOWN_TIMEOUT);

            // This relies on Startup having run first, because _tasks is assigned only there.
            foreach (var task in _tasks)
            {
                task.TokenSource.Cancel();
                // This Wait has no timeout, so shutdown lasts until every task has finished. A
                // faulted or cancelled task makes Wait throw an AggregateException.
                task.Task.Wait();
                task.TokenSource.Dispose();
            }
        }

        private static Task CleanTemp(CancellationToken token)
        {
            return OldFilesHelper.CleanupFolderAsync(Configuration.Confman.PathDirectory.GetFolderPath(Configuration.Enums.Paths.KnownFolder.ClientTemp), token);
        }

        /// <summary>
        /// Two cache folders under the local application data folder, passed to DeleteContentAsync
        /// during Startup.
        /// </summary>
        private static readonly FilePath[] PPTVIEW_TEMPS =
        {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\INetCache\Content.MSO"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Temporary Internet Files\Content.MSO")
        };

        /// <summary>
        /// Upper bound on how long Shutdown waits for the final temp-folder cleanup.
        /// </summary>
        private static readonly TimeSpan MAX_CLEAN_TEMP_SHUTDOWN_TIMEOUT = TimeSpan.FromSeconds(7);
    }
}
